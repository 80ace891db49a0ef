/*
 * Turns a downloaded bulletin into checked editorial text and server status, translates interface
 * strings, supplies theme colours and keeps one launcher running per install folder. Board.Read
 * decodes the JSON, folds plain-text patch notes into the "ro" locale, then runs Bulletin.Validate
 * on every locale, which also fills a default art and type for each article; TextFor later merges
 * one language with "en" and "ro" field by field. Locale builds its tables once from files read
 * through Registry; Load or Use picks the active column, and T looks strings up by their source
 * text. SingleInstance pairs a named event with a watch on the bootstrap log, and both call the
 * same restore callback.
 */
using System.Linq;
using SolroMex;

internal class Bulletin
{
    /// <summary>
    /// Either array may be null: Validate skips a null group, and TextFor treats null as missing
    /// and takes the next language's array.
    /// </summary>
    public Article[] news, patches;
    public string tagline;
    internal void Validate()
    {
        // A null tagline counts as empty, so only a tagline longer than 90 characters is refused.
        Patch.Require((tagline ?? "").Length <= 90, "Descriere prea lungă.");
        foreach (var group in new[] { news, patches })
        {
            if (group == null)
                continue;
            // News and patches are counted separately, so one locale may hold up to 100 articles
            // in all.
            Patch.Require(group.Length <= 50, "Prea multe articole.");
            foreach (var item in group)
            {
                // Title and body need visible text, date and type may be null or short, and url
                // must be null or empty, so no article can carry a link.
                Patch.Require(
                    item != null
                    && !string.IsNullOrWhiteSpace(item.title) && item.title.Length <= 100
                    && !string.IsNullOrWhiteSpace(item.body) && item.body.Length <= 8000
                    && (item.date ?? "").Length <= 16 && (item.type ?? "").Length <= 22
                    && string.IsNullOrEmpty(item.url),
                    "Articol invalid.");
                // Defaults are written into the article itself after the length checks, so a board
                // returned by Read already carries art and type for display.
                if (item.art == null)
                    item.art = "village";
                // The group is compared by reference with patches, so a missing type becomes
                // "Patch" there and "Noutăți" in news, which is also a key Locale.T can translate.
                if (item.type == null)
                    item.type = group == patches ? "Patch" : "Noutăți";
                // Checked after the default, so a missing art passes as "village"; any name
                // outside these seven fails.
                Patch.Require(new[] { "village", "court", "falcon", "imperial", "dragon", "ice", "storm" }
                    .Contains(item.art), "Imagine nepermisă.");
            }
        }
    }
}

/// <summary>
/// JavaScriptSerializer fills the public fields by name, so they must match the JSON keys; status
/// and players come from the LiveStatus base.
/// </summary>
internal class Board : LiveStatus
{
    public string id;
    /// <summary>
    /// Plain-text patch notes; when present, Read parses them and they replace the "ro" patches
    /// array.
    /// </summary>
    public string patchText;
    /// <summary>Codul limbii → text editorial (tagline, știri, patch).</summary>
    public System.Collections.Generic.Dictionary<string, Bulletin> locales;

    /// <summary>
    /// Articles are separated by a blank line, meaning a newline, optional spaces or tabs, then one
    /// or more newlines. In each block the first line is the header and the rest is the body. A
    /// header "Week 3 | Fixes" gives date "Week 3" and title "Fixes"; a header without a bar gives
    /// an empty date. A one-line block throws, which rejects the whole board.
    /// </summary>
    private static Article[] ParseNotes(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return new Article[0];
        var items = new System.Collections.Generic.List<Article>();
        // Carriage returns are removed first, so CRLF text splits the same way as LF text.
        foreach (string block in System.Text.RegularExpressions.Regex.Split(
            text.Replace("\r", "").Trim(), @"\n[ \t]*\n+"))
        {
            string[] lines = block.Trim().Split(new[] { '\n' }, 2);
            if (lines.Length < 2) throw new System.IO.InvalidDataException("Nota necesită titlu și text.");
            // The header is split into at most two parts, so any further bars stay in the title.
            string[] head = lines[0].Split(new[] { '|' }, 2);
            items.Add(new Article
            {
                date = head.Length == 2 ? head[0].Trim() : "",
                title = head.Last().Trim(),
                body = lines[1].Trim(),
                type = "Patch Notes"
            });
        }
        return items.ToArray();
    }

