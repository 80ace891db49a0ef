/*
 * Command-line helper that runs one verb and writes progress to standard output as tab-separated
 * lines. "language" sets the language. The news verbs download or copy and check a short news
 * file, then store it in .patch. The other verbs take a session lock. "launch" checks the
 * installed game executable against the ready release; the other verbs sync the client through a
 * retrying download delegate. Play, launch and settings then start the game or config tool and
 * wait for it. Errors are logged and shown as advice text or, with --ui, a category code. Exit
 * codes: 0 for success, 1 for error, 2 for bad arguments or missing local news.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Xml;
using System.Text.RegularExpressions;

class Worker {
    /// <summary>
    /// With an empty endpoint it reads from the Release folder and returns 2 if the file is
    /// missing; otherwise it fetches over HTTPS. Either way at most 16 KiB is read.
    /// </summary>
    static int RefreshNews(string home, string endpoint, string filename) {
        using(MemoryStream buffer = new MemoryStream()) {
            if(endpoint == "") {
                string source = Patch.Target(System.IO.Path.Combine(home, "Release"), filename);
                if(!System.IO.File.Exists(source)) return 2;
                using(FileStream input = System.IO.File.OpenRead(source))
                    Patch.Copy(input, buffer, 16*1024, CancellationToken.None, null);
            } else {
                Uri source = new Uri(new Uri(endpoint), filename);
                Patch.Require(source.Scheme == "https", "Adresă de anunțuri invalidă.");
                Patch.Fetch(source, buffer, 16*1024, CancellationToken.None, null);
            }
            // The strict decoder throws on invalid UTF-8; a leading BOM is dropped and CRLF
            // becomes LF before splitting.
            string text = new UTF8Encoding(false, true).GetString(buffer.ToArray())
                .TrimStart('\uFEFF').Replace("\r\n", "\n").Trim();
            // Records are split at one or more blank lines, where lines of only spaces or tabs
            // count as blank. Example: "A\nB\nC\n \n\nD\nE\nF" gives two records.
            string[] records = Regex.Split(text, @"\n[ \t]*\n(?:[ \t]*\n)*");
            Patch.Require(records.Length <= 3, "Prea multe anunțuri.");
            foreach(string record in records) {
                string[] rows = record.Split('\n');
                // Each record is exactly title, second line and body, none blank or containing
                // control characters, limited to 80, 60 and 3500 characters.
                Patch.Require(rows.Length == 3 && rows.All((string s) =>
                    !string.IsNullOrWhiteSpace(s) && !s.Any((char c) => char.IsControl(c))) &&
                    rows[0].Length <= 80 && rows[1].Length <= 60 && rows[2].Length <= 3500, "Format de anunț invalid.");
            }
            string patch = System.IO.Path.Combine(home, ".patch"); Patch.Plain(patch);
            Directory.CreateDirectory(patch);
            string newsFile = Patch.Target(patch, filename);
            string temporary = Patch.Target(patch, Guid.NewGuid().ToString("N") + ".tmp");
            try {
                // Records are rejoined with single blank lines, then swapped in through a
                // temporary file, so the news file never holds partial text; the finally removes
                // the temporary file if the swap failed.
                File.WriteAllText(temporary, string.Join("\n\n", records), new UTF8Encoding(false));
                if(File.Exists(newsFile)) System.IO.File.Replace(temporary, newsFile, null);
                else File.Move(temporary, newsFile);
            } finally { File.Delete(temporary); }
        }
        return 0;
    }

    /// <summary>
    /// Best effort: I/O, access and InvalidDataException failures are swallowed so logging never
    /// stops a command. The log is emptied once it passes 512 KiB, and entries carry UTC ISO 8601
    /// times.
    /// </summary>
    static void Log(string message) {
        try {
            string folder = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ".patch");
            Patch.Plain(folder); Directory.CreateDirectory(folder);
            string log = System.IO.Path.Combine(folder, "launcher.log");
            Patch.Plain(log);
            if(File.Exists(log) && new FileInfo(log).Length > 512*1024)
                File.WriteAllText(log, "");
            File.AppendAllText(log, DateTime.UtcNow.ToString("o") + " " + message + Environment.NewLine);
        } catch(IOException) {} catch(UnauthorizedAccessException) {} catch(InvalidDataException) {}
    }
    static void Report(string text, int percent) {
        // Line breaks in text become spaces so each report is exactly one output line.
        Console.WriteLine(percent + "\t" + text.Replace('\r', ' ').Replace('\n', ' '));
    }

    static int Main(string[] args) {
        Console.OutputEncoding = new UTF8Encoding(false);
        // "--ui" counts only as the second argument; the two-argument language command is checked
        // first.
        bool ui = args.Length == 2 && args[1] == "--ui";
        try {
            if(args.Length == 2 && args[0] == "language") {
                Patch.SelectLanguage(AppDomain.CurrentDomain.BaseDirectory, args[1]);
                return 0;
            }
            if(args.Length != 1 && !ui) return 2;
            bool newsOnly = args[0] == "news" || args[0].StartsWith("news-", StringComparison.Ordinal);
            if(!newsOnly && !new[]{"play", "launch", "refresh", "repair", "settings"}.Contains(args[0])) return 2;
            Assembly assembly = Assembly.GetExecutingAssembly();
            XmlDocument brand = new XmlDocument();
            using(Stream b = assembly.GetManifestResourceStream("brand.xml")) brand.Load(b);
            string home = AppDomain.CurrentDomain.BaseDirectory;
            string endpoint = brand.DocumentElement.GetAttribute("endpoint");
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            if(newsOnly) {
                // "news-en" yields "en", and plain "news" means "ro", which maps to news.txt
                // instead of news.ro.txt.
                string language = args[0] == "news" ? "ro" : args[0].Substring(5);
                Patch.LanguagePage(language);
                return RefreshNews(home, endpoint, language == "ro" ? "news.txt" : "news." + language + ".txt");
            }
            Log(args[0]);
            string wire;
            using(Stream p = assembly.GetManifestResourceStream("public.xml")) {
                Patch.Require(p != null, "Canalul de actualizări nu este configurat.");
                using(StreamReader reader = new StreamReader(p)) wire = reader.ReadToEnd();
            }
            // The local branch resumes at the output's position, as Channel.Get does. The remote
            // branch makes up to three attempts. Exceptions other than web or I/O, HTTP statuses
            // below 500 except 429 and 416, and a third failure are rethrown. Status 0 means no
            // HTTP response. The output is emptied before a retry for the release list, after a
            // 416, or once it reached the limit; otherwise it keeps what was written. Example: two
            // 503 replies wait 1 s then 2 s, and a third failure throws.
            Patch.Download fetch = delegate(string item, Stream output, long limit, CancellationToken ct, Action<long> p) {
                if(endpoint == "") {
                    string source = Patch.Target(System.IO.Path.Combine(home, "Release"), item);
                    using(FileStream input = File.OpenRead(source)) {
                        long offset = output.Position; input.Position = offset;
                        Patch.Copy(input, output, limit - offset, ct, p == null ? null : new Action<long>(
                            delegate(long n) { p(offset + n); }));
                    }
                    return;
                }
                for(int attempt = 0; ; attempt++) {
                    try { Patch.Fetch(new Uri(new Uri(endpoint), item), output, limit, ct, p); return; }
                    catch(Exception ex) {
                        if(!(ex is WebException) && !(ex is IOException)) throw;
                        WebException web = ex as WebException; HttpWebResponse answer = web == null ? null : web.Response as HttpWebResponse;
                        int status = (int)(answer == null ? 0 : answer.StatusCode);
                        if(answer != null) answer.Dispose();
                        if(attempt >= 2 || (status > 0 && status < 500 && status != 429 && status != 416)) throw;
                        if(item == "release-v2.bin" || status == 416 || output.Length >= limit) {
                            output.SetLength(0); output.Position = 0;
                        }
                        Report("Conexiune întreruptă. Se reîncearcă…", 0);
                        Thread.Sleep(1000 * (attempt + 1));
                    }
                }
            };
            string patch = System.IO.Path.Combine(home, ".patch"); Patch.Plain(patch);
            Directory.CreateDirectory(patch);
            string session = System.IO.Path.Combine(patch, "session.lock"); Patch.Plain(session);
            // FileShare.None makes a second concurrent run fail while opening this file; the lock
            // is held until the started program exits.
            using(FileStream guard = File.Open(session, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None)) {
                Release ready;
                Stopwatch sw = Stopwatch.StartNew();
                if(args[0] == "launch") {
                    // Launch skips syncing; it checks that the game and config tool are not
                    // running and that the game executable matches the signed size and SHA-256.
                    // Single throws unless exactly one entry matches.
                    ready = Patch.Ready(patch, wire);
                    Patch.CheckRunning(System.IO.Path.Combine(home, "Client"), new string[]{ready.game, "config.exe"});
                    Entry start = ready.files.Single(delegate(Entry f) { return string.Equals(f.path, ready.game, StringComparison.OrdinalIgnoreCase); });
                    using(FileStream check = File.OpenRead(Patch.Target(System.IO.Path.Combine(home, "Client"), start.path))) {
                        Patch.Require(check.Length == start.size && Patch.Hash(check) == start.sha256,
                            "Executabilul s-a modificat. Reîncearcă verificarea.");
                    }
                } else {
                    // The refresh flag is true only for the refresh verb; "F" lines report a
                    // second percentage.
                    ready = Patch.Sync(home, wire, fetch, CancellationToken.None, Report,
                        delegate(int pct) { Console.WriteLine("F\t" + pct); }, null, args[0] == "refresh", null, true, "config.exe", 1);
                    Log("Versiune " + ready.version + " verificată în " + sw.ElapsedMilliseconds + " ms");
                }
                // Repair and refresh stop after the sync without starting anything.
                if(args[0] == "repair" || args[0] == "refresh") {
                    Report("Client pregătit · versiunea " + ready.version, 100);
                    return 0;
                }
                string target = args[0] == "settings" ? "config.exe" : ready.game;
                // The executable to start must appear in the signed file list, so a config.exe on
                // disk alone is not enough.
                Patch.Require(ready.files.Any((Entry f) =>
                    string.Equals(f.path, target, StringComparison.OrdinalIgnoreCase)), "Utilitarul de configurare lipsește din versiunea semnată.");
                string exe = Patch.Target(System.IO.Path.Combine(home, "Client"), target);
                // For this one client executable, when the release ships locale_list.txt, the "ro"
                // language is written before starting.
                if(target.Equals("bin_metin2_dev.exe", StringComparison.OrdinalIgnoreCase)) {
                    if(ready.files.Any((Entry f) => f.path.Equals("locale_list.txt", StringComparison.OrdinalIgnoreCase)))
                        Patch.WriteLanguage(home, "ro", Patch.LanguagePage("ro"), true);
                }
                Report(args[0] == "settings" ? "Setările jocului sunt deschise" : "Jocul rulează", 100);
                // Waiting for exit keeps the session lock held while the game or tool runs, and
                // the second report follows its exit.
                using(Process b = Process.Start(new ProcessStartInfo(exe) { UseShellExecute = false,
                    WorkingDirectory = System.IO.Path.GetDirectoryName(exe) })) b.WaitForExit();
                Report("Client pregătit · versiunea " + ready.version, 100);
            }
            return 0;
        } catch(Exception x) {
            Log(x.ToString());
            // The low 16 bits of HResult hold the error code that the busy and space checks
            // compare against.
            int errorCode = x.HResult & 0xffff;
            string advice = x is UnauthorizedAccessException ? "Verificați drepturile de scriere pentru instalare. " :
                x is IOException && (errorCode == 32 || errorCode == 33) ? "Închideți cealaltă sesiune, jocul sau programul care ține fișierul deschis și apăsați Repară. " : "";
            if(ui) {
                // The first match wins, so a FileNotFoundException with a busy code counts as
                // busy, not source. Messages beginning with fixed texts are also matched, to
                // classify errors raised elsewhere.
                string category = x is UnauthorizedAccessException ? "access" :
                    errorCode == 32 || errorCode == 33 || x.Message.StartsWith("Închideți") ? "busy" :
                    errorCode == 112 || x.Message.StartsWith("Spațiu insuficient") ? "space" :
                    x is WebException || x is FileNotFoundException || x is DirectoryNotFoundException ? "source" :
                    x.Message.StartsWith("Canalul de actualizări nu este configurat") ? "channel" :
                    x is InvalidDataException ? "invalid" : "other";
                Console.WriteLine("E\t" + category);
            } else Report(advice + x.Message, 0);
            return 1;
        }
    }
}
