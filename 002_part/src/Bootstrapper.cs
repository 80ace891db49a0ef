/*
 * Starts the hub from the program's own folder and turns every startup failure into a log line
 * plus one localized dialog. Main builds a BootLog and a Boot wired to the Windows-backed Host,
 * and may clamp the start timeout from the environment. It then removes an "--update <pid>" pair
 * from the arguments, waits for that process to exit, and passes the remaining arguments to
 * Boot.Run, whose result becomes the exit code. Host.Report gets its text from Messages, which
 * picks a column of the embedded hub.lang table by the saved or system language.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using SolroMex;

internal static class Bootstrapper
{
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool AllowSetForegroundWindow(int process);

    [STAThread]
    private static int Main(string[] args)
    {
        // Root is the executable's folder without its trailing separator; the same string is given
        // to the log, the host and Boot.
        string root = AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
        BootLog log = new BootLog(root);
        // Host is kept on boot so the catch blocks below can report through the same instance Boot
        // uses.
        Boot boot = new Boot(root) { Host = new Host(root), Log = log.Write };
        int timeout;
        // NumberStyles.None accepts only digits, so a sign, spaces or separators leave the default
        // timeout in place; an accepted value is clamped to 2000..120000 ms, e.g. 500 becomes 2000
        // and 300000 becomes 120000.
        if (int.TryParse(Environment.GetEnvironmentVariable("JALLEREN_START_TIMEOUT_MS"),
            System.Globalization.NumberStyles.None,
            System.Globalization.CultureInfo.InvariantCulture, out timeout))
            boot.StartTimeoutMs = Math.Max(2000, Math.Min(120000, timeout));

        try
        {
            System.Collections.Generic.List<string> rest = new System.Collections.Generic.List<string>();
            int previous = 0;
            for (int i = 0; i < args.Length; i++)
            {
                // "--update 1234" is consumed as a pair and not forwarded; every other argument,
                // including an "--update" not followed by a plain number, passes to Boot.Run in
                // its original order.
                if (args[i] == "--update" && i + 1 < args.Length
                    && int.TryParse(args[i + 1], System.Globalization.NumberStyles.None,
                        System.Globalization.CultureInfo.InvariantCulture, out previous))
                {
                    // Skips the pid as well so it never lands in rest.
                    i++;
                    continue;
                }
                rest.Add(args[i]);
            }
            if (previous > 0)
            {
                // Wait for the exact process to exhaust its graceful shutdown
                // and release the version it was running from; never kill it.
                try
                {
                    // GetProcessById throws ArgumentException when no process has that id, meaning
                    // the old hub is already gone, which is treated as done; after 30 s the start
                    // proceeds anyway with only a warning.
                    using (Process old = Process.GetProcessById(previous))
                        if (!old.WaitForExit(30000))
                            log.Write("WARN", "Hub pid " + previous + " still running after 30 s");
                }
                catch (ArgumentException) { }
            }
            // -1 lets any process take the foreground, so the hub started next can bring its
            // window to the front. Without user32 (Mono outside Windows) there is nothing to hand over.
            try { AllowSetForegroundWindow(-1); }
            catch (TypeLoadException) { }
            return boot.Run(rest.ToArray());
        }
        catch (BootException e)
        {
            // Internal detail goes to the log only; the user sees a neutral,
            // localized sentence, never a raw exception message.
            log.Write("ERROR", "bootstrap: " + e.Message);
            boot.Host.Report("start-failed", "");
            // All three failure paths show the same start-failed dialog and return AllFailed.
            return (int)ExitCode.AllFailed;
        }
        catch (IOException e)
        {
            // Only the HRESULT and exception type are logged, not the exception message.
            log.Write("ERROR", "bootstrap io 0x" + e.HResult.ToString("X8") + " " + e.GetType().Name);
            boot.Host.Report("start-failed", "");
            return (int)ExitCode.AllFailed;
        }
        catch (UnauthorizedAccessException e)
        {
            log.Write("ERROR", "bootstrap access " + e.GetType().Name);
            boot.Host.Report("start-failed", "");
            return (int)ExitCode.AllFailed;
        }
    }

    /// <summary>
    /// Adapter exposing a System.Diagnostics.Process through IHubProcess.
    /// </summary>
    private sealed class Running : IHubProcess
    {
        private readonly Process process;
        internal Running(Process p) { process = p; }
        public bool HasExited { get { return process.HasExited; } }
        public int ExitCode { get { return process.ExitCode; } }
        public void Kill() { process.Kill(); }
    }

    private sealed class Host : IHubHost
    {
        private readonly string root;
        internal Host(string r) { root = r; }
        public IHubProcess Start(string exe, string args, string workDir)
        {
            ProcessStartInfo info = new ProcessStartInfo(exe, args);
            info.UseShellExecute = false;
            info.WorkingDirectory = workDir;
            // With UseShellExecute false the executable is launched directly in the given working
            // directory.
            return new Running(Process.Start(info));
        }
        public void Report(string key, string detail)
        {
            // Every user-visible failure is localized in the same message
            // table the updater's dialogs read, keyed on the user's
            // chosen or OS language — never the bare token, never one
            // hardcoded language.
            string text = Messages.For(root, key);
            // An unknown key or an unreadable table yields null, and JALLEREN_NO_UI=1 suppresses
            // the dialog; in both cases nothing is shown, and detail is not used.
            if (text == null || Environment.GetEnvironmentVariable("JALLEREN_NO_UI") == "1")
                return;
            // Rollback is shown as information; every other key gets a warning icon.
            MessageBox.Show(text, "TeldaBex2", MessageBoxButtons.OK,
                key == "rollback" ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
        }
    }
}

/// <summary>Bootstrap-owned operational log; deliberately separate from the updater log.</summary>
internal sealed class BootLog
{
    private readonly string path;
    internal BootLog(string root)
    {
        // Resolves to root\Launcher\Logs\bootstrap.log.
        path = Path.Combine(Path.Combine(Path.Combine(root, "Launcher"), "Logs"), "bootstrap.log");
    }
    internal void Write(string level, string message)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // One archived file only; a recovery log must never grow without
            // bound and must stay readable on a near-full disk.
            if (File.Exists(path) && new FileInfo(path).Length > 256 * 1024)
            {
                string archived = path + ".1";
                if (File.Exists(archived)) File.Delete(archived);
                File.Move(path, archived);
            }
            File.AppendAllText(path,
                DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'",
                    System.Globalization.CultureInfo.InvariantCulture)
                + " " + level + " [bootstrap] " + message + Environment.NewLine,
                System.Text.Encoding.UTF8);
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }
}

/// <summary>
/// User-facing recovery dialogs in all launcher languages, read from the
/// embedded <code>hub.lang</code> table. The language is the updater's saved
/// choice when a valid one exists, otherwise the operating system's; an
/// unrecognised language falls back to English.
/// </summary>
internal static class Messages
{
    /// <summary>
    /// Column order of hub.lang: each row has one field per code, so Romanian is column 0.
    /// </summary>
    internal const string Order = "ro en de fr es it cz dk nl hu pl ru pt tr gr ae";

    internal static string For(string root, string key)
    {
        string row;
        // Row maps a key to its Romanian sentence, which is also the first field of the matching
        // hub.lang row and so serves as the lookup key.
        if (!Row.TryGetValue(key, out row)) return null;
        try
        {
            System.Collections.Generic.List<string[]> rows = new System.Collections.Generic.List<string[]>();
            using (Stream stream = System.Reflection.Assembly.GetExecutingAssembly()
                .GetManifestResourceStream("hub.lang"))
            using (StreamReader reader = new StreamReader(stream, System.Text.Encoding.UTF8))
                foreach (string line in reader.ReadToEnd().Split('\n'))
                    if (line.Trim().Length > 0) rows.Add(line.TrimEnd('\r').Split('|'));
            string[] order = Order.Split(' ');
            int column = Array.IndexOf(order, Language(root));
            if (column < 0) column = Array.IndexOf(order, "en");
            string[] found = System.Linq.Enumerable.FirstOrDefault(rows, r => r[0] == row);
            // With no matching row the Romanian sentence from Row is returned; a row shorter than
            // the chosen column throws IndexOutOfRangeException and yields null.
            return found == null ? row : found[column];
        }
        catch (IOException) { return null; }        // embedded table unreadable
        catch (NullReferenceException) { return null; }
        catch (IndexOutOfRangeException) { return null; }
    }

    private static string Language(string root)
    {
        // The updater's saved choice is the single source of truth; only a
        // first run, or an invalid saved value, falls back to the OS.
        try
        {
            // The saved code is plain text, trimmed, and accepted only if it appears in Order.
            string file = Path.Combine(Path.Combine(root, "Launcher"), "language");
            if (File.Exists(file))
            {
                string saved = File.ReadAllText(file).Trim();
                if (Order.Split(' ').Contains(saved)) return saved;
            }
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
        System.Globalization.CultureInfo c = System.Globalization.CultureInfo.CurrentUICulture;
        string two = c.TwoLetterISOLanguageName.ToLowerInvariant();
        // Maps system codes to table codes: cs to cz, da to dk, el to gr, ar to ae, pt-BR to pt;
        // other two-letter codes are kept if listed, else en, e.g. da-DK gives dk.
        string match = c.Name.StartsWith("pt-BR", StringComparison.OrdinalIgnoreCase) ? "pt"
            : two == "cs" ? "cz" : two == "da" ? "dk" : two == "el" ? "gr"
            : two == "ar" ? "ae" : two;
        return Order.Split(' ').Contains(match) ? match : "en";
    }

    private static readonly System.Collections.Generic.Dictionary<string, string> Row =
        new System.Collections.Generic.Dictionary<string, string> {
        { "rollback", "Noua versiune a Hub-ului nu a pornit corect. S-a restaurat versiunea anterioară." },
        { "recovery", "Hub-ul nu poate fi pornit și nu există o versiune de rezervă verificată. Descarcă din nou arhiva Hub de pe site-ul oficial; jocurile instalate nu sunt afectate." },
        { "busy", "O altă operațiune a Hub-ului este în curs. Încearcă din nou în câteva secunde." },
        { "start-failed", "Hub-ul nu a putut fi pornit. Detalii: Launcher\\Logs\\bootstrap.log" },
    };
}
