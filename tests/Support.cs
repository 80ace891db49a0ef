extern alias hub;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using SolroMex;

/// <summary>A fresh folder under the system temp path, removed on Dispose.</summary>
sealed class Scratch : IDisposable
{
    internal readonly string Dir = Path.Combine(Path.GetTempPath(), "solromex-" + Guid.NewGuid().ToString("N"));
    internal Scratch() { Directory.CreateDirectory(Dir); }
    public void Dispose() { try { Directory.Delete(Dir, true); } catch (IOException) { } }
}

/// <summary>Records what Boot asks of its host; starts nothing.</summary>
sealed class RecordingHost : IHubHost
{
    internal readonly List<string> Reports = new List<string>();
    public IHubProcess Start(string exe, string args, string workDir) { return null; }
    public void Report(string key, string detail) { Reports.Add(key); }
}

static class Programs
{
    /// <summary>Runs a program's own Main, as its process would.</summary>
    internal static int Main(Type program, params string[] args)
    {
        var main = program.GetMethod("Main", BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public);
        return (int)main.Invoke(null, new object[] { args });
    }

    /// <summary>
    /// Runs "mono exe args" as its own process in dir, with the bootstrapper's dialogs off
    /// (JALLEREN_NO_UI=1); returns the exit code and puts standard output in output.
    /// </summary>
    internal static int Mono(string dir, string exe, string[] args, out string output)
    {
        var start = new System.Diagnostics.ProcessStartInfo("mono", exe + " " + string.Join(" ", args))
            { UseShellExecute = false, RedirectStandardOutput = true, WorkingDirectory = dir };
        start.EnvironmentVariables["JALLEREN_NO_UI"] = "1";
        using (var process = System.Diagnostics.Process.Start(start))
        {
            output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return process.ExitCode;
        }
    }
}

/// <summary>
/// The stub update server (stubs/server.py) serving one folder on a free loopback port; stopped on
/// Dispose. Its certificate must be trusted by Mono (the README's test command does that).
/// </summary>
sealed class StubServer : IDisposable
{
    internal static readonly string Stubs = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../stubs"));
    readonly System.Diagnostics.Process process;
    internal readonly string Url;
    internal StubServer(string folder)
    {
        var free = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        free.Start(); int port = ((System.Net.IPEndPoint)free.LocalEndpoint).Port; free.Stop();
        process = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("python3",
            "\"" + Path.Combine(Stubs, "server.py") + "\" \"" + folder + "\" " + port) { UseShellExecute = false, RedirectStandardOutput = true });
        if (process.StandardOutput.ReadLine() != "ready") throw new InvalidOperationException("stub server did not start");
        Url = "https://127.0.0.1:" + port + "/";
    }
    public void Dispose() { try { process.Kill(); } catch (InvalidOperationException) { } process.Dispose(); }
}

/// <summary>
/// Worker.exe installed in a fresh folder with its brand.xml, run as its own process (the worker
/// works beside its executable), and a made-up release: the stand-in game published as
/// bin_metin2_dev.exe and config.exe, with locale_list.txt and the seed metin2.cfg.
/// </summary>
sealed class WorkerHome : IDisposable
{
    readonly Scratch scratch = new Scratch();
    internal string Dir { get { return scratch.Dir; } }
    internal readonly string Client;
    internal WorkerHome()
    {
        string bin = AppDomain.CurrentDomain.BaseDirectory;
        File.Copy(Path.Combine(bin, "Worker.exe"), Path.Combine(Dir, "Worker.exe"));
        Brand("");
        string client = Published(Dir);
        Publish.Release(File.ReadAllText(Path.Combine(StubServer.Stubs, "keys", "oldschool.private.xml")),
            client, Path.Combine(Dir, "Release"), 1, "bin_metin2_dev.exe");
        Client = Path.Combine(Dir, "Client");
    }
    /// <summary>
    /// The client files of the made-up release in dir/published: the stand-in game as
    /// bin_metin2_dev.exe and config.exe, locale_list.txt and the seed metin2.cfg.
    /// </summary>
    internal static string Published(string dir)
    {
        string bin = AppDomain.CurrentDomain.BaseDirectory, client = Path.Combine(dir, "published");
        Directory.CreateDirectory(client);
        File.Copy(Path.Combine(bin, "Game.exe"), Path.Combine(client, "bin_metin2_dev.exe"));
        File.Copy(Path.Combine(bin, "Game.exe"), Path.Combine(client, "config.exe"));
        File.WriteAllText(Path.Combine(client, "locale_list.txt"), "ro\r\n");
        File.WriteAllText(Path.Combine(client, "metin2.cfg"), "WIDTH 800\r\n");
        return client;
    }
    /// <summary>Sets the update endpoint in the worker's brand.xml; "" reads the Release folder.</summary>
    internal void Brand(string endpoint) { File.WriteAllText(Path.Combine(Dir, "brand.xml"), "<brand endpoint=\"" + endpoint + "\" />"); }
    /// <summary>Runs one command line; returns the exit code and puts standard output in output.</summary>
    internal int Run(out string output, params string[] args) { return Programs.Mono(Dir, "Worker.exe", args, out output); }
    /// <summary>What the stand-in game and config tool recorded as started.</summary>
    internal string Started()
    {
        string file = Path.Combine(Client, "started.txt");
        return File.Exists(file) ? File.ReadAllText(file) : "";
    }
    public void Dispose() { scratch.Dispose(); }
}

