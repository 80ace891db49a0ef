extern alias hub;
extern alias boot;
using System.IO;
using System.Linq;
using SolroMex;
using Xunit;

/// <summary>
/// The hub window's jobs, through the same library calls its handlers make, on a fresh install
/// root (Registry.Root) fed by the stub update server.
/// </summary>
[Collection("Locale")]
public class HubTests
{
    [Fact]
    public void InstallDialogThenPlayStartsTheGame()
    {
        using (var home = new HubHome())
        {
            hub::Installation g = home.Game("oldschool");
            g.Run("probe").Wait();
            Assert.Equal(hub::Phase.Empty, g.State);
            // Release 1 is published but nothing is installed, so the fresh game is Empty with
            // version 1 available.
            Assert.Equal(1, g.Available);
            // InstallDialog: the default parent, then Instalează.
            g.ChooseNew(Path.GetDirectoryName(g.Home), home.Games);
            g.Run("sync").Wait();
            // g.Detail is the assertion message, so a failed sync shows the hub's own explanation.
            Assert.True(g.State == hub::Phase.Ready, g.Detail);
            g.Run("play").Wait();
            Assert.True(g.Launched || g.State == hub::Phase.Ready, g.Detail);
            Assert.Equal("bin_metin2_dev.exe\n", File.ReadAllText(Path.Combine(g.Root, "started.txt")));
        }
    }

