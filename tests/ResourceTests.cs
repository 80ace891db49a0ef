/*
 * Checks the resources each program reads by name: the hub's channel list, keys and translations,
 * the bootstrapper's messages and the Worker's embedded public key. It also exercises the stub
 * update server, by signing a release with a private key from stubs/keys and by resuming a
 * download over HTTPS.
 */
extern alias boot;
extern alias hub;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

/// <summary>The embedded resources each program reads by name, and the stand-in update server.</summary>
[Collection("Locale")]
public class ResourceTests
{
    /// <summary>
    /// Reads a channel's private key from stubs/keys by channel id.
    /// </summary>
    static string Key(string id) { return File.ReadAllText(Path.Combine(StubServer.Stubs, "keys", id + ".private.xml")); }

    [Fact]
    public void HubLoadsItsChannelsKeysAndTranslations()
    {
        var registry = hub::Registry.Load();
        Assert.Equal(new[] { "hub", "oldschool", "newschool" }, registry.channels.Select(c => c.id));
        // oldschool, second in the list, reports Connected.
        Assert.True(registry.channels[1].Connected);
        hub::Locale.Use("de");
        try
        {
            Assert.Equal("Reparieren", hub::Locale.T("Necesită reparare"));
            Assert.Equal("Ein anderer Hub-Vorgang läuft. Versuche es in ein paar Sekunden erneut.",
                hub::Locale.T("O altă operațiune a Hub-ului este în curs. Încearcă din nou în câteva secunde."));
            Assert.Equal("Deutsch", hub::Locale.Names["de"]);
        }
        finally { hub::Locale.Use("ro"); }
    }

    [Fact]
    public void BootstrapperShowsItsMessageInTheSavedLanguage()
    {
        using (var root = new Scratch())
        {
            Directory.CreateDirectory(Path.Combine(root.Dir, "Launcher"));
            // The saved language file may end with a newline, and pl is still picked up.
            File.WriteAllText(Path.Combine(root.Dir, "Launcher", "language"), "pl\n");
            Assert.Equal("Trwa inna operacja Huba. Spróbuj ponownie za kilka sekund.", boot::Messages.For(root.Dir, "busy"));
        }
    }

    [Fact]
    public void ReleaseSignedOnThisMachineVerifiesWithTheWorkersKeyAndNotOnceAltered()
    {
        using (var s = new Scratch())
        {
            string client = Path.Combine(s.Dir, "client"), release = Path.Combine(s.Dir, "release");
            Directory.CreateDirectory(client);
            File.WriteAllText(Path.Combine(client, "bin_metin2_dev.exe"), "game");
            Publish.Release(Key("oldschool"), client, release, 7, "bin_metin2_dev.exe");
            string key;
            using (var stream = typeof(Worker).Assembly.GetManifestResourceStream("public.xml")) key = new StreamReader(stream).ReadToEnd();
            byte[] wire = File.ReadAllBytes(Path.Combine(release, "release-v2.bin"));
            // The Worker's embedded public.xml verifies the release signed with the oldschool
            // private key, and Decode returns version 7.
            Assert.Equal(7, Patch.Decode(wire, key).version);
            // Flipping one bit three bytes from the end alters the signed JSON body, so the
            // signature no longer matches.
            wire[wire.Length - 3] ^= 1;
            Assert.Throws<InvalidDataException>(() => Patch.Decode(wire, key));
            // The hub channel's key, read from hub.xml, rejects the same release.
            Assert.Throws<InvalidDataException>(() => Patch.Decode(File.ReadAllBytes(Path.Combine(release, "release-v2.bin")),
                hub::Registry.Read("hub.xml")));
        }
    }

    [Fact]
    public void ChannelResumesADownloadFromTheStubServer()
    {
        using (var s = new Scratch())
        {
            byte[] data = Enumerable.Range(0, 5000).Select(i => (byte)i).ToArray();
            Directory.CreateDirectory(Path.Combine(s.Dir, "objects"));
            File.WriteAllBytes(Path.Combine(s.Dir, "objects", "a"), data);
            using (var server = new StubServer(s.Dir))
            using (var target = new MemoryStream())
            {
                // target already holds the first 1000 of the 5000 bytes. Get brings it to the full
                // data and reports progress up to 5000.
                target.Write(data, 0, 1000);
                var channel = new Channel { endpoint = server.Url, key = "" };
                long reached = 0;
                channel.Get("objects/a", target, data.Length, CancellationToken.None, n => reached = n);
                Assert.Equal(data, target.ToArray());
                Assert.Equal(data.Length, reached);
            }
        }
    }
}
