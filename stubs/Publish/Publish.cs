/*
 * Stand-in for the publisher behind the update server: it turns a folder of client files into the
 * layout the patch code reads from a channel (release-v2.bin plus objects/<sha256>). The list is
 * the JSON envelope {format 2, release}, signed with RSA SHA-256 by a private key made on this
 * machine (stubs/keys), whose public half is embedded in the programs.
 * Usage: mono Publish.exe KEY.private.xml CLIENT-FOLDER OUT-FOLDER VERSION GAME.exe
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

public static class Publish
{
    static int Main(string[] args)
    {
        if (args.Length != 5) { Console.Error.WriteLine("Publish KEY.private.xml CLIENT OUT VERSION GAME.exe"); return 2; }
        Release(File.ReadAllText(args[0]), args[1], args[2], long.Parse(args[3]), args[4]);
        return 0;
    }

    /// <summary>
    /// Copies each file of client to out/objects/&lt;sha256&gt; and writes the signed out/release-v2.bin.
    /// mouse.cfg and metin2.cfg are published as seed files, written once on the player's side.
    /// </summary>
    public static void Release(string privateKey, string client, string output, long version, string game)
    {
        Directory.CreateDirectory(Path.Combine(output, "objects"));
        var files = new List<Dictionary<string, object>>();
        foreach (string file in Directory.GetFiles(client, "*", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal))
        {
            string path = file.Substring(client.TrimEnd('/', '\\').Length + 1).Replace('\\', '/');
            string sha;
            using (var sha256 = SHA256.Create()) using (var input = File.OpenRead(file))
                sha = string.Concat(sha256.ComputeHash(input).Select(b => b.ToString("x2")));
            File.Copy(file, Path.Combine(output, "objects", sha), true);
            files.Add(new Dictionary<string, object> { { "path", path }, { "sha256", sha }, { "size", new FileInfo(file).Length },
                { "seed", path == "mouse.cfg" || path == "metin2.cfg" } });
        }
        var release = new Dictionary<string, object> { { "version", version }, { "game", game }, { "files", files } };
        string json = new JavaScriptSerializer().Serialize(new Dictionary<string, object> { { "format", 2 }, { "release", release } });
        File.WriteAllBytes(Path.Combine(output, "release-v2.bin"), Sign(privateKey, Encoding.UTF8.GetBytes(json)));
    }

    /// <summary>One line of base64 RSA SHA-256 signature over body, a newline, then body.</summary>
    public static byte[] Sign(string privateKey, byte[] body)
    {
        using (var rsa = new RSACryptoServiceProvider())
        {
            rsa.PersistKeyInCsp = false;
            rsa.FromXmlString(privateKey);
            return Encoding.ASCII.GetBytes(Convert.ToBase64String(rsa.SignData(body, "SHA256")) + "\n").Concat(body).ToArray();
        }
    }
}