    // Textul editorial pentru limba cerută; fiecare câmp lipsă se ia din EN, apoi din RO.
    internal Bulletin TextFor(string code)
    {
        // With no locales at all, every field of the result is null.
        if (locales == null)
            return new Bulletin();
        Bulletin own, english, romanian;
        locales.TryGetValue(code, out own);
        locales.TryGetValue("en", out english);
        locales.TryGetValue("ro", out romanian);
        own = own ?? new Bulletin();
        english = english ?? new Bulletin();
        romanian = romanian ?? new Bulletin();
        // Each field falls back on its own: if "de" holds only a tagline, news comes from "en", or
        // from "ro" when "en" has none. The arrays are shared with the board, not copied.
        return new Bulletin
        {
            tagline = own.tagline ?? english.tagline ?? romanian.tagline,
            news = own.news ?? english.news ?? romanian.news,
            patches = own.patches ?? english.patches ?? romanian.patches
        };
    }

    /// <summary>
    /// The id must equal the requested id, so a file for another edition is refused.
    /// </summary>
    internal static Board Read(string id, byte[] data)
    {
        // Size is capped at 256 KiB before parsing, MaxJsonLength applies the same limit in
        // characters, and RecursionLimit 12 bounds nesting depth.
        Patch.Require(data.Length <= 262144, "Buletin prea mare.");
        var serializer = new System.Web.Script.Serialization.JavaScriptSerializer()
        {
            MaxJsonLength = 262144,
            RecursionLimit = 12
        };
        // The decoder throws on invalid UTF-8 instead of substituting characters; a leading byte
        // order mark is trimmed because GetString keeps it.
        Board board = serializer.Deserialize<Board>(
            new System.Text.UTF8Encoding(false, true).GetString(data).TrimStart('\uFEFF'));
        // By operator precedence, players is accepted only when it is null, or when it lies in
        // 0..10,000,000 and status is "online"; a count sent with "offline" fails.
        Patch.Require(board != null && board.id == id
            && new[] { "unknown", "online", "offline", "maintenance" }.Contains(board.status)
            && (!board.players.HasValue || board.players.Value >= 0 && board.players.Value <= 10000000
                && board.status == "online"), "Stare sau ediție invalidă.");
        // patchText overrides any patches the "ro" locale already had; a missing locales map or
        // "ro" entry is created to hold them.
        if (board.patchText != null)
        {
            if (board.locales == null)
                board.locales = new System.Collections.Generic.Dictionary<string, Bulletin>();
            if (!board.locales.ContainsKey("ro"))
                board.locales["ro"] = new Bulletin();
            board.locales["ro"].patches = ParseNotes(board.patchText);
        }
        if (board.locales != null)
        {
            // The count includes a possibly inserted "ro" entry, and there can be no more entries
            // than known codes.
            Patch.Require(board.locales.Count <= Locale.Codes.Length, "Prea multe limbi.");
            foreach (var entry in board.locales)
            {
                // Each key must be a known code; Validate then checks and fills each bulletin in
                // place.
                Patch.Require(Locale.Codes.Contains(entry.Key) && entry.Value != null, "Limbă neacceptată.");
                entry.Value.Validate();
            }
        }
        return board;
    }
}

