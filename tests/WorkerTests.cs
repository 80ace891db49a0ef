/*
 * Runs the Worker executable as a separate process against a fresh WorkerHome per test, then
 * checks its exit code, its printed output, the files under the client folder and the record of
 * programs it started. Each home is disposed at the end of its test. Across the tests, exit code 0
 * means success, 1 means a refused or failed operation, and 2 means bad arguments or no news file.
 * Tests that must fetch over the network serve a release folder through StubServer and point the
 * home at it with Brand before running the verb.
 */
using System.IO;
using System.Linq;
using Xunit;

/// <summary>Each verb of Worker.exe, run as its own process on a release made here.</summary>
public class WorkerTests
{
    /// <summary>
    /// Trailing newlines are trimmed first so a final "\n" does not leave an empty last element,
    /// e.g. "50\ta\n100\tb\n" gives "100\tb"; only "\n" is treated as a separator.
    /// </summary>
    static string Last(string output) { return output.TrimEnd('\n').Split('\n').Last(); }

    [Fact]
    public void RefreshInstallsTheSignedReleaseAndStartsNothing()
    {
        using (var home = new WorkerHome())
        {
            string output;
            Assert.Equal(0, home.Run(out output, "refresh"));
            Assert.Equal("100\tClient pregătit · versiunea 1", Last(output));
            Assert.Equal(File.ReadAllBytes(Path.Combine(home.Dir, "published", "bin_metin2_dev.exe")),
                File.ReadAllBytes(Path.Combine(home.Client, "bin_metin2_dev.exe")));
            Assert.Equal("WIDTH 800\r\n", File.ReadAllText(Path.Combine(home.Client, "metin2.cfg")));
            // An empty Started record shows that refresh installed files without launching
            // anything.
            Assert.Equal("", home.Started());
        }
    }

    [Fact]
    public void PlayInstallsWritesTheDefaultLanguageAndStartsTheGame()
    {
        using (var home = new WorkerHome())
        {
            string output;
            Assert.Equal(0, home.Run(out output, "play"));
            Assert.Contains("100\tJocul rulează\n", output);
            Assert.Equal("bin_metin2_dev.exe\n", home.Started());
            // With no language chosen, play writes "10002 1250 ro" to locale.cfg.
            Assert.Equal("10002 1250 ro\r\n", File.ReadAllText(Path.Combine(home.Client, "data", "locale.cfg")));
        }
    }

    [Fact]
    public void SettingsStartsTheSignedConfigTool()
    {
        using (var home = new WorkerHome())
        {
            string output;
            Assert.Equal(0, home.Run(out output, "settings", "--ui"));
            Assert.Contains("100\tSetările jocului sunt deschise\n", output);
            Assert.Equal("config.exe\n", home.Started());
        }
    }

    [Fact]
    public void LaunchStartsTheInstalledGameOnlyWhileItMatchesTheRelease()
    {
        using (var home = new WorkerHome())
        {
            string output;
            // Launch before any refresh has nothing installed to verify, so it exits 1 with an
            // "E\tinvalid" line.
            Assert.Equal(1, home.Run(out output, "launch", "--ui"));
            Assert.Equal("E\tinvalid", Last(output));
            Assert.Equal(0, home.Run(out output, "refresh"));
            Assert.Equal(0, home.Run(out output, "launch"));
            Assert.Equal("bin_metin2_dev.exe\n", home.Started());
            // Appending one byte makes the installed executable differ from the release, so the
            // next launch exits 1 and Started still lists only the first start.
            File.AppendAllText(Path.Combine(home.Client, "bin_metin2_dev.exe"), "x");
            Assert.Equal(1, home.Run(out output, "launch"));
            Assert.Equal("0\tExecutabilul s-a modificat. Reîncearcă verificarea.", Last(output));
            Assert.Equal("bin_metin2_dev.exe\n", home.Started());
        }
    }

