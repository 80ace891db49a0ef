/*
 * Starts the launcher: it sets TLS 1.2, loads settings, and lets only the first process per
 * install folder open the window, while later ones signal it and exit. The first process holds
 * session.lock exclusively for the whole run and wires up crash logging. When started with --boot
 * and a nonce, it confirms the running version to Boot once the window has rendered. Restart
 * checks a staged update against its manifest, registers it with Boot and launches the
 * bootstrapper with this process id.
 */
using System.Linq;
using SolroMex;

internal class Program
{
    [System.STAThread]
    private static int Main(string[] args)
    {
        try
        {
            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
            Registry registry = Registry.Load();
            System.IO.Directory.CreateDirectory(Registry.Data("Logs"));
            using (var single = new SingleInstance(Registry.Root))
            {
                if (!single.First)
                {
                    // A second copy asks the first to come forward; with --boot it still sends the
                    // confirmation, even though it opens no window.
                    bool shown = single.Signal();
                    Trace("already open, " + (shown ? "shown" : "not reachable"));
                    if (args.Length == 2 && args[0] == "--boot")
                        new Boot(Registry.Root).Confirm(args[1], (int)registry.version);
                    if (!shown)
                        Complain("Hub-ul este deja pornit. Îl găsești în bara de activități sau lângă ceas.");
                    return 0;
                }
                // Held with FileShare.None until exit. A second process that passed the event
                // check fails here with IOException, and the outer catch reports that the hub may
                // already be running.
                using (var session = System.IO.File.Open(Registry.Data("session.lock"), System.IO.FileMode.OpenOrCreate,
                    System.IO.FileAccess.ReadWrite, System.IO.FileShare.None))
                {
                    var app = new System.Windows.Application();
                    var shell = new Shell(registry, false);
                    // UI-thread errors are logged by type and HRESULT only and marked handled, so
                    // the window stays open after the message.
                    app.DispatcherUnhandledException += (s, e) =>
                    {
                        LogActivation(Registry.Root, "eroare " + e.Exception.GetType().Name
                            + " 0x" + e.Exception.HResult.ToString("X8"));
                        e.Handled = true;
                        Complain("A apărut o eroare neașteptată. Detalii: Launcher\\Logs\\hub.log");
                    };
                    // Errors on other threads can only be logged; the process still ends after
                    // this handler.
                    System.AppDomain.CurrentDomain.UnhandledException += (s, e) =>
                    {
                        var failure = e.ExceptionObject as System.Exception;
                        if (failure != null)
                            LogActivation(Registry.Root, "fatal " + failure.GetType().Name
                                + " 0x" + failure.HResult.ToString("X8"));
                    };
                    if (args.Length == 2 && args[0] == "--boot")
                    {
                        string nonce = args[1];
                        // Waiting for ContentRendered means the confirmation is sent only after
                        // the window has drawn; IO or access errors are logged and the window
                        // stays open.
                        shell.ContentRendered += (s, e) =>
                        {
                            try { new Boot(Registry.Root).Confirm(nonce, (int)registry.version); }
                            catch (System.IO.IOException failure)
                            { LogActivation(Registry.Root, "confirm io 0x" + failure.HResult.ToString("X8")); }
                            catch (System.UnauthorizedAccessException)
                            { LogActivation(Registry.Root, "confirm access denied"); }
                        };
                    }
                    // The restore callback runs on a pool thread, so it is queued onto the
                    // window's dispatcher.
                    single.Listen(() => shell.Dispatcher.BeginInvoke((System.Action)shell.RestoreHub));
                    Trace("start v" + registry.version);
                    int code = app.Run(shell);
                    Trace("exit");
                    return code;
                }
            }
        }
        catch (System.Exception failure)
        {
            // A boot launch ends with exit code 1 and no dialog; other launches show the message
            // first.
            if (args.Length == 2 && args[0] == "--boot")
                return 1;
            Complain(failure is System.IO.IOException
                ? "Verifică dacă Hub-ul este deja pornit sau dacă directorul este accesibil.\n" + failure.Message
                : failure.Message);
            return 1;
        }
    }

    private static void Complain(string text)
    {
        // Loads the saved or detected language before Shell.Say; any exception, including a failed
        // Locale load, falls back to a plain message box with the text unchanged.
        try { Locale.Load(); Shell.Say(text); }
        catch (System.Exception) { System.Windows.MessageBox.Show(text, "LanraNia Hub",
            System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Exclamation); }
    }

    private static void Trace(string message)
    {
        HubLog.Write(Registry.Data("Logs/hub.log"), HubLog.Level.Info, "hub",
            message + " pid=" + System.Diagnostics.Process.GetCurrentProcess().Id);
    }

    /// <summary>
    /// Verifies the staged hub executable before handing over. The manifest must list exactly one
    /// file, since Single throws otherwise, and its version must equal updater.Installed. The
    /// file's size and SHA-256 must match that entry, and the version must fit in a positive int
    /// for the cast.
    /// </summary>
    internal static void Restart(Installation updater)
    {
        string self = Patch.Target(updater.Root, Boot.PayloadName);
        updater.Channel.Select();
        Release manifest = Patch.Ready(updater.Meta, updater.Channel.key);
        Entry next = manifest.files.Single();
        string helper = Patch.Target(Registry.Root, "SolroMex.exe");
        Patch.Require(System.IO.File.Exists(helper), "Lipsește SolroMex.exe (bootstrapper). Descarcă din nou arhiva Hub.");
        using (var file = System.IO.File.OpenRead(self))
            Patch.Require(manifest.version == updater.Installed && file.Length == next.size
                && Patch.Hash(file) == next.sha256, "Actualizare inconsistentă.");
        Patch.Require(manifest.version > 0 && manifest.version < int.MaxValue, "Versiune invalidă.");
        // The bootstrapper is started only after Request succeeds; "busy" and "in-progress" map to
        // one message, and an unknown code is shown in parentheses.
        try { new Boot(Registry.Root).Request((int)manifest.version, next.sha256, next.size); }
        catch (BootException failure)
        {
            switch (failure.Message)
            {
                case "busy":
                case "in-progress": throw new System.IO.InvalidDataException(
                    "O altă actualizare a Hub-ului este în curs.");
                case "failed-before": throw new System.IO.InvalidDataException(
                    "Această versiune a Hub-ului a eșuat deja pe acest calculator.");
                case "downgrade": throw new System.IO.InvalidDataException(
                    "Versiunea nu este mai nouă decât cea instalată.");
                default: throw new System.IO.InvalidDataException(
                    "Actualizarea Hub-ului nu a trecut verificarea (" + failure.Message + ").");
            }
        }
        // The current process id follows --update; the helper runs from the install root without
        // the shell.
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(helper,
            "--update " + System.Diagnostics.Process.GetCurrentProcess().Id)
        { UseShellExecute = false, WorkingDirectory = Registry.Root });
    }

    /// <summary>
    /// Swallows IO, access and InvalidDataException errors, so logging inside exception handlers
    /// cannot raise a new one.
    /// </summary>
    private static void LogActivation(string root, string message)
    {
        try
        {
            HubLog.Write(Patch.Target(root, "Launcher/Logs/hub.log"), HubLog.Level.Error, "hub", message);
        }
        catch (System.IO.IOException)
        {
        }
        catch (System.UnauthorizedAccessException)
        {
        }
        catch (System.IO.InvalidDataException)
        {
        }
    }
}