    /// <summary>The stand-in hub published as hub v2 and synced by the updater, as UpdateHub does.</summary>
    static hub::Installation HubV2(HubHome home)
    {
        string next = Path.Combine(home.Dir, "published-hub");
        Directory.CreateDirectory(next);
        File.Copy(Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "HubStandIn.exe"), Path.Combine(next, "SolroMex.exe"));
        home.Release("hub", 2, "SolroMex.exe", next);
        var updater = new hub::Installation(home.Registry.channels.Single(c => c.id == "hub"), home.Registry.version);
        updater.Run("sync").Wait();
        Assert.True(updater.State == hub::Phase.Ready && updater.Installed == 2, updater.Detail);
        return updater;
    }

    [Fact]
    public void HubUpdateThenRestartIsCommittedByTheBootstrapper()
    {
        using (var home = new HubHome())
        {
            string bin = System.AppDomain.CurrentDomain.BaseDirectory;
            File.Copy(Path.Combine(bin, "SolroMex.exe"), Path.Combine(home.Dir, "SolroMex.exe"));
            Boot.Seed(home.Dir, 1, Path.Combine(bin, "HubStandIn.exe"));
            // UpdateHub, then Repornește.
            hub::Installation updater = HubV2(home);
            // A poll of the hub channel, which has no content feed, finds v2 current.
            updater.Run("poll").Wait();
            Assert.True(updater.State == hub::Phase.Ready, updater.Detail);
            hub::Program.Restart(updater);
            // Restart records v2 as the bootstrapper's candidate.
            Assert.Equal(2, new Boot(home.Dir).Load().Candidate);
            // SolroMex.exe waits up to 30 s for this process to end, then starts and confirms v2.
            for (int i = 0; i < 900 && new Boot(home.Dir).Load().Active != 2; i++) System.Threading.Thread.Sleep(100);
            // The is-var pattern loads the state once, so all three fields come from the same
            // read.
            Assert.Equal("IDLE 2 1", new Boot(home.Dir).Load() is var s ? s.Phase + " " + s.Active + " " + s.Previous : "");
        }
    }

    /// <summary>Installs the oldschool game at its default place, as InstallDialog's Instalează does.</summary>
    static hub::Installation Installed(HubHome home)
    {
        hub::Installation g = home.Game("oldschool");
        g.Run("probe").Wait();
        g.ChooseNew(Path.GetDirectoryName(g.Home), home.Games);
        g.Run("sync").Wait();
        Assert.True(g.State == hub::Phase.Ready, g.Detail);
        return g;
    }

    [Fact]
    public void VerifyFindsADamagedFileAndRepairRestoresIt()
    {
        using (var home = new HubHome())
        {
            hub::Installation g = Installed(home);
            string exe = Path.Combine(g.Root, "bin_metin2_dev.exe");
            // Overwriting the executable with other bytes makes verify report Repair and name the
            // file in Detail.
            File.WriteAllText(exe, "damaged");
            g.Run("verify").Wait();
            Assert.Equal(hub::Phase.Repair, g.State);
            Assert.Equal("Lipsește sau este deteriorat · bin_metin2_dev.exe", g.Detail);
            g.Run("sync").Wait();
            Assert.Equal(hub::Phase.Ready, g.State);
            // sync puts the published bytes back.
            Assert.Equal(File.ReadAllBytes(Path.Combine(home.Dir, "published", "bin_metin2_dev.exe")), File.ReadAllBytes(exe));
        }
    }

    [Fact]
    public void ConfigStartsTheConfigToolAndUninstallKeepsSettings()
    {
        using (var home = new HubHome())
        {
            hub::Installation g = Installed(home);
            // The published release includes config.exe, and HasConfig reports it.
            Assert.True(g.HasConfig);
            g.Run("config").Wait();
            Assert.Equal("config.exe\n", File.ReadAllText(Path.Combine(g.Root, "started.txt")));
            g.Run("remove").Wait();
            Assert.Equal(hub::Phase.Empty, g.State);
            Assert.False(File.Exists(Path.Combine(g.Root, "bin_metin2_dev.exe")));
            // The config file is published as a seed file, and remove leaves it in place while the
            // executable goes.
            Assert.True(File.Exists(Path.Combine(g.Root, "metin2.cfg")));
            g.Run("probe").Wait();
            Assert.Equal(0, g.Installed);
            g.Run("play").Wait();
            // With nothing installed, play ends in Error and starts nothing.
            Assert.Equal(hub::Phase.Error, g.State);
        }
    }

    [Fact]
    public void GameLanguageIsWrittenIntoTheClientAndAppliedAtPlay()
    {
        using (var home = new HubHome())
        {
            hub::Installation g = Installed(home);
            string locale = Path.Combine(g.Root, "data", "locale.cfg");
            // SetGameLanguage on an idle, ready game.
            g.ChooseLanguage("de");
            hub::Patch.SelectLanguage(g.Home, "de");
            // locale.cfg holds three fields, here 10002, 1252 and de, ending in CRLF. The choice
            // is also saved in Launcher/oldschool.lang.
            Assert.Equal("10002 1252 de\r\n", File.ReadAllText(locale));
            Assert.Equal("de", File.ReadAllText(Path.Combine(home.Dir, "Launcher", "oldschool.lang")));
            // A language the channel does not offer is ignored; play writes the saved choice back.
            g.ChooseLanguage("xx");
            File.WriteAllText(locale, "12345 1250 ro\r\n");
            File.SetLastWriteTimeUtc(locale, System.DateTime.UtcNow.AddHours(-1));
            g.Run("play").Wait();
            // Play keeps the first field, 12345, and writes back code page 1252 and de from the
            // saved choice, so choosing xx changed nothing.
            Assert.Equal("12345 1252 de\r\n", File.ReadAllText(locale));
        }
    }

    [Fact]
    public void MovedInstallIsFoundAgainAndLocatedAfterItsSettingIsLost()
    {
        using (var home = new HubHome())
        {
            hub::Installation g = Installed(home);
            string other = Directory.CreateDirectory(Path.Combine(home.Dir, "other")).FullName;
            // Mută instalarea…
            g.Relocate(other, home.Games);
            // Relocate moves the install under the new parent: the channel id becomes the folder
            // name and the client files sit under Client.
            Assert.Equal(Path.Combine(other, "oldschool"), g.Home);
            Assert.True(File.Exists(Path.Combine(other, "oldschool", "Client", "bin_metin2_dev.exe")));
            var reopened = new hub::Installation(g.Channel, home.Registry.version);
            Assert.Equal(g.Home, reopened.Home);
            // Găsește jocul…: the setting is gone, the Client folder is picked.
            File.Delete(Path.Combine(home.Dir, "Launcher", "oldschool.path"));
            hub::Installation lost = new hub::Installation(g.Channel, home.Registry.version);
            // Without oldschool.path, a new Installation for the channel gets a different Home.
            Assert.NotEqual(g.Home, lost.Home);
            lost.Run("probe").Wait();
            // FindHome starts from the Client folder picked in the dialog. After Attach and a
            // probe, the game is Ready again.
            lost.Attach(lost.FindHome(Path.Combine(g.Home, "Client"), new[] { lost }), new[] { lost });
            lost.Run("probe").Wait();
            Assert.Equal(hub::Phase.Ready, lost.State);
            // Moving the install into its own Client folder is refused with InvalidDataException.
            Assert.Throws<InvalidDataException>(() => lost.Relocate(Path.Combine(g.Home, "Client"), new[] { lost }));
        }
    }

    [Fact]
    public void SecondStartAndTheBootstrapperBothBringTheFirstHubForward()
    {
        using (var root = new Scratch())
        using (var first = new hub::SingleInstance(root.Dir))
        using (var second = new hub::SingleInstance(root.Dir))
        using (var shown = new System.Threading.SemaphoreSlim(0))
        {
            // Two SingleInstance objects share one folder: only the first owns it, and Signal from
            // the second runs the callback the first set with Listen.
            Assert.True(first.First);
            Assert.False(second.First);
            first.Listen(() => shown.Release());
            Assert.True(second.Signal());
            Assert.True(shown.Wait(5000));
            // SolroMex.exe started while the hub holds session.lock only logs that the hub runs.
            Boot.Seed(root.Dir, 1, Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "HubStandIn.exe"));
            // With session.lock held exclusively, as while the hub runs, the bootstrapper exits 0.
            // The semaphore is then released a second time, so the bootstrapper also reached the
            // first hub.
            using (File.Open(Path.Combine(root.Dir, "Launcher", "session.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
                Assert.Equal(0, new Boot(root.Dir) { Log = new boot::BootLog(root.Dir).Write }.Run(new string[0]));
            Assert.True(shown.Wait(10000));
        }
    }

    [Fact]
    public void LiveBoardSetsStatusPlayersAndTextsWithinItsRules()
    {
        using (var home = new HubHome())
        {
            hub::Channel c = home.Game("oldschool").Channel;
            long now = System.DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            // The board's id must match the channel, and players and sampledAt sit beside status.
            // patchText holds a header line, with date and title split by |, followed by the body.
            string json = "{\"id\":\"oldschool\",\"status\":\"online\",\"players\":42,\"sampledAt\":" + now
                + ",\"patchText\":\"Week 3 | Fixes\\nBetter drops\",\"locales\":{\"en\":{\"tagline\":\"Classic\"},"
                + "\"de\":{\"news\":[{\"title\":\"Fest\",\"body\":\"Heute\"}]}}}";
            c.liveUrl = home.Url + "oldschool/live.json";
            c.board = hub::Board.Read("oldschool", System.Text.Encoding.UTF8.GetBytes(json));
            Assert.Equal("online", c.CurrentStatus);
            Assert.Equal(42, c.board.players);
            hub::Bulletin de = ((hub::Board)c.board).TextFor("de");
            // de has no tagline of its own and takes en's. Its news item gets type Noutăți and art
            // village although the JSON gives neither.
            Assert.Equal("Classic", de.tagline);
            Assert.Equal("Fest Noutăți village", de.news[0].title + " " + de.news[0].type + " " + de.news[0].art);
            // "Week 3 | Fixes\nBetter drops" becomes date Week 3, title Fixes and body Better
            // drops.
            Assert.Equal("Week 3 Fixes Better drops", de.patches[0].date + " " + de.patches[0].title + " " + de.patches[0].body);
            c.content.status = "maintenance";
            // A maintenance status from the content feed takes precedence over the board's online.
            Assert.Equal("maintenance", c.CurrentStatus);
            c.content.status = "online";
            c.board.sampledAt = now - 95;
            // A sample 95 seconds old is too old, and the status becomes unknown.
            Assert.Equal("unknown", c.CurrentStatus);
            // Each variant breaks one rule and is rejected: another channel id, status offline, a
            // locale xx, and patchText without its header line.
            foreach (string bad in new[] { json.Replace("\"id\":\"oldschool\"", "\"id\":\"newschool\""),
                json.Replace("\"online\"", "\"offline\""), json.Replace("\"de\":", "\"xx\":"), json.Replace("Week 3 | Fixes\\n", "") })
                Assert.Throws<InvalidDataException>(() => hub::Board.Read("oldschool", System.Text.Encoding.UTF8.GetBytes(bad)));
        }
    }

    [Fact]
    public void ProbeTakesANewerSignedFeedAndRefusesAnOlderOne()
    {
        using (var home = new HubHome())
        {
            hub::Installation g = home.Game("oldschool");
            g.Channel.feed = home.Url + "oldschool/feed.bin";
            home.Feed(2, "online", "[{\"art\":\"court\",\"title\":\"Deschidere\",\"type\":\"Noutăți\",\"body\":\"Azi.\"}]");
            g.Run("probe").Wait();
            Assert.Equal("Deschidere", g.Channel.content.news[0].title);
            // Revision 2 is accepted, FeedError stays empty and the feed is cached as
            // Launcher/oldschool.feed.
            Assert.Equal("", g.FeedError);
            Assert.True(File.Exists(Path.Combine(home.Dir, "Launcher", "oldschool.feed")));
            home.Feed(1, "online", "[]");
            g.Run("probe").Wait();
            Assert.Equal("Conținut online indisponibil", g.FeedError);
            // The older revision 1 is refused with a FeedError, and the content stays at revision
            // 2.
            Assert.Equal(2, g.Channel.content.revision);
            // A newer feed can hold distribution back; the cached one is taken again by a new hub.
            home.Feed(3, "coming_soon", "[]");
            g.Run("probe").Wait();
            Assert.Equal(hub::Phase.Empty, g.State);
            // Revision 3 with status coming_soon keeps the game Empty, and Detail shows În curând.
            Assert.Equal("În curând", g.Detail);
        }
    }

    [Fact]
    public void PauseHoldsTheDownloadAndCancelKeepsItForResume()
    {
        using (var home = new HubHome())
        {
            string client = Path.Combine(home.Dir, "published");
            var pack = new byte[1 << 20];
            // The fixed seed gives the same 1 MiB on every run. It replaces locale_list.txt in the
            // republished release 1.
            new System.Random(7).NextBytes(pack);
            File.WriteAllBytes(Path.Combine(client, "locale_list.txt"), pack);
            home.Release("oldschool", 1, "bin_metin2_dev.exe", client);
            hub::Installation g = home.Game("oldschool");
            g.Run("probe").Wait();
            // Limit is static and shared by every Installation, so it is set only inside try and
            // reset to 0 in finally.
            hub::Installation.Limit = 256;
            try
            {
                var sync = g.Run("sync");
                // Waits at most 100 × 50 ms, that is 5 s, for the download to reach Transfer
                // before pausing.
                for (int i = 0; i < 100 && g.State != hub::Phase.Transfer; i++) System.Threading.Thread.Sleep(50);
                // Primary while busy: Pauză, then (from the downloads page) Anulează.
                g.Toggle();
                Assert.Equal(hub::Phase.Paused, g.State);
                System.Threading.Thread.Sleep(300);
                long done = g.Done;
                System.Threading.Thread.Sleep(1000);
                // After a 300 ms settle, Done must not move during a further second while Paused.
                Assert.Equal(done, g.Done);
                g.Cancel();
                sync.Wait();
                Assert.Equal("Operațiune anulată. Fișierele validate au fost păstrate.", g.Detail);
                // Cancel ends the sync with the validated files kept. Partial marks the unfinished
                // download, and the game counts as Empty.
                Assert.True(g.Partial && g.State == hub::Phase.Empty);
            }
            finally { hub::Installation.Limit = 0; }
            g.Run("probe").Wait();
            // A later probe sees the partial download, and sync finishes it with the same bytes as
            // published.
            Assert.Equal("Descărcare întreruptă. Continuă de unde a rămas.", g.Detail);
            g.Run("sync").Wait();
            Assert.Equal(hub::Phase.Ready, g.State);
            Assert.Equal(pack, File.ReadAllBytes(Path.Combine(g.Root, "locale_list.txt")));
        }
    }

    [Fact]
    public void RestartRefusesWithoutTheBootstrapperOrANewerVersion()
    {
        using (var home = new HubHome())
        {
            string bin = System.AppDomain.CurrentDomain.BaseDirectory;
            hub::Installation updater = HubV2(home);
            // With no SolroMex.exe in the install root, Restart refuses.
            Assert.Equal("Lipsește SolroMex.exe (bootstrapper). Descarcă din nou arhiva Hub.",
                Assert.Throws<InvalidDataException>(() => hub::Program.Restart(updater)).Message);
            File.Copy(Path.Combine(bin, "SolroMex.exe"), Path.Combine(home.Dir, "SolroMex.exe"));
            Boot.Seed(home.Dir, 2, Path.Combine(bin, "HubStandIn.exe"));
            // Once v2 is seeded as committed, the v2 update is not newer, so Restart refuses and
            // the bootstrapper state stays IDLE.
            Assert.Equal("Versiunea nu este mai nouă decât cea instalată.",
                Assert.Throws<InvalidDataException>(() => hub::Program.Restart(updater)).Message);
            Assert.Equal("IDLE", new Boot(home.Dir).Load().Phase);
        }
    }

    [Fact]
    public void HubLanguageIsSavedForTheHubTheBootstrapperAndNewGames()
    {
        using (var home = new HubHome())
        {
            // ChooseLanguage("de"), without the redraw.
            hub::Patch.LanguagePage("de");
            // The hub language is stored under Registry.Data("language"), which Locale.Load reads.
            // Explicit then reports that a language was chosen.
            hub::Patch.Store(hub::Registry.Data("language"), System.Text.Encoding.UTF8.GetBytes("de"));
            hub::Locale.Load();
            // Locale is static, so finally switches it back to ro for the other tests in the
            // collection.
            try
            {
                Assert.True(hub::Locale.Explicit);
                Assert.Equal("Reparieren", hub::Locale.T("Repară"));
                // The bootstrapper's message for the same root comes out in German as well, so it
                // reads the saved choice.
                Assert.Equal("Ein anderer Hub-Vorgang läuft. Versuche es in ein paar Sekunden erneut.", boot::Messages.For(home.Dir, "busy"));
                // newschool offers ro and en only, so a new game there falls back to en.
                Assert.Equal("en", new hub::Installation(home.Game("newschool").Channel, home.Registry.version).Language);
                // A language with no page is refused.
                Assert.Throws<InvalidDataException>(() => hub::Patch.LanguagePage("xx"));
            }
            finally { hub::Locale.Use("ro"); }
        }
    }
}