internal static class Locale
{
    /// <summary>
    /// Codes are read from the header of native.tsv with its first column skipped; their order sets
    /// the column index that every translation row must follow.
    /// </summary>
    internal static readonly string[] Codes;
    /// <summary>
    /// Built from languages.txt lines of the form code, one skipped word, then the name with its
    /// spaces kept. A duplicate code, or a line with fewer than three words, throws.
    /// </summary>
    internal static readonly System.Collections.Generic.Dictionary<string, string> Names;
    /// <summary>
    /// Maps source text to its row. Element i holds the text for Codes[i], so element 0 is the key
    /// itself and belongs to the language that needs no lookup.
    /// </summary>
    private static readonly System.Collections.Generic.Dictionary<string, string[]> words;
    internal static string Code = "ro";
    /// <summary>
    /// True only when the saved file held a known code, which tells a saved choice apart from a
    /// detected one.
    /// </summary>
    internal static bool Explicit;
    private static int index;

    /// <summary>
    /// Runs once, on first use. A missing file, a row of the wrong length, or a synonym group whose
    /// first entry is absent throws; the type then stays unusable for the rest of the process and
    /// raises TypeInitializationException.
    /// </summary>
    static Locale()
    {
        string header = Registry.Read("native.tsv").Split('\n')[0].Trim();
        Codes = header.Split('\t').Skip(1).ToArray();
        var all = Registry.Read("languages.txt").Split(new[] { '\n', '\r' }, System.StringSplitOptions.RemoveEmptyEntries)
            .Select(l => l.Split(new[] { ' ' }, 3)).ToDictionary(a => a[0], a => a[2]);
        Names = all;
        words = new System.Collections.Generic.Dictionary<string, string[]>();

        // Blank lines are skipped and carriage returns trimmed, so CRLF files leave no \r in the
        // last language.
        foreach (var line in Registry.Read("native.tsv").Split('\n').Skip(1)
            .Where(s => s.Trim() != ""))
        {
            string row = line.TrimEnd('\r');
            // The first column is dropped, as in the header, to keep each row aligned with Codes.
            Add(row.Split('\t').Skip(1).ToArray());
        }
        // hub.lang rows have no extra first column; a key that already exists replaces its
        // native.tsv row.
        foreach (var line in Registry.Read("hub.lang").Split('\n').Where(s => s.Trim() != ""))
        {
            string row = line.TrimEnd('\r');
            Add(row.Split('|'));
        }
        // Each later spelling points at the same array as the first one, so the variants share a
        // single translation.
        foreach (var synonyms in new[] {
            new[] { "Se verifică", "Se verifică…", "Verificare", "Verificare manifest", "Verificare fișiere", "Verifică instalarea" },
            new[] { "Se instalează", "Se instalează…", "Instalare", "INSTALARE" },
            new[] { "Se descarcă", "Descărcare" }, new[] { "Se verifică descărcarea", "Verificare descărcare" },
            new[] { "Se pornește jocul…", "Se deschide…", "Se deschide jocul…", "Se deschide configuratorul…" },
            new[] { "În coadă", "În așteptare" }, new[] { "Pauză", "În pauză" },
            new[] { "Dezinstalează", "Dezinstalare" }, new[] { "Repară", "Necesită reparare" },
            new[] { "Actualizează", "Necesită actualizare", "Este disponibilă o versiune nouă" },
            new[] { "Client verificat și pregătit", "Client pregătit" }, new[] { "Noutăți", "Toate articolele" },
            new[] { "Sursa actualizării este indisponibilă. Reîncearcă.", "Fișier sau canal local indisponibil.", "Conexiune indisponibilă. Verifică rețeaua și canalul." },
            new[] { "Instalarea nu a trecut verificarea. Consultă jurnalul.", "Fișiere modificate. Verifică sau repară instalarea." },
            new[] { "Canalul de actualizări nu este configurat.", "Canalul de actualizare al Hub-ului nu este configurat.", "Canalul de distribuție nu este configurat." },
            new[] { "Cont", "Conturi" }, new[] { "Opțiuni", "Opțiuni client" }
        })
            foreach (string item in synonyms.Skip(1))
                words[item] = words[synonyms[0]];
    }

    private static void Add(string[] a)
    {
        // Each row needs exactly one cell per code; the error names the row's first cell.
        Patch.Require(a.Length == Codes.Length, "Traducere incompletă: " + a[0]);
        words[a[0]] = a;
    }