    [Fact]
    public void RepairFromTheStubServerRestoresADamagedFile()
    {
        using (var home = new WorkerHome())
        {
            string served = Path.Combine(home.Dir, "served");
            // With the Release folder moved away, refresh and repair can only get files from the
            // served copy.
            Directory.Move(Path.Combine(home.Dir, "Release"), served);
            using (var server = new StubServer(served))
            {
                home.Brand(server.Url);
                string output, game = Path.Combine(home.Client, "bin_metin2_dev.exe");
                Assert.Equal(0, home.Run(out output, "refresh"));
                File.WriteAllText(game, "damaged");
                Assert.Equal(0, home.Run(out output, "repair"));
                Assert.Equal("100\tClient pregătit · versiunea 1", Last(output));
                Assert.Equal(File.ReadAllBytes(Path.Combine(home.Dir, "published", "bin_metin2_dev.exe")), File.ReadAllBytes(game));
            }
        }
    }

    [Fact]
    public void LanguageKeepsTheCountryNumberAndRefusesAnUnknownCode()
    {
        using (var home = new WorkerHome())
        {
            string output, locale = Path.Combine(home.Client, "data", "locale.cfg");
            Assert.Equal(0, home.Run(out output, "language", "en"));
            Assert.Equal("10002 1252 en\r\n", File.ReadAllText(locale));
            // A custom country number 12345 is kept, and only the code page and language code are
            // replaced.
            File.WriteAllText(locale, "12345 1250 ro");
            Assert.Equal(0, home.Run(out output, "language", "de"));
            Assert.Equal("12345 1252 de\r\n", File.ReadAllText(locale));
            // An unknown code exits 1 and leaves locale.cfg exactly as it was.
            Assert.Equal(1, home.Run(out output, "language", "xx"));
            Assert.Equal("12345 1252 de\r\n", File.ReadAllText(locale));
        }
    }

    [Fact]
    public void NewsIsCheckedAndStoredFromTheReleaseFolderOrTheStubServer()
    {
        using (var home = new WorkerHome())
        {
            string output, release = Path.Combine(home.Dir, "Release"), patch = Path.Combine(home.Dir, ".patch");
            // Before any news.txt exists, the news verb exits 2.
            Assert.Equal(2, home.Run(out output, "news"));
            // The stored copy has the BOM removed, CRLF turned into "\n", the whitespace-only line
            // and the empty line after it merged into one blank line, and the trailing newline
            // dropped.
            File.WriteAllText(Path.Combine(release, "news.txt"), "\uFEFFTitlu\r\nData\r\nText\r\n \r\n\r\nAl doilea\r\nData\r\nText\r\n");
            Assert.Equal(0, home.Run(out output, "news"));
            Assert.Equal("Titlu\nData\nText\n\nAl doilea\nData\nText", File.ReadAllText(Path.Combine(patch, "news.txt")));
            // Two lines do not form a valid entry, so the news verb exits 1.
            File.WriteAllText(Path.Combine(release, "news.txt"), "Titlu\nText");
            Assert.Equal(1, home.Run(out output, "news"));
            Assert.Equal("0\tFormat de anunț invalid.", Last(output));
            // Four three-line entries are also refused, and the previously stored news.txt stays
            // unchanged.
            File.WriteAllText(Path.Combine(release, "news.txt"), "A\nB\nC\n\nA\nB\nC\n\nA\nB\nC\n\nA\nB\nC");
            Assert.Equal(1, home.Run(out output, "news"));
            Assert.Equal("Titlu\nData\nText\n\nAl doilea\nData\nText", File.ReadAllText(Path.Combine(patch, "news.txt")));
            File.WriteAllText(Path.Combine(release, "news.en.txt"), "Title\nDate\nBody");
            using (var server = new StubServer(release))
            {
                home.Brand(server.Url);
                // The news-en verb reads news.en.txt from the server and stores it as
                // .patch/news.en.txt.
                Assert.Equal(0, home.Run(out output, "news-en"));
                Assert.Equal("Title\nDate\nBody", File.ReadAllText(Path.Combine(patch, "news.en.txt")));
            }
        }
    }

    [Fact]
    public void WrongArgumentsExitWithTwo()
    {
        using (var home = new WorkerHome())
        {
            string output;
            // No verb, an unknown verb, an extra argument and a missing language code each exit 2,
            // and none of them creates the client folder.
            Assert.Equal(2, home.Run(out output));
            Assert.Equal(2, home.Run(out output, "install"));
            Assert.Equal(2, home.Run(out output, "play", "now"));
            Assert.Equal(2, home.Run(out output, "language"));
            Assert.False(Directory.Exists(home.Client));
        }
    }
}