/// <summary>
/// SolroMex.exe in a fresh install root with the stand-in hub committed as version 1, run as its
/// own process with its dialogs off (JALLEREN_NO_UI=1).
/// </summary>
sealed class BootHome : IDisposable
{
    static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
    readonly Scratch scratch = new Scratch();
    internal string Dir { get { return scratch.Dir; } }
    internal BootHome()
    {
        File.Copy(Path.Combine(Bin, "SolroMex.exe"), Path.Combine(Dir, "SolroMex.exe"));
        Boot.Seed(Dir, 1, Path.Combine(Bin, "HubStandIn.exe"));
    }
    /// <summary>Stages a program from the test folder as the given version, as the hub's Restart does.</summary>
    internal void Stage(int version, string exe)
    {
        var boot = new Boot(Dir);
        Directory.CreateDirectory(Path.GetDirectoryName(boot.Stage));
        File.Copy(Path.Combine(Bin, exe), boot.Stage, true);
        boot.Request(version, Boot.HashFile(boot.Stage), new FileInfo(boot.Stage).Length);
    }
    internal int Run(params string[] args) { string output; return Programs.Mono(Dir, "SolroMex.exe", args, out output); }
    internal BootState State { get { return new Boot(Dir).Load(); } }
    internal string Log { get { return File.ReadAllText(Path.Combine(Dir, "Launcher", "Logs", "bootstrap.log")); } }
    public void Dispose() { scratch.Dispose(); }
}

/// <summary>
/// A fresh install root for the hub's library code (hub::Registry.Root), with the oldschool release
/// of the stand-in game published under the stub server's oldschool/ folder, and the channels of
/// servers.json pointed at that server.
/// </summary>
sealed class HubHome : System.IDisposable
{
    readonly Scratch scratch = new Scratch();
    readonly StubServer server;
    internal string Dir { get { return scratch.Dir; } }
    internal string Url { get { return server.Url; } }
    internal readonly hub::Registry Registry;
    internal readonly hub::Installation[] Games;
    internal HubHome()
    {
        hub::Registry.Root = Dir;
        Release("oldschool", 1, "bin_metin2_dev.exe", WorkerHome.Published(Dir));
        server = new StubServer(Path.Combine(Dir, "server"));
        Registry = hub::Registry.Load();
        foreach (var c in Registry.channels)
        {
            if (!string.IsNullOrEmpty(c.endpoint)) c.endpoint = server.Url + c.id + "/";
            c.feed = c.liveUrl = null;
        }
        Games = Registry.channels.Where(c => c.id != "hub").Select(c => new hub::Installation(c, Registry.version)).ToArray();
    }
    /// <summary>Publishes a folder of files as the channel's release on the stub server.</summary>
    internal void Release(string channel, long version, string game, string client)
    {
        Publish.Release(File.ReadAllText(Path.Combine(StubServer.Stubs, "keys", channel + ".private.xml")),
            client, Path.Combine(Dir, "server", channel), version, game);
    }
    /// <summary>Signs oldschool content (the channel's feed) as the stub server's oldschool/feed.bin.</summary>
    internal void Feed(long revision, string status, string news)
    {
        byte[] body = System.Text.Encoding.UTF8.GetBytes("{\"revision\":" + revision + ",\"status\":\"" + status
            + "\",\"enabled\":true,\"tagline\":\"Old School\",\"slides\":[\"village\"],\"news\":" + news + ",\"links\":{}}");
        byte[] signed = Publish.Sign(File.ReadAllText(Path.Combine(StubServer.Stubs, "keys", "oldschool.private.xml")), hub::Channel.Signed(body));
        File.WriteAllBytes(Path.Combine(Dir, "server", "oldschool", "feed.bin"),
            signed.Take(System.Array.IndexOf(signed, (byte)10) + 1).Concat(body).ToArray());
    }
    internal hub::Installation Game(string id) { return Games.Single(g => g.Channel.id == id); }
    public void Dispose() { server.Dispose(); scratch.Dispose(); }
}