    internal static void Load()
    {
        string file = Registry.Data("language");
        // A missing file, or a code that is not in Codes, falls back to Detect; the saved text is
        // trimmed first, so a trailing newline still matches.
        string saved = System.IO.File.Exists(file) ? System.IO.File.ReadAllText(file).Trim() : "";
        Explicit = Codes.Contains(saved);
        Use(Explicit ? saved : Detect());
    }

    private static string Detect()
    {
        try
        {
            var culture = System.Globalization.CultureInfo.CurrentUICulture;
            string language = culture.TwoLetterISOLanguageName.ToLowerInvariant();
            // Maps the system culture to this list's own codes: pt-BR by full name to "pt", "cs"
            // to "cz", "da" to "dk", "el" to "gr" and "ar" to "ae". Any other language keeps its
            // two-letter code, so de-DE gives "de", which is used only if "de" is among Codes.
            string mapped = culture.Name.StartsWith("pt-BR", System.StringComparison.OrdinalIgnoreCase) ? "pt"
                : language == "cs" ? "cz" : language == "da" ? "dk" : language == "el" ? "gr"
                : language == "ar" ? "ae" : language;
            if (Codes.Contains(mapped))
                return mapped;
        }
        catch (System.Exception)
        {
        }
        // Any error, or an unlisted language, ends in "en", which Use checks against Codes like
        // any other code.
        return "en";
    }

    internal static void Use(string code)
    {
        Patch.Require(Codes.Contains(code), "Limbă necunoscută.");
        Code = code;
        // Code and index are set only here and together, so T reads the column of the current
        // code.
        index = System.Array.IndexOf(Codes, code);
    }

    internal static string T(string s)
    {
        // Index 0 is the source column, so the text comes back unchanged. Otherwise an exact key
        // is tried first, then the fixed phrasings, then a translated prefix with its tail kept.
        if (index == 0 || string.IsNullOrEmpty(s))
            return s;
        string[] t;
        if (words.TryGetValue(s, out t))
            return t[index];
        // These long texts are not table keys. Each is replaced by a shorter line built from
        // translated fragments, and the fixed fragments stay untranslated.
        if (s.StartsWith("Old School readuce"))
            return "Old School  •  Lv. 1–99  •  " + T("PvM Medium  •  Atmosfera anului 2009");
        if (s == "O nouă eră, până la nivelul 250")
            return "New School  •  Lv. 1–250";
        if (s.StartsWith("New School va avea"))
            return T("Gameplay modern  •  Evoluții avansate") + ". " + T("Lansarea nu a fost anunțată.");
        if (s.StartsWith("Vei putea instala această ediție"))
            return "New School  •  " + T("Instalare independentă") + "  •  " + T("În curând");
        // For "Se descarcă · 45%" the part before " · " is looked up and the rest is kept with its
        // separator, giving the translation followed by " · 45%". The check dot > 0 skips text
        // that starts with the separator.
        int dot = s.IndexOf(" · ", System.StringComparison.Ordinal);
        if (dot > 0 && words.TryGetValue(s.Substring(0, dot), out t))
            return t[index] + s.Substring(dot);
        // Substring(6) keeps everything after the six-letter word, spaces included, so "Pachet  2"
        // becomes the translated word plus "  2"; the third case uses the word's own length.
        if (s.StartsWith("Pachet  ")) return T("Pachet") + s.Substring(6);
        if (s.StartsWith("Repară ")) return T("Repară") + s.Substring(6);
        if (s.StartsWith("Dezinstalează ")) return T("Dezinstalează") + s.Substring("Dezinstalează".Length);
        return s;
    }
}

/// <summary>
/// Constants are colour strings in #RRGGBB or #AARRGGBB form, with alpha first. An instance adds
/// the accent set chosen by the modern flag; its other readonly fields are the same either way.
/// </summary>
internal class Palette
{
    internal const string Ivory = "#F2E6D1";
    internal const string Muted = "#D1C6B4";
    internal const string Secondary = "#BCB7AE";
    internal const string LinkText = "#E3C999";
    internal const string Coal = "#141416";
    internal const string CoalTop = "#1B1B1D";
    internal const string ButtonTop = "#2A2A2C";
    internal const string ButtonBottom = "#1E1E20";
    internal const string Antique = "#8C7448";
    internal const string Bevel = "#B8975A";
    internal const string ShadowEdge = "#534A3C";
    internal const string IconGold = "#D4BA88";
    internal const string Track = "#100F10";
    internal const string TrackTop = "#0C0C0D";
    internal const string FillLight = "#C9AD7A";
    internal const string FillDark = "#8F7445";
    internal const string Scrim = "#B8101012";
    internal const string DialogScrim = "#C4101012";
    internal const string Field = "#171719";
    internal const string Rule = "#615847";
    internal const string Online = "#B5E5A0";
    internal const string Offline = "#FFAAA0";
    internal const string Warning = "#F6BEA4";
    internal const string Clear = "#00000000";
    internal const string FaintGold = "#00B8975A";
    internal const string MaskSolid = "#FFFFFFFF", MaskFaded = "#12FFFFFF", BannerShade = "#BC19191B";
    internal const string StatusShade = "#DC18181A", CardShade = "#EE161618", MaskLow = "#20FFFFFF";
    internal const string MaskHigh = "#DFFFFFFF", ImageShade = "#AD141416", ActiveText = "#FFF1D8", HoverTop = "#373534";
    internal const string HoverBottom = "#282729", Ruby = "#8C4640", ClassicTop = "#5A1F1F", ClassicBottom = "#3A1212";
    internal const string ModernTop = "#2A1F4A", ModernBottom = "#1A1330", ClassicGlow = "#E0A84A", ModernGlow = "#C39AE9";
    internal const string ClassicMark = "#D78774", ModernMark = "#C7A9E9";
    /// <summary>
    /// Fixed aliases; Dark and Bottom both resolve to Coal.
    /// </summary>
    internal readonly string Gold = Ivory, Edge = Antique, Dark = Coal, Top = CoalTop, Bottom = Coal;
    internal readonly string Icon = IconGold;
    internal readonly string Glow, Hot, Deep, Mark;
    internal readonly bool Modern;
    /// <summary>
    /// false selects the Classic constants and true the Modern ones for Hot, Deep, Glow and Mark.
    /// </summary>
    internal Palette(bool modern)
    {
        Modern = modern;
        Hot = modern ? ModernTop : ClassicTop;
        Deep = modern ? ModernBottom : ClassicBottom;
        Glow = modern ? ModernGlow : ClassicGlow;
        Mark = modern ? ModernMark : ClassicMark;
    }
    /// <summary>
    /// Accent is another name for Hot, and Light returns the ShadowEdge constant.
    /// </summary>
    internal string Accent { get { return Hot; } }
    internal string Light { get { return ShadowEdge; } }
}

internal sealed class SingleInstance : System.IDisposable
{
    /// <summary>
    /// Auto-reset, so each Set wakes the listener once; the field stays null when creating the
    /// event was refused.
    /// </summary>
    private readonly System.Threading.EventWaitHandle show;
    private readonly string log;
    private System.Threading.RegisteredWaitHandle wait;
    private System.IO.FileSystemWatcher watcher;
    /// <summary>
    /// Byte offset in bootstrap.log up to which text has been scanned; it is guarded by sync.
    /// </summary>
    private long read;
    private readonly object sync = new object();
    internal const string Marker = "Hub already running";
    internal readonly bool First;

    internal SingleInstance(string root)
    {
        // The path is made absolute, stripped of a trailing separator and upper-cased before
        // hashing, so "C:\Game\" and "c:\game" share one event while different folders get
        // different ones. The first 24 characters of the hash name the event.
        string slot = Boot.HashText(System.IO.Path.GetFullPath(root).TrimEnd(System.IO.Path.DirectorySeparatorChar)
            .ToUpperInvariant()).Substring(0, 24);
        log = System.IO.Path.Combine(root, "Launcher", "Logs", "bootstrap.log");
        try
        {
            // Local\ limits the name to the current logon session; First is true only when this
            // call created the event.
            show = new System.Threading.EventWaitHandle(
                false, System.Threading.EventResetMode.AutoReset, @"Local\LanraNiaHub-" + slot, out First);
        }
        catch (System.UnauthorizedAccessException)
        {
            First = false; // nu putem coordona: mai bine nu deschidem a doua copie fantomă
        }
    }

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool AllowSetForegroundWindow(int process);

    /// <summary>
    /// AllowSetForegroundWindow(-1) lets any process take the foreground, so the first instance may
    /// raise its window once the event is set; without user32 (Mono outside Windows) there is
    /// nothing to hand over. Returns false when there is no event to set.
    /// </summary>
    internal bool Signal()
    {
        if (show == null)
            return false;
        try { AllowSetForegroundWindow(-1); }
        catch (System.TypeLoadException) { }
        return show.Set();
    }

    /// <summary>
    /// Both triggers call restore on background threads, so callers must marshal it to the UI
    /// thread. The event wait repeats with no timeout and is not one-shot; the log watcher fires
    /// when newly written text contains Marker. It needs a non-null event, which a first instance
    /// has.
    /// </summary>
    internal void Listen(System.Action restore)
    {
        wait = System.Threading.ThreadPool.RegisterWaitForSingleObject(show,
            (s, timeout) => restore(), null, -1, false);
        // An IO, access or path error skips only the watcher; the event wait registered above
        // keeps working.
        try
        {
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(log));
            // Starting at the current end means lines written before this launch cannot trigger a
            // restore.
            read = System.IO.File.Exists(log) ? new System.IO.FileInfo(log).Length : 0;
            watcher = new System.IO.FileSystemWatcher(System.IO.Path.GetDirectoryName(log),
                System.IO.Path.GetFileName(log)) { NotifyFilter = System.IO.NotifyFilters.FileName
                    | System.IO.NotifyFilters.Size | System.IO.NotifyFilters.LastWrite };
            System.IO.FileSystemEventHandler changed = (s, e) => { if (Started()) restore(); };
            watcher.Changed += changed;
            watcher.Created += changed;
            watcher.EnableRaisingEvents = true;
        }
        catch (System.IO.IOException)
        {
        }
        catch (System.UnauthorizedAccessException)
        {
        }
        catch (System.ArgumentException)
        {
        }
    }

    /// <summary>
    /// Reads only the text added since the last call. A file shorter than the offset was truncated
    /// or replaced, so reading restarts at 0. With offset 100 and length 160, 60 bytes are read and
    /// the offset becomes 160. At most 64 KiB is read per call, while the offset still moves to the
    /// file's end.
    /// </summary>
    private bool Started()
    {
        // Watcher events can arrive on several threads at once; the lock keeps the offset
        // consistent.
        lock (sync)
            try
            {
                // Shared read, write and delete access lets other processes keep writing to, or
                // delete, the log while it is open here.
                using (var file = new System.IO.FileStream(log, System.IO.FileMode.Open,
                    System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite | System.IO.FileShare.Delete))
                {
                    if (file.Length < read)
                        read = 0;
                    if (file.Length == read)
                        return false;
                    file.Position = read;
                    var data = new byte[System.Math.Min(file.Length - read, 65536)];
                    int got = file.Read(data, 0, data.Length);
                    read = file.Length;
                    return System.Text.Encoding.UTF8.GetString(data, 0, got).Contains(Marker);
                }
            }
            catch (System.IO.IOException)
            {
                return false;
            }
            catch (System.UnauthorizedAccessException)
            {
                return false;
            }
    }

    /// <summary>
    /// The watcher is disposed first, and the wait is unregistered before the event it waits on is
    /// disposed.
    /// </summary>
    public void Dispose()
    {
        if (watcher != null)
            watcher.Dispose();
        if (wait != null)
            wait.Unregister(null);
        if (show != null)
            show.Dispose();
    }
}
