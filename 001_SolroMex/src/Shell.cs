/*
 * Hosts the launcher's one window. Everything is drawn in code on a fixed 1440×810 canvas that a
 * Viewbox scales to the window size. The constructor loads cached live boards and builds one
 * Installation per game channel plus a separate one for the channel with id "hub". It then reads
 * preferences, creates the header, side, main and overlay layers, and selects the first game. Once
 * the window has loaded, it starts one portal Watch loop per game, a 150 ms Refresh tick, a first
 * probe and a five-minute poll. Cards redraws the server list, Body rebuilds the main pane for the
 * selected game, and Refresh only rewrites text and bar widths. Pages and dialogs share the
 * overlay, which Dismiss empties. A close request is turned into Leave, and the window closes for
 * real only once Exit has set leaving.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Forms = System.Windows.Forms;
using WinMedia = System.Windows.Media;
using Path = System.IO.Path;

internal class Shell : Window
{
    /// <summary>
    /// Resource keys for the accent art. Frame binds a "hot" frame's face to one of these keys
    /// through SetResourceReference, and HomeFinish fills them in scene.Resources. Prompt copies
    /// them into its own panel because the dialog window is not under scene.
    /// </summary>
    const string AccentBrushKey = "HubAccentPlate", AccentWindowKey = "HubAccentWindow";
    /// <summary>
    /// Path geometry for the mark drawn on the Discord button. DiscordButton draws it in white and
    /// scales it by 1.25.
    /// </summary>
    const string DiscordMark = "F0 M20.317 4.37a19.791 19.791 0 0 0 -4.885 -1.515 0.074 0.074 0 0 0 -0.079 0.037c-0.211 0.375 -0.445 0.865 -0.608 1.25 -1.845 -0.276 -3.68 -0.276 -5.487 0 -0.164 -0.393 -0.406 -0.874 -0.618 -1.25a0.077 0.077 0 0 0 -0.079 -0.037 19.736 19.736 0 0 0 -4.885 1.515 0.07 0.07 0 0 0 -0.032 0.028C0.533 9.046 -0.319 13.58 0.099 18.058a0.082 0.082 0 0 0 0.031 0.056c2.053 1.508 4.041 2.423 5.993 3.029a0.078 0.078 0 0 0 0.084 -0.028c0.462 -0.63 0.873 -1.295 1.226 -1.994a0.076 0.076 0 0 0 -0.042 -0.106c-0.653 -0.248 -1.274 -0.549 -1.872 -0.892a0.077 0.077 0 0 1 -0.008 -0.128c0.126 -0.094 0.252 -0.192 0.372 -0.291a0.074 0.074 0 0 1 0.078 -0.011c3.928 1.793 8.18 1.793 12.061 0a0.074 0.074 0 0 1 0.079 0.009c0.12 0.099 0.246 0.198 0.373 0.292a0.077 0.077 0 0 1 -0.007 0.128 12.299 12.299 0 0 1 -1.873 0.891 0.077 0.077 0 0 0 -0.041 0.107c0.36 0.698 0.772 1.363 1.225 1.993a0.076 0.076 0 0 0 0.084 0.029c1.961 -0.607 3.95 -1.522 6.002 -3.029a0.077 0.077 0 0 0 0.031 -0.055c0.5 -5.177 -0.838 -9.674 -3.549 -13.66a0.061 0.061 0 0 0 -0.031 -0.029zM8.02 15.331c-1.183 0 -2.157 -1.086 -2.157 -2.419 0 -1.333 0.956 -2.419 2.157 -2.419 1.211 0 2.176 1.095 2.157 2.419 0 1.333 -0.956 2.419 -2.157 2.419zm7.975 0c-1.183 0 -2.157 -1.086 -2.157 -2.419 0 -1.333 0.955 -2.419 2.157 -2.419 1.211 0 2.176 1.095 2.157 2.419 0 1.333 -0.946 2.419 -2.157 2.419Z";
    /// <summary>
    /// Smallest width of a Prompt dialog, in design units. Prompt makes the dialog wider only when
    /// its measured buttons need more room.
    /// </summary>
    const int AskWidth = 620;
    /// <summary>
    /// Window widths offered in the settings, in physical pixels; 0 means automatic. SizeHub resets
    /// any width not in this list to 0, and Preferences shows each width with its 16:9 height, for
    /// example 1280 × 720.
    /// </summary>
    static readonly int[] sizes = { 0, 960, 1120, 1280, 1440, 1600, 1920 };
    /// <summary>
    /// Shared generator for the random extra delay Watch adds to poll intervals: 0–3 s between
    /// normal polls and 0–5 s after an error.
    /// </summary>
    static readonly Random jitter = new Random();
    /// <summary>
    /// Bronze palette used for the header, the server list, global pages and dialogs. Logo compares
    /// palettes by reference against this instance to choose the digit gradient.
    /// </summary>
    static readonly Palette Bronze = new Palette(false);
    /// <summary>
    /// Keyboard focus visual: a 1.5 px gold border with a soft radial glow, inset 3 px and not
    /// hit-testable. Hit buttons and the settings checkboxes use it.
    /// </summary>
    static readonly System.Windows.Style KeyboardGlow = (System.Windows.Style)XamlReader.Parse("<Style xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' TargetType='Control'>" +
        "<Setter Property='Template'><Setter.Value><ControlTemplate TargetType='Control'>" +
        "<Border Margin='3' BorderBrush='#F2D59B' BorderThickness='1.5' CornerRadius='3' IsHitTestVisible='False'><Border.Background><RadialGradientBrush>" +
        "<GradientStop Color='#45D9BD8D' Offset='0'/><GradientStop Color='#00FFBF52' Offset='1'/>" +
        "</RadialGradientBrush></Border.Background></Border>" +
        "</ControlTemplate></Setter.Value></Setter></Style>");
    /// <summary>
    /// Chrome-free button template. It shows the content plus a radial glow layer whose opacity is
    /// 0.65 on hover and 1 while pressed. A disabled button drops to 0.62 opacity. Every Hit button
    /// starts with this template, so its visible art comes from the shapes drawn beneath it.
    /// </summary>
    static readonly System.Windows.Controls.ControlTemplate Bare = (System.Windows.Controls.ControlTemplate)XamlReader.Parse(
        "<ControlTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' TargetType='Button'>" +
        "<Grid Background='Transparent'><ContentPresenter/><Border Name='fx' IsHitTestVisible='False' Margin='5' Opacity='0'>" +
        "<Border.Background><RadialGradientBrush><GradientStop Color='#34DFCBA7' Offset='0'/><GradientStop Color='#00FFCE77' Offset='1'/></RadialGradientBrush></Border.Background>" +
        "</Border></Grid>" +
        "<ControlTemplate.Triggers>" +
        "<Trigger Property='IsMouseOver' Value='True'><Setter TargetName='fx' Property='Opacity' Value='0.65'/></Trigger>" +
        "<Trigger Property='IsPressed' Value='True'><Setter TargetName='fx' Property='Opacity' Value='1'/></Trigger>" +
        "<Trigger Property='IsEnabled' Value='False'><Setter Property='Opacity' Value='0.62'/></Trigger>" +
        "</ControlTemplate.Triggers></ControlTemplate>");
    /// <summary>
    /// Tiled at its pixel size by FinishBrush. It loads on the first Texture call and is shared by
    /// the side list and the main pane.
    /// </summary>
    static readonly Lazy<ImageBrush> Grain = new Lazy<ImageBrush>(delegate { return FinishBrush(ReadBitmap("grain.png"), true); });
    /// <summary>
    /// Corner ornament that WindowTrim draws twice, mirrored for the right-hand corner.
    /// </summary>
    static readonly Lazy<ImageBrush> Filigree = new Lazy<ImageBrush>(delegate { return FinishBrush(ReadBitmap("filigree.png")); });

    /// <summary>
    /// Stops Scan from starting a second pass when a count takes longer than the 3 s timer
    /// interval.
    /// </summary>
    bool scanning;
    TextBlock statusLine, playerLine, fileLabel;
    /// <summary>
    /// Status text of each game's card in the server list. Cards rebuilds it and Refresh rewrites
    /// it in place.
    /// </summary>
    readonly Dictionary<Installation, TextBlock> statuses = new Dictionary<Installation, TextBlock>();
    /// <summary>
    /// Cache for Art, keyed both by resource file name and by art id. A cropped variant and its
    /// source sheet are therefore decoded only once.
    /// </summary>
    readonly Dictionary<string, BitmapSource> images = new Dictionary<string, BitmapSource>();
    readonly Registry reg;
    internal readonly Installation[] games;
    /// <summary>
    /// Installation for the "hub" channel. It is kept out of games, so it never appears as a server
    /// card, but Working, History, TransferPage and the diagnostics include it.
    /// </summary>
    readonly Installation updater;
    internal Installation selected;
    /// <summary>
    /// Fixed design surface. Every coordinate in this class is in these 1440×810 units, and the
    /// Viewbox set in the constructor scales the surface to the window.
    /// </summary>
    internal Canvas scene = new Canvas { Width = 1440, Height = 810, Background = B("#141416"), ClipToBounds = true };
    /// <summary>
    /// side and main hold the server list and the selected game's pane, and overlay holds the
    /// current page or dialog. cta holds the action-button art, and modal is the frame most
    /// recently created by Dialog or Page.
    /// </summary>
    Canvas main, side, overlay, cta, modal;
    TextBlock action, detail, metrics, versions, percent;
    System.Windows.Shapes.Rectangle progress, fileProgress;
    Button primary;
    Palette palette;
    readonly Dictionary<Installation, TextBlock> badges = new Dictionary<Installation, TextBlock>();
    /// <summary>
    /// Dismiss clears this table along with the overlay. Refresh writes each entry's detail,
    /// percent and metrics on every tick.
    /// </summary>
    readonly Dictionary<Installation, TextBlock> rows = new Dictionary<Installation, TextBlock>();
    /// <summary>
    /// Drives Refresh every 150 ms once the window has loaded. The Closed handler registered in
    /// TraySetup stops it.
    /// </summary>
    readonly DispatcherTimer tick = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(150) };
    StackPanel page;
    /// <summary>
    /// Last constructed Shell. The static Ask and Prompt use it to pick an owner window, a palette,
    /// a scale factor and the accent resources.
    /// </summary>
    static Shell current;

    /// <summary>
    /// Picks the Romanian text for locale "ro" and the English text for every other locale code.
    /// </summary>
    string L(string ro, string en) { return Locale.Code == "ro" ? ro : en; }

    /// <summary>
    /// Reads the behaviour file that Behavior's save delegate writes: three 0/1 flags and an
    /// after-download mode. For example, "1\n0\n1\n2" turns tray minimizing on, close-on-play off,
    /// auto-update on and sets the mode to minimize.
    /// </summary>
    void InitializeOptions()
    {
        string path = Registry.Data("behavior");
        if (!File.Exists(path)) return;
        string[] parts = File.ReadAllLines(path);
        // A missing file or a file with fewer than four lines keeps the field defaults.
        if (parts.Length < 4) return;
        minimizeTray = parts[0] == "1";
        closeOnPlay = parts[1] == "1";
        autoUpdate = parts[2] == "1";
        // Any value other than "1" or "2" falls back to 0, which only notifies.
        afterDownload = parts[3] == "1" ? 1 : parts[3] == "2" ? 2 : 0;
    }
    
    /// <summary>
    /// Appends a checkbox to the current page. Page must already have created page.
    /// </summary>
    CheckBox Setting(string title, bool value)
    {
        CheckBox box = new CheckBox { FocusVisualStyle = KeyboardGlow, Content = title, IsChecked = value, Foreground = WinMedia.Brushes.Wheat, FontSize = 16, Margin = new Thickness(8, 6, 8, 10) };
        page.Children.Add(box);
        return box;
    }

    /// <summary>
    /// Adds the Behaviour and Diagnostics sections to the settings page and returns a save
    /// delegate. Nothing is written until Preferences calls that delegate from Aplică, so Renunță
    /// discards the edits.
    /// </summary>
    Action Behavior()
    {
        Section(Locale.T("Comportament"), "\uE713");
        CheckBox hide = Setting(L("Minimizează în zona de notificări", "Minimize to tray"), minimizeTray);
        CheckBox quit = Setting(L("Închide Hub-ul după pornirea jocului", "Close Hub after launching the game"), closeOnPlay);
        CheckBox update = Setting(L("Descarcă automat actualizările Hub-ului", "Download Hub updates automatically"), autoUpdate);
        Canvas behavior = Row(L("După descărcarea clientului", "After client download"));
        // The order of these items matches the afterDownload values that Start acts on: 0
        // notifies, 1 notifies and launches, 2 notifies and minimizes.
        ComboBox choices = new ComboBox { ItemsSource = new[] { L("Anunță-mă", "Notify me"), L("Anunță-mă și pornește jocul", "Notify and launch game"), L("Anunță-mă și minimizează", "Notify and minimize") }, SelectedIndex = afterDownload,
            FontSize = 15, VerticalContentAlignment = VerticalAlignment.Center };
        Put(behavior, choices, 388, 9, 306, 36);
        Section(Locale.T("Diagnostic"), "\uE9D9");
        Option(L("Istoric instalări", "Installation history"), History);
        Option(L("Exportă diagnostic", "Export diagnostics"), Export);
        page.Children.Add(new Border { Height = 8 });
        return delegate {
            minimizeTray = hide.IsChecked == true;
            closeOnPlay = quit.IsChecked == true;
            autoUpdate = update.IsChecked == true;
            afterDownload = choices.SelectedIndex;
            // Written as four "\n"-separated ASCII lines, in the order InitializeOptions reads
            // them back.
            Patch.Store(Registry.Data("behavior"), Encoding.ASCII.GetBytes(string.Join("\n", new[] { minimizeTray ? "1" : "0",
                closeOnPlay ? "1" : "0", autoUpdate ? "1" : "0", afterDownload.ToString() })));
        };
    }

    /// <summary>
    /// Brings the window back from the tray or from minimized. Setting Topmost to true and then
    /// false puts the window in front without leaving it always on top. The tray icon is then
    /// hidden again.
    /// </summary>
    internal void RestoreHub()
    {
        ShowInTaskbar = true;
        Show();
        WindowState = WindowState.Normal;
        Topmost = true;
        Activate();
        Topmost = false;
        if (tray != null) tray.Visible = false;
    }

    /// <summary>
    /// Does nothing when the tray icon was never created, as in test mode.
    /// </summary>
    void ToTray()
    {
        if (tray == null) return;
        tray.Visible = true;
        ShowInTaskbar = false;
        Hide();
        // The hint balloon appears only the first time per run, because nothing resets trayHint.
        if (trayHint) return;
        trayHint = true;
        Notify(Locale.T("Hub-ul rulează în continuare lângă ceas. Fă clic pe iconiță ca să-l deschizi."));
    }

    /// <summary>
    /// Every busy job, including the hub updater, so shutdown waits for a self-update as well.
    /// </summary>
    Installation[] Working() { return games.Concat(new[] { updater }).Where(g => g.Busy).ToArray(); }

    /// <summary>
    /// leaving must be set before Close, otherwise the Closing handler cancels the close and calls
    /// Leave again.
    /// </summary>
    void Exit() { leaving = true; Close(); }

    /// <summary>
    /// Handles every close request. The dialog returns 0 for Renunță, 1 for the tray and 2 for
    /// quit; × and Escape give -1. The message depends on the work in progress: a non-cancellable
    /// job means the hub finishes first, a running sync means the download resumes later, and
    /// otherwise the hub simply closes.
    /// </summary>
    async void Leave()
    {
        // Repeated close clicks, tray menu closes and Alt+F4 arrive here while the first dialog or
        // the shutdown wait is still running. These flags turn them away.
        if (asking || quitting) return;
        asking = true;
        int choice;
        try
        {
            // Restoring first gives Ask a visible owner, so the dialog appears over the window
            // instead of as a separate topmost window.
            if (!IsVisible || WindowState == WindowState.Minimized) RestoreHub();
Installation[] busy = Working();
// Non-cancellable jobs take precedence. With one non-cancellable job and one sync, the
// finish-first message is shown.
string text = busy.Any(g => !g.Cancellable) ? "Hub-ul termină operațiunea în curs, apoi se închide singur."
: busy.Any(g => g.Op == "sync") ? "Descărcarea se oprește acum. La următoarea deschidere continuă de unde a rămas."
: "Hub-ul se va închide complet.";
choice = Ask("Închizi Hub-ul?", text, "Renunță", "Lasă lângă ceas", "Închide Hub-ul");
            if (choice == 1) ToTray();
        }
        finally { asking = false; }
        // Covers -1 as well, so closing the dialog with × or Escape keeps the hub open.
        if (choice != 2) return;
quitting = true;
// Stops the portal Watch loops and blocks AutoHub and OfferRestart before waiting for the jobs.
portalStop.Cancel();
if (Working().Length > 0)
{
// The progress dialog cannot be dismissed. The loop calls Cancel on every busy job and shows its
// detail every 100 ms until Working is empty. A job that ignores Cancel keeps the loop waiting
// until it stops being Busy.
TextBlock line = Finishing();
while (Working().Length > 0)
{
foreach (Installation job in Working())
{
job.Cancel();
line.Text = Locale.T(job.Detail);
}
await Task.Delay(100);
}
}
Exit();
    }

    /// <summary>
    /// Dialog adds its full-screen blocker as the first rectangle in the overlay. Turning off that
    /// blocker's hit testing stops a click outside from dismissing this wait dialog.
    /// </summary>
    TextBlock Finishing()
    {
        Canvas dialog = Dialog(700, 190, Bronze);
overlay.Children.OfType<System.Windows.Shapes.Rectangle>().First().IsHitTestVisible = false;
        Txt(dialog, "Hub-ul termină operațiunea în curs, apoi se închide singur.", 20, 62, 660, 17, "#F2E6D1", true);
        return Txt(dialog, "", 20, 104, 660, 14, "#BCB7AE", true);
    }

    /// <summary>
    /// Creates the tray icon from the running executable's associated icon. A left click or a
    /// balloon click restores the window. The menu's close item calls Close, which the Closing
    /// handler turns into Leave.
    /// </summary>
    void TraySetup()
    {
        tray = new Forms.NotifyIcon { Icon = System.Drawing.Icon.ExtractAssociatedIcon(Assembly.GetExecutingAssembly().Location), Text = "LanraNia Hub" };
        tray.MouseClick += delegate(object s, Forms.MouseEventArgs e) { if (e.Button == Forms.MouseButtons.Left) RestoreHub(); };
        tray.BalloonTipClicked += delegate { RestoreHub(); };
        Forms.ContextMenuStrip menu = new Forms.ContextMenuStrip();
        menu.Items.Add("LanraNia Hub", null, delegate { RestoreHub(); });
        menu.Items.Add(Locale.T("Închide"), null, delegate { Close(); });
        tray.ContextMenuStrip = menu;
        // Minimizing sends the window to the tray only when that option is on; otherwise it stays
        // a normal minimized window.
        StateChanged += delegate { if (WindowState == WindowState.Minimized && minimizeTray) ToTray(); };
        // At Windows logoff, leaving lets Closing pass without asking.
        System.Windows.Application.Current.SessionEnding += delegate { leaving = true; };
        // The NotifyIcon and its menu must be disposed, otherwise the icon can stay in the
        // notification area after the process ends.
        Closed += delegate { tick.Stop(); tray.Dispose(); menu.Dispose(); };
    }

    /// <summary>
    /// Shows the icon before the balloon, because a hidden NotifyIcon cannot show one. The icon
    /// therefore appears even while the window is open.
    /// </summary>
    void Notify(string text)
    {
        if (tray == null) return;
        tray.Visible = true;
tray.ShowBalloonTip(4000, "LanraNia Hub", text, Forms.ToolTipIcon.Info);
    }

    /// <summary>
    /// Reads a channel's log with FileShare.ReadWrite, so it also works while a writer holds the
    /// file open. It keeps only matching lines, at most the last 30, and returns them newest first.
    /// </summary>
    string[] Records(Installation g, bool all)
    {
        string path = Registry.Data("Logs/" + g.Channel.id + ".log");
        if (!File.Exists(path)) return new string[0];
        // Fuller pattern: after the timestamp and an optional "LEVEL word s=hex" prefix, the line
        // is an installed, rollback or verified version, an uninstall, or "word SomeException
        // number". With all set to false, the verified and exception lines are left out.
        string newForm = "^[0-9T:.Z-]+\\s+(?:[A-Z]+\\s+[a-z0-9]+\\s+s=[0-9a-f]+\\s+)?((installed|rollback|verified) v\\d+|uninstall|[a-z]+ [A-Za-z]+Exception -?\\d+)$";
string pattern = all ? newForm
        : "^[0-9T:.Z-]+\\s+(?:[A-Z]+\\s+[a-z0-9]+\\s+s=[0-9a-f]+\\s+)?((installed|rollback) v\\d+|uninstall)$";
// Example: a line "<timestamp> installed v12" matches both patterns, while "<timestamp> verified
// v12" appears only in the diagnostics.
using (FileStream read = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
using (StreamReader reader = new StreamReader(read))
{
Queue<string> recent = new Queue<string>();
string line;
while ((line = reader.ReadLine()) != null)
{
if (!Regex.IsMatch(line, pattern)) continue;
// Sliding window: once 30 lines are held, the oldest is dropped before the new one is added.
if (recent.Count == 30) recent.Dequeue();
recent.Enqueue(line);
}
return recent.Reverse().ToArray();
}
    }

    /// <summary>
    /// One heading per game plus the hub, with a dash when an installation has no matching records.
    /// </summary>
    void History()
    {
        Page(L("Istoric instalări", "Installation history"), true);
        foreach (Installation g in games.Concat(new[] { updater }))
        {
            Note(g == updater ? "LanraNia Hub" : g.Channel.Label, true);
            foreach (string row in Records(g, false).DefaultIfEmpty("—")) Note(row);
        }
    }

    /// <summary>
    /// IO and permission errors are shown with Say. Any other exception reaches the catch in Hit,
    /// which also shows its message.
    /// </summary>
    void Export()
    {
        Microsoft.Win32.SaveFileDialog dialog = new Microsoft.Win32.SaveFileDialog { FileName = "LanraNia-diagnostic.txt", Filter = "Text|*.txt" };
        if (dialog.ShowDialog(this) != true) return;
        try { File.WriteAllText(dialog.FileName, DiagnosticText()); }
        catch (IOException error) { Say(error.Message); }
        catch (UnauthorizedAccessException error) { Say(error.Message); }
    }

    /// <summary>
    /// Builds the diagnostic report. A status section holds a header line and, for each
    /// installation, its state, versions, progress, client count and flags followed by its full
    /// filtered records. Then come the last 150 lines of each channel log and of the hub and
    /// bootstrap logs. HubLog.Export combines these sections, with 262144 as its size argument.
    /// </summary>
    string DiagnosticText()
    {
        StringBuilder text = new StringBuilder();
        text.AppendLine("LanraNia v" + reg.version + " / " + Environment.OSVersion + " / " + Locale.Code + " / UTC " + DateTime.UtcNow.ToString("s"));
        foreach (Installation g in games.Concat(new[] { updater }))
        {
            text.AppendLine(g.Channel.id + " " + g.State + " v" + g.Installed + " -> v" + g.Available + " " + g.Percent + "% active=" + g.Active + " configured=" + g.Channel.Connected + " integrity=" + g.LastIntegrity);
            foreach (string row in Records(g, true)) text.AppendLine(row);
        }
// AppendLine ends lines with "\r\n", so the status text is split on '\n' and the trailing '\r' is
// trimmed.
var sections = new List<KeyValuePair<string, IEnumerable<string>>> { new KeyValuePair<string, IEnumerable<string>>("status", text.ToString().Split('\n').Select(x => x.TrimEnd('\r'))) };
foreach (Installation g in games.Concat(new[] { updater }))
sections.Add(new KeyValuePair<string, IEnumerable<string>>(g.Channel.id + ".log", HubLog.Tail(Registry.Data("Logs/" + g.Channel.id + ".log"), 150)));
foreach (string name in new[] { "hub.log", "bootstrap.log" })
sections.Add(new KeyValuePair<string, IEnumerable<string>>(name, HubLog.Tail(Path.Combine(Registry.Root, "Launcher", "Logs", name), 150)));
return HubLog.Export("hub v" + reg.version + " / " + Environment.OSVersion + " / " + Locale.Code + " / UTC " + DateTime.UtcNow.ToString("s"), sections, 262144);
    }

    /// <summary>
    /// Runs every 3 s from the constructor's timer. It counts the running clients of each game on a
    /// pool thread, one game after another. A failure stores Unknown, which Refresh reports as "cannot
    /// verify whether the game is running".
    /// </summary>
    async void Scan()
    {
        if (scanning) return;
        scanning = true;
        try
        {
            foreach (Installation g in games)
            {
                try { g.Active = await Task.Run(() => g.CountGames()); }
                catch (System.Exception) { g.Active = Installation.Unknown; }
            }
        }
        finally { scanning = false; }
    }
    
    /// <summary>
    /// Hub version already announced. AutoHub skips that version and anything older, and About uses
    /// it to show the restart label instead of the check label.
    /// </summary>
    long offered;

    /// <summary>
    /// The marker file holds the text of one version that failed. Only an exact match blocks that
    /// version, so a marker of "57" leaves 58 available.
    /// </summary>
    bool FailedHubVersion(long version)
    {
        string marker = Registry.Data("failed-version");
        return File.Exists(marker) && File.ReadAllText(marker) == version.ToString();
    }
    
    /// <summary>
    /// Asks to restart into a downloaded hub update. It refuses while any job runs or shutdown has
    /// begun, and checks for busy jobs again after the dialog because a job can start while the
    /// dialog is open.
    /// </summary>
    void OfferRestart()
    {
        if (games.Any(g => g.Busy) || updater.Busy || portalStop.IsCancellationRequested) return;
        if (asking || quitting) return;
        asking = true;
        int choice;
        try { choice = Ask("LanraNia Hub v" + updater.Installed, "Actualizarea este pregătită. Repornești Hub-ul acum?",
            "Mai târziu", "Repornește"); }
        finally { asking = false; }
        if (choice != 1) return;
        if (games.Any(g => g.Busy) || updater.Busy) return;
        Program.Restart(updater);
        Exit();
    }

    bool checkingHub;

    /// <summary>
    /// Runs after each ProbeAll. It proceeds when auto-update is on, or when a channel's content
    /// requires a newer hub than this one. It fetches the manifest version on a pool thread and
    /// syncs only a version that is newer, not yet offered and not marked failed. It offers a
    /// restart only once the updater is Ready with a version that did not fail. Example: running
    /// version 40 with manifest 42 and nothing offered leads to a sync, after which offered becomes
    /// 42 and later checks of 42 stop at the offered test.
    /// </summary>
    async Task AutoHub()
    {
// A channel whose content declares a minimumHub above the running version forces the check even
// with auto-update off.
var multi = reg.channels.Any(c => c.content != null && c.content.minimumHub > reg.version);
        if (!autoUpdate && !multi) return;
        if (checkingHub || updater.Busy || !updater.Channel.Connected || games.Any(g => g.Busy)) return;
        checkingHub = true;
        try
        {
            try
            {
Channel c = updater.Channel;
long version = await Task.Run(() => c.Check(c.Manifest(portalStop.Token)).version);
// Checks again after the await, because the hub may have started shutting down while the manifest
// was being fetched.
if (version <= reg.version || offered >= version || portalStop.IsCancellationRequested) return;
if (FailedHubVersion(version)) return;
await updater.Run("sync");
        if (updater.State != Phase.Ready || FailedHubVersion(updater.Installed) || portalStop.IsCancellationRequested) return;
offered = updater.Installed;
            Notify("LanraNia Hub v" + offered + " • " + Locale.T("Actualizează"));
            // When the window is hidden, inactive, or showing a page, only the balloon appears.
            // About still offers the restart later through offered.
            if (games.Any(g => g.Busy) || !IsVisible || !IsActive || overlay.IsVisible) return;
OfferRestart();
            }
            catch (System.Exception error) { updater.Log("auto " + error.GetType().Name + " " + error.HResult); }
        }
        finally { checkingHub = false; }
    }

    bool minimizeTray = false, closeOnPlay = false, autoUpdate = true;
private int afterDownload = 0;
    Forms.NotifyIcon tray;
    bool trayHint, leaving, quitting, asking;
    Action refreshDialog;
    /// <summary>
    /// Cancelled by Leave and on Closed. It ends the Watch loops, aborts in-flight portal requests
    /// through token.Register and blocks AutoHub and OfferRestart.
    /// </summary>
    readonly CancellationTokenSource portalStop = new CancellationTokenSource();

    /// <summary>
    /// Sizes the window to 16:9 in physical pixels. The target is the chosen width, or 1440 times
    /// the DPI scale when automatic. It is capped at 97% of the work-area width and at the width
    /// that 96% of the work-area height allows, then floored to a multiple of 16 so the 9/16 height
    /// is a whole pixel count. Example at scale 1.25 with an automatic size and a 1536×824 work
    /// area: the limit is 1757.9, floored to 1744, giving 1395.2 by 784.8 DIPs.
    /// </summary>
    void SizeHub(int width, bool reposition)
    {
        // A width outside sizes becomes 0, so a bad preferences value falls back to automatic.
        preferredWidth = Array.IndexOf(sizes, width) >= 0 ? width : 0;
        Rect work = SystemParameters.WorkArea;
        PresentationSource source = PresentationSource.FromVisual(this);
        // Before the window has a PresentationSource the scale is taken as 1. The
        // SourceInitialized handler therefore calls this method again.
        double device = source == null ? 1 : source.CompositionTarget.TransformToDevice.M11;
        double physical = Math.Min(preferredWidth == 0 ? 1440 * device : preferredWidth, Math.Min(work.Width * 0.97, work.Height * 0.96 * 16 / 9) * device);
        // Restoring first makes the new size apply to a maximized or minimized window too.
        if (reposition) WindowState = WindowState.Normal;
double width16 = Math.Floor(physical / 16) * 16;
Width = width16 / device;
        Height = width16 * 9 / 16 / device;
        // Only an explicit change recenters the window. At startup, CenterScreen places it.
        if (reposition)
        {
        Left = work.Left + (work.Width - Width) / 2;
        Top = work.Top + (work.Height - Height) / 2;
        }
    }

    /// <summary>
    /// Replaces any open page or dialog, adds a dimming blocker whose click dismisses it, and
    /// centers a w×h frame in design units.
    /// </summary>
    Canvas Dialog(int w, int h, Palette p)
    {
        Dismiss();
        overlay.Visibility = Visibility.Visible;
        System.Windows.Shapes.Rectangle blocker = Rect(overlay, 0, 0, 1440, 810, B("#C4101012"));
blocker.MouseLeftButtonDown += delegate { Dismiss(); };
modal = Frame(overlay, (1440 - w) / 2, (810 - h) / 2, w, h, p, true);
        if (motion) Fade(modal, 150);
        return modal;
    }

    /// <summary>
    /// Framed 43-unit-high button with a centered label. main highlights the frame with the accent
    /// resource. The label and art lie beneath the transparent Hit button that takes the clicks.
    /// </summary>
    static Button Small(Canvas host, int x, int y, int w, string label, Action click, bool main = false)
    {
        Frame(host, x, y, w, 43, Bronze, hot: main);
Txt(host, label, x + 2, y + 10, w - 4, 16, "#F2E6D1", true, "Segoe UI Semibold");
        return Hit(host, x, y, w, 43, label, click);
    }

    /// <summary>
    /// Text-only button, 36 units high, with no frame.
    /// </summary>
    static Button Link(Canvas host, int x, int y, int w, string label, Action click)
    {
Txt(host, label, x + 3, y + 7, w - 6, 15, "#E3C999", true, "Segoe UI Semibold");
        return Hit(host, x, y, w, 36, label, click);
    }

    /// <summary>
    /// Opens at Registry.Root and returns null on cancel.
    /// </summary>
    string Pick(string description)
    {
using (Forms.FolderBrowserDialog folder = new Forms.FolderBrowserDialog { Description = description, SelectedPath = Registry.Root })
return folder.ShowDialog() == Forms.DialogResult.OK ? folder.SelectedPath : null;
    }

    /// <summary>
    /// Connects an existing installation. FindHome turns the picked folder, which may be the Client
    /// subfolder, into the installation home. After confirmation, Attach records it and a probe
    /// verifies the files in place.
    /// </summary>
    void Locate(Installation g)
    {
    string chosen = Pick("Selectează folderul " + g.Channel.id + " sau subfolderul Client. Fișierele rămân în locația actuală.");
    if (chosen == null) return;
        string home = g.FindHome(chosen, games);
    if (Ask(g.Channel.Label, "Conectezi această instalare la Hub?\n" + home + "\nFișierele rămân pe loc și vor fi verificate.",
        "Renunță", "Conectează") != 1) return;
        g.Attach(home, games);
Start(g, "probe");
    }

    /// <summary>
    /// Returns the first warning that applies, or null. The checks run in this order: a synced
    /// folder, Program Files, a path over 150 characters, any non-ASCII character.
    /// </summary>
    string PathAdvice(string path)
    {
        // Matching on the lowercase text with a leading backslash means only a path segment that
        // starts with these names counts.
        string lower = path.ToLowerInvariant();
        if (lower.Contains("\\onedrive")) return L("Folderul pare sincronizat cu OneDrive. Alege un folder în afara lui.", "This folder looks synced by OneDrive. Pick a folder outside it.");
        if (lower.Contains("\\program files")) return L("Program Files cere drepturi de administrator. Alege alt folder.", "Program Files needs administrator rights. Pick another folder.");
        if (path.Length > 150) return L("Calea este foarte lungă și poate provoca erori. Alege una mai scurtă.", "The path is very long and may cause errors. Pick a shorter one.");
        if (path.Any(ch => ch > 127)) return L("Calea conține caractere speciale; unele clienți Metin2 nu le acceptă.", "The path has special characters that some Metin2 clients reject.");
return null;
    }

    /// <summary>
    /// Install confirmation for the destination parent. parent defaults to the folder above the
    /// current home, and PreviewLocation computes the target without creating it. Choosing another
    /// folder or returning to the default calls this method again with a new parent, and Dialog
    /// replaces the old dialog.
    /// </summary>
    void InstallDialog(Installation g, string parent = null)
    {
        // Without this default, a fresh dialog would have no parent to preview from.
        if (parent == null) parent = Path.GetDirectoryName(g.Home);
        string dest = g.PreviewLocation(parent, games);
        // The heading reads "in the hub folder" only when the target equals the default home,
        // compared case-insensitively.
        bool hubFolder = string.Equals(dest, g.DefaultHome, StringComparison.OrdinalIgnoreCase);
Palette p = palette;
        Canvas dialog = Dialog(684, 442, Bronze);
System.Windows.Shapes.Rectangle banner = Picture(dialog, p.Modern ? "dragon" : "village", 8, 8, 668, 105, AlignmentY.Center);
banner.OpacityMask = Grad("#20FFFFFF", "#DFFFFFFF", 0);
        Rect(dialog, 8, 8, 668, 105, Grad("#AD141416", "#00000000", 0));
        Txt(dialog, Locale.T("Instalează").ToUpperInvariant() + "   /   " + reg.brand.ToUpperInvariant(), 32, 24, 520, 13, p.Gold, false, "Segoe UI Semibold");
        Txt(dialog, g.Channel.edition + "   ·   Lv. 1–" + g.Channel.level, 30, 49, 570, 29, "#F2E6D1", false, "Georgia", true);
        Rect(dialog, 9, 112, 665, 1, B(p.Edge));
Small(dialog, 604, 24, 48, "×", Dismiss, true);
Txt(dialog, hubFolder ? "În folderul Hub-ului" : "Locație personalizată", 32, 133, 417, 19, "#F2E6D1", false, "Segoe UI Semibold");
    Link(dialog, 505, 128, 148, "Schimbă…", delegate
    {
string folder = Pick("Alege folderul părinte. Se va crea automat " + g.Channel.id + "\\Client.");
        if (folder != null) InstallDialog(g, folder);
    });
        TextBox location = Put(dialog, new TextBox { Text = Path.Combine(dest, "Client"), TextWrapping = TextWrapping.Wrap, IsReadOnly = true,
            Background = B("#171719"), Foreground = B("#F2E6D1"), BorderBrush = B("#615847"),
            Padding = new Thickness(10, 5, 6, 3), FontSize = 14, ToolTip = Path.Combine(dest, "Client") }, 32, 169, 620, 50);
        location.CaretIndex = location.Text.Length;
        location.ScrollToEnd();
// Free space is measured on the destination's drive root, shown in the third column and compared
// with need below.
long available = new DriveInfo(Path.GetPathRoot(dest)).AvailableFreeSpace;
        // The needed space is the larger of the package size and the space the install requires
        // with temporary files.
        long need = Math.Max(g.Size, g.RequiredSpace);
        string[] labels = { "Pachet", "Necesar cu fișiere temporare", "Liber pe disc" };
        long[] values = { g.Size, need, available };
        int[] xs = { 34, 208, 486 };
        for (int i = 0; i < 3; i++)
        {
            Txt(dialog, labels[i], xs[i], 231, 250, 14, "#BCB7AE");
Txt(dialog, Installation.Bytes(values[i]), xs[i], 253, 158, 21, i == 2 && available < need ? "#FFAAA0" : "#E3C999", false, "Segoe UI Semibold");
        }
        Rect(dialog, 32, 300, 620, 1, B("#615847"));
string advice = PathAdvice(dest);
        if (advice != null) Txt(dialog, advice, 32, 278, 620, 13, "#F6BEA4");
        if (!hubFolder)
        Link(dialog, 30, 307, 205, "Revino lângă Hub", delegate { InstallDialog(g, Path.GetDirectoryName(g.DefaultHome)); });
        else Txt(dialog, "Folderele se creează automat la confirmare.", 32, 314, 533, 15, "#D1C6B4");
        Link(dialog, 23, 370, 174, "Găsește jocul…", delegate { Locate(g); });
Small(dialog, 330, 367, 126, "Renunță", Dismiss);
        // While free space is below need, the button reads "insufficient space" and stays
        // disabled.
        Button start = Small(dialog, 470, 367, 182, available < need ? "Spațiu insuficient" : "Instalează",
            delegate {
// Free space is checked again at click time through Patch.Require, because disk use may have
// changed since the dialog opened.
Patch.Require(new DriveInfo(Path.GetPathRoot(dest)).AvailableFreeSpace >= need, "Spațiu insuficient pe disc.");
                g.ChooseNew(parent, games); Start(g, "sync"); }, true);
start.IsEnabled = available >= need;
    }

    /// <summary>
    /// Download page: one card per game, plus the hub while it is busy, and then the page is
    /// taller. Each card registers an update closure. refreshDialog runs them all on every Refresh
    /// tick until Dismiss clears it.
    /// </summary>
    void TransferPage()
    {
        Page("Descărcări", true, updater.Busy ? 570 : 423);
        List<Action> updates = new List<Action>();
        foreach (Installation g in games.Concat(new[] { updater }).Where(x => x != updater || x.Busy))
        {
            Canvas session = new Canvas { Width = 696, Height = 146 };
            page.Children.Add(session);
            Rect(session, 1, 1, 692, 130, B("#1B1B1D"));
        Picture(session, g == updater ? "court" : g.Channel.theme == "classic" ? "village" : "dragon", 12, 13, 114, 77);
            Txt(session, g == updater ? reg.brand + " Hub" : g.Channel.Label, 146, 16, 344, 19, "#F2E6D1", false, "Georgia", true);
            TextBlock status = Txt(session, "", 146, 48, 524, 15, "#D1C6B4");
            TextBlock stats = Txt(session, "", 146, 73, 525, 14, "#BCB7AE");
            Rect(session, 12, 105, 657, 6, B("#100F10"));
            System.Windows.Shapes.Rectangle bar = Rect(session, 12, 105, 0, 6, Grad("#C9AD7A", "#8F7445", 0));
            Canvas controls = Layer(session, 465, 6, 220, 43);
            // Seed values that each update compares with the installation's state and busy flag.
            // The controls are cleared and rebuilt only when either changes, not on every 150 ms
            // tick.
            Phase last = (Phase)(-1);
            bool previous = false;
            updates.Add(delegate {
                status.Text = Locale.T(g.Detail);
                status.ToolTip = g.Detail;
                stats.Text = Locale.T(g.Metrics);
                // 657 is the track width. At 40% the bar is 262.8 units wide.
                bar.Width = 657 * g.Percent / 100d;
                if (g.State == last && previous == g.Busy) return;
                last = g.State;
                previous = g.Busy;
                controls.Children.Clear();
// Pause or Continue appears during a transfer or a pause. Cancel appears when the job is
// cancellable. Otherwise an idle game, but not the hub, gets an Open link.
if (g.State == Phase.Transfer || g.State == Phase.Paused)
Link(controls, 0, 1, 107, g.State == Phase.Paused ? "Continuă" : "Pauză", g.Toggle);
if (g.Cancellable) Link(controls, 109, 1, 107, "Anulează", g.Cancel);
else if (!g.Busy && g != updater) Link(controls, 108, 1, 108, "Deschide  ›", delegate { Select(g); });
            });
        }
        // refreshDialog runs once straight away so the cards are filled before the first tick.
        refreshDialog = delegate { updates.ForEach(f => f()); };
        refreshDialog();
    }

    /// <summary>
    /// Section heading for the current page: a glyph, a title and an underline that fades to the
    /// right.
    /// </summary>
    void Section(string title, string glyph)
    {
        Canvas row = new Canvas { Width = 700, Height = 50 };
        page.Children.Add(row);
Icon(row, glyph, 2, 15, 18, "#D4BA88");
        Txt(row, title, 38, 11, 560, 19, "#E3C999", false, "Georgia", true);
        Rect(row, 4, 43, 690, 1, Grad("#B8975A", "#00B8975A", 0));
    }

    /// <summary>
    /// Labelled row. A hint adds a second line and 10 units of height. It returns the canvas so
    /// callers can place controls on the right.
    /// </summary>
    Canvas Row(string label, string hint = null)
    {
        Canvas row = new Canvas { Width = 700, Height = hint == null ? 54 : 64 };
        page.Children.Add(row);
        Txt(row, label, 6, hint == null ? 14 : 8, 420, 16, "#F2E6D1");
if (hint != null) Txt(row, hint, 6, 35, 420, 13, "#BCB7AE");
        return row;
    }
    
    bool motion = true;
    int preferredWidth;

/// <summary>
/// Hub settings page. Language, window size, motion and transfer limit are handled here; behaviour
/// and diagnostics come from Behavior. Nothing applies until Aplică, which validates the limit and
/// writes the preferences file as limit, on/off and width. It then saves the behaviour file,
/// applies the values, resizes and recenters the window, and rebuilds the main pane so the motion
/// setting takes effect.
/// </summary>
void Preferences()
    {
        Page("Setări Hub", true, 640);
        // page's parent is the ScrollViewer that Page created. Shrinking it by 62 leaves room for
        // the action bar added to the modal below it.
        ScrollViewer sheet = (ScrollViewer)page.Parent;
        sheet.Height -= 62;
        Section(Locale.T("Limbă și afișare"), "\uE774");
        Canvas language = Row(Locale.T("Limba Hub-ului"), "Limba se aplică și în joc la următoarea pornire.");
        Small(language, 438, 10, 256, Locale.Names[Locale.Code], LanguagePage);
        Picture(language, Locale.Code + ".png", 452, 24, 24, 16).IsHitTestVisible = false;
Row("Dimensiunea ferestrei");
WrapPanel options = new WrapPanel { Width = 700, Margin = new Thickness(2, 0, 0, 6) };
page.Children.Add(options);
// Local copy of the chosen width. Clicking a size only changes this copy and rebuilds the grid to
// move the highlight.
int chosen = preferredWidth;
Action build = null;
// build calls itself from each button's handler, so it must be assigned after being declared null.
build = delegate {
options.Children.Clear();
            foreach (int w in sizes)
            {
                Canvas cell = new Canvas { Width = 174, Height = 52 };
                options.Children.Add(cell);
                // Example: 1280 is shown as "1280 × 720", and 0 is shown as "Automat".
                Small(cell, 2, 2, 164, w == 0 ? "Automat" : w + " × " + (w * 9 / 16), delegate { chosen = w; build(); }, chosen == w);
            }
        };
        build();
CheckBox check = new CheckBox { FocusVisualStyle = KeyboardGlow, Content = Locale.T("Animații și rotație automată"), IsChecked = motion, Foreground = B("#F2E6D1"), FontSize = 16, Margin = new Thickness(8, 8, 8, 14) };
page.Children.Add(check);
Section(Locale.T("Descărcări"), "\uE896");
        Canvas transfer = Row("Limită de transfer", "0 înseamnă fără limită");
TextBox box = Put(transfer, new TextBox { Text = Installation.Limit.ToString(), Background = B("#171719"), Foreground = B("#F2E6D1"), BorderBrush = B("#8C7448"),
FontSize = 17, Padding = new Thickness(9, 6, 5, 4), TextAlignment = TextAlignment.Right }, 468, 12, 150, 40);
Txt(transfer, "KB/s", 630, 21, 64, 16, "#F2E6D1");
        Action saveBehavior = Behavior();
// The bar sits 74 units above the modal's bottom edge, so it follows whatever height Page gave the
// modal.
Canvas actions = Layer(modal, 31, modal.Height - 74, 741, 56);
Rect(actions, 0, 0, 741, 1, Grad("#00B8975A", "#B8975A", 0)).Width = 741;
Small(actions, 385, 10, 150, "Renunță", Dismiss);
        // The lines are written in the order the constructor parses them: limit, motion, width.
        Small(actions, 548, 10, 190, "Aplică", delegate {
// Rejects non-numbers and anything outside 0–1048576 KB/s. The value 0 means no limit.
int limit; Patch.Require(int.TryParse(box.Text, out limit) && limit >= 0 && limit <= 1048576, "Introdu o valoare între 0 și 1048576.");
        Patch.Store(Registry.Data("preferences"), Encoding.UTF8.GetBytes(limit + "\n" + (check.IsChecked == true ? "on" : "off") + "\n" + chosen));
saveBehavior();
        Installation.Limit = limit; motion = check.IsChecked == true; SizeHub(chosen, true);
        Dismiss(); Body(false); Refresh();
}, true);
    }

    /// <summary>
    /// One request to the channel's live URL. It returns null when there is no URL or the server
    /// answers 304, and otherwise returns a body of at most 262144 bytes while storing the new ETag
    /// for the next conditional request. The token aborts the request through the registration.
    /// </summary>
    static byte[] ReadPortal(Channel c, ref string etag, CancellationToken token)
    {
        if (string.IsNullOrEmpty(c.liveUrl)) return null;
        HttpWebRequest request = Patch.NewRequest(Registry.Web(c.liveUrl));
        // Redirects are refused and both timeouts are 20 s.
        request.AllowAutoRedirect = false; request.Timeout = request.ReadWriteTimeout = 20000;
// Keeps each channel's portal requests in their own connection group.
request.ConnectionGroupName = "portal-" + c.id;
        request.Headers["Cache-Control"] = "no-cache";
        if (etag != null) request.Headers[HttpRequestHeader.IfNoneMatch] = etag;
        // Long-poll channels ask the server to hold the request for up to 12 s.
        if (c.longPoll) request.Headers["Prefer"] = "wait=12";
        // The registration is disposed with the request, so a later cancellation no longer tries
        // to abort a finished request.
        using (CancellationTokenRegistration cancel = token.Register(request.Abort))
        try
        {
using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
        {
            DateTimeOffset portalDate;
            if (DateTimeOffset.TryParse(response.Headers[HttpResponseHeader.Date],
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AssumeUniversal, out portalDate))
            {
                // Server-minus-local clock skew in seconds, read from the Date header. It is taken
                // before the status check so 304 replies also update it, and offsets larger than a
                // day are ignored. Example: a server 90 s ahead gives 90.
                long skew = portalDate.ToUnixTimeSeconds() - DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                if (Math.Abs(skew) <= 86400) LiveStatus.Skew = skew;
            }
            if (response.StatusCode == HttpStatusCode.NotModified) return null;
        // An unknown length is -1 and passes this check, so the copy limit is what bounds such
        // bodies.
        Patch.Require(response.StatusCode == HttpStatusCode.OK && response.ContentLength <= 262144, "Răspuns invalid.");
        using (Stream source = response.GetResponseStream())
        using (MemoryStream target = new MemoryStream())
        {
        Patch.Copy(source, target, 262144, token, null);
            etag = response.Headers[HttpResponseHeader.ETag];
            return target.ToArray();
        }
        }
        }
        catch (WebException error)
        {
        // A 304 can also arrive as a WebException. It is treated as "no change", and every other
        // error is rethrown.
        using (HttpWebResponse response = error.Response as HttpWebResponse)
        if (response != null && response.StatusCode == HttpStatusCode.NotModified) return null;
        throw;
        }
    }

    /// <summary>
    /// Polling loop for one game, started when the window loads and ended by portalStop. It parses
    /// a body only when the bytes differ from the previous one, stores the new board, rebuilds the
    /// main pane when the selected game's localized texts changed, and refreshes.
    /// </summary>
    async void Watch(Installation game)
    {
// previous holds the last body received, and offline records whether the last pass failed.
byte[] previous = null; string etag = null; bool offline = false; int delay;
        while (!portalStop.IsCancellationRequested)
        {
// Long-poll channels come back after 500 ms because the server holds the request. Others wait 20 s
// while visible and 40 s when hidden or minimized, plus up to 3 s. Without a URL the loop ticks
// every 1 s.
if (!string.IsNullOrEmpty(game.Channel.liveUrl)) delay = game.Channel.longPoll ? 500 : (IsVisible && WindowState != WindowState.Minimized ? 20000 : 40000) + jitter.Next(0, 3000);
else delay = 1000;
            try
            {
                Channel c = game.Channel;
                CancellationToken token = portalStop.Token;
                // etag is a captured local, so the value ReadPortal writes by ref is sent on the
                // next pass.
                byte[] body = await Task.Run(() => ReadPortal(c, ref etag, token), token);
                if (token.IsCancellationRequested) return;
                byte[] snapshot = body;
                // null for a 304, for a missing URL, or for bytes identical to the previous body,
                // in which case nothing is parsed.
                Board fresh = body == null || previous != null && previous.SequenceEqual(snapshot) ? null : Board.Read(game.Channel.id, snapshot);
                // A null body leaves previous unchanged, so a later identical body is still
                // recognized as unchanged.
                if (body != null) previous = snapshot;
                if (fresh != null)
                {
Board before = game.Channel.board as Board;
            // Serializing both locale sets to JSON and comparing the strings detects text changes
            // without a custom equality check.
            bool changed = before == null || new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(before.locales)
            != new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(fresh.locales);
                    game.Channel.board = fresh;
                    if (changed && selected == game) Body(false);
                    Refresh();
                }
                offline = false;
            }
            catch (OperationCanceledException) { return; }
            catch (System.Exception error)
            {
                // Logs only the first error of a failing streak.
                if (!offline) game.Log("portal " + error.GetType().Name);
                // Clearing the ETag forces a full fetch after recovery.
                offline = true; etag = null;
// After an error the wait is 30–35 s, or 5 s when the channel has no URL.
delay = string.IsNullOrEmpty(game.Channel.liveUrl) ? 5000 : 30000 + jitter.Next(0, 5000);
            }
            try { await Task.Delay(delay, portalStop.Token); }
            catch (OperationCanceledException) { return; }
        }
    }

    /// <summary>
    /// Localized texts from the live board for the current locale. Without a board it returns an
    /// empty Bulletin, so callers fall back to the packaged content through ??.
    /// </summary>
    Bulletin CopyFor(Channel c) { var board = c.board as Board; return board == null ? new Bulletin() : board.TextFor(Locale.Code); }

    /// <summary>
    /// Live news replaces the packaged news when the board provides some. Patch notes have no
    /// packaged fallback and become an empty array.
    /// </summary>
    Article[] NewsFor(Channel c) { return CopyFor(c).news ?? c.content.news; }
    Article[] PatchesFor(Channel c) { return CopyFor(c).patches ?? new Article[0]; }

    /// <summary>
    /// Opens the channel's web page for the key in the current language when one is configured, and
    /// otherwise runs the in-app fallback if one is given.
    /// </summary>
    void Go(string key, Action fallback)
    {
        string url = selected.Channel.PageUrl(key, Locale.Code);
        if (url != null) Web(url); else if (fallback != null) fallback();
    }

    /// <summary>
    /// Stretches the art to exactly w×h, unlike Picture's UniformToFill crop.
    /// </summary>
    System.Windows.Shapes.Rectangle Sprite(Canvas parent, string id, int x, int y, int w, int h)
    {
        System.Windows.Shapes.Rectangle pale = Picture(parent, id, x, y, w, h);
        ((ImageBrush)pale.Fill).Stretch = Stretch.Fill;
        return pale;
    }

    /// <summary>
    /// Lays out the news panel with up to three articles in 69-unit rows, the patch panel, a row of
    /// six navigation buttons 178 units apart, and the footer. Clicking an article opens its URL
    /// or, without one, its in-app page.
    /// </summary>
    void CenterPanels(Palette p, Channel c)
    {
        SkinFrame news = Frame(main, 13, 238, 616, 269, p, true); Icon(news, "\uE789", 35, 15, 20, p.Icon);
        Txt(news, "Noutăți și anunțuri", 66, 12, 360, 21, p.Gold, false, "Georgia", true);
        Txt(news, Locale.T("Vezi toate") + "  →", 445, 15, 154, 15, p.Gold, true);
        Hit(news, 440, 5, 158, 40, "Noutăți", () => Go("Noutăți", Articles));
        Rect(news, 14, 46, 587, 1, B(p.Edge));
        // i counts the articles drawn. It decides which rows get a separator and whether the empty
        // message appears.
        int i = 0;
foreach (Article a in NewsFor(c).Take(3))
        {
            int y = 50 + i++ * 69;
            Rect(news, 17, y + 7, 102, 55, B(p.Edge));
            Picture(news, a.art, 18, y + 8, 100, 53);
            Rect(news, 132, y + 9, 97, 22, B(p.Accent));
            Txt(news, Locale.T(a.type).ToUpperInvariant(), 133, y + 11, 95, 12, "#FFEABD", true, "Segoe UI", true);
// The title is narrowed to 260 units when a date is shown to its right.
Txt(news, a.title, 240, y + 8, string.IsNullOrEmpty(a.date) ? 349 : 260, 17, "#FFF5E7", false, "Georgia", true);
Txt(news, a.date, 499, y + 10, 94, 13, p.Gold, true);
            Txt(news, a.body, 132, y + 36, 457, 15, "#E2D8CB");
            if (i < 3) Rect(news, 18, y + 68, 575, 1, B(p.Modern ? "#3B2C52" : "#4A382E"));
Hit(news, 12, y, 587, 65, a.title, delegate { if (!string.IsNullOrEmpty(a.url)) Web(a.url); else ArticlePage(a); });
        }
        if (i == 0)
            Txt(news, "Momentan nu sunt anunțuri.", 20, 110, 565, 17, p.Gold, true);

PatchPanel(p, c);

string[] nav = { "Prezentare", "Noutăți", "Evenimente", "Ghiduri", "Comunitate", "Opțiuni" };
string[] icons = p.Modern ? new[] { "\uE945", "\uE8A1", "\uE787", "\uE774", "\uE716", "\uE90F" } : new[] { "\uE7FC", "\uE8A1", "\uE787", "\uE82D", "\uE716", "\uE713" };
Action[] actions = { Overview, Articles, Events, Guides, Links, Client };
// The Options button, index 5, opens the client page directly. The others try the web page first.
for (int b = 0; b < nav.Length; b++)
{
// A for-loop variable is shared by every closure, so the index is copied into button for each
// click handler.
int button = b, x = 20 + 178 * b;
SkinFrame f = Frame(main, x, 517, 164, 62, p);
Icon(f, icons[b], 8, 20, 21, p.Icon);
TextBlock label = Txt(f, nav[b], 42, 20, 116, 15, p.Gold, true, "Georgia", true);
// A label whose translation is longer than 12 characters drops to 13 pt to fit the 116-unit box.
if (Locale.T(nav[b]).Length > 12) label.FontSize = 13;
Button target = Hit(main, x, 517, 164, 62, nav[b], delegate { if (button == 5) Client(); else Go(nav[button], actions[button]); });
            // Events is disabled when there is neither a web page nor an event article. Community
            // is disabled when there is neither a web page nor any link.
            if (c.PageUrl(nav[b], Locale.Code) == null
                && ((b == 2 && !NewsFor(c).Any(IsEvent)) || (b == 4 && c.content.links.Count == 0)))
            { target.IsEnabled = false; f.Opacity = 0.56; }
        }
        Footer(p);
    }

    /// <summary>
    /// Patch panel. The "see all" link appears only when notes exist or a web page is configured.
    /// Each row shows a note's title, its date aligned right and the first line of its body.
    /// </summary>
    void PatchPanel(Palette p, Channel c)
    {
SkinFrame patches = Frame(main, 639, 238, 443, 269, p, true);
Article[] notes = PatchesFor(c);
Icon(patches, "\uE8A1", 35, 15, 20, p.Icon);
Txt(patches, "Patch Notes", 66, 12, 205, 21, p.Gold, false, "Georgia", true);
if (notes.Length > 0 || c.PageUrl("Patch Notes", Locale.Code) != null)
{
Txt(patches, Locale.T("Vezi toate") + "  →", 275, 15, 154, 15, p.Gold, true);
Hit(patches, 274, 5, 154, 40, "Patch Notes", () => Go("Patch Notes", PatchList));
}
Rect(patches, 14, 46, 415, 1, B(p.Edge));
if (notes.Length == 0) Txt(patches, "Nu sunt încă note de patch.", 18, 110, 407, 17, p.Gold, true, "Georgia");
int i = 0;
foreach (Article a in notes.Take(3)) {
int y = 50 + i++ * 69;
Txt(patches, a.title, 22, y + 8, 300, 17, p.Gold, false, "Georgia", true);
TextBlock date = Txt(patches, a.date, 322, y + 10, 98, 13, "#E3CDAF");
date.TextAlignment = TextAlignment.Right;
Txt(patches, a.body.Split('\n')[0].TrimEnd(), 22, y + 36, 398, 15, "#E2D8CB");
if (i < 3) Rect(patches, 18, y + 68, 407, 1, B(p.Modern ? "#3B2C52" : "#4A382E"));
Hit(patches, 12, y, 419, 65, a.title, delegate { ArticlePage(a); });}
    }

    void PatchList()
    {
        Page("Patch Notes" + "   •   " + selected.Channel.edition);
foreach (Article a in PatchesFor(selected.Channel)) Option(a.title, delegate { ArticlePage(a); });
    }

    /// <summary>
    /// Vertical metallic gradient: edge colour, gold, a white highlight at 0.28, then edge and gold
    /// again.
    /// </summary>
    System.Windows.Media.LinearGradientBrush Metal(Palette p)
    {
        return new System.Windows.Media.LinearGradientBrush(new GradientStopCollection { new GradientStop(ColorOf(p.Edge), 0), new GradientStop(ColorOf(p.Gold), 0.19),
            new GradientStop(Colors.White, 0.28), new GradientStop(ColorOf(p.Edge), 0.49), new GradientStop(ColorOf(p.Gold), 0.76), new GradientStop(ColorOf(p.Edge), 1) }, 90);
    }

    /// <summary>
    /// Draws a rounded gauge: a metal mount, a dark track inset 1.5 units, and a fill inset 3 units
    /// that starts at zero width and is returned for Refresh to resize. A highlight line and nine
    /// tick marks at tenths go on top. GaugeFinish relies on this child order: mount, track, fill,
    /// then highlight and ticks.
    /// </summary>
    System.Windows.Shapes.Rectangle Gauge(Canvas host, int x, int y, int w, int h, Palette p, bool file)
    {
        Canvas gauge = Layer(host, x, y, w, h);
        // File gauges get a dimmer mount and a different fill colour from the overall gauge.
        System.Windows.Shapes.Rectangle mount = Put(gauge, new System.Windows.Shapes.Rectangle { Fill = Metal(p), RadiusX = h / 2, RadiusY = h / 2 }, 0, 0, w, h);
        mount.Opacity = file ? 0.84 : 1;
        Put(gauge, new System.Windows.Shapes.Rectangle { Fill = Grad("#070307", "#291E20", 90), RadiusX = h / 2, RadiusY = h / 2 }, 1.5, 1.5, w - 3, h - 3);
        System.Windows.Shapes.Rectangle ruby = Put(gauge, new System.Windows.Shapes.Rectangle { Fill = new System.Windows.Media.LinearGradientBrush(new GradientStopCollection { new GradientStop(Colors.White, 0),
            new GradientStop(ColorOf(p.Modern ? "#EDCFFF" : "#FFF49C"), 0.26), new GradientStop(ColorOf(file ? (p.Modern ? "#62C5FF" : "#FF7952") : p.Glow), 0.68), new GradientStop(ColorOf(p.Modern ? "#6332C7" : "#AC4313"), 1) }, 90), RadiusX = (h - 6) / 2, RadiusY = (h - 6) / 2 }, 3, 3, 0, h - 6);
        ruby.Effect = new DropShadowEffect { Color = ColorOf(p.Glow), ShadowDepth = 0, BlurRadius = 5, Opacity = 0.85 };
        Rect(gauge, 10, 3, w - 20, 1, B("#45FFFFFF"));
        // Ticks at i/10 of the width. For a 670-unit gauge, the first tick sits at 67.
        for (int i = 1; i < 10; i++) Rect(gauge, w * i / 10, 3, 1, h - 6, B("#450E0807"));
        return ruby;
    }

    /// <summary>
    /// Tabular lining digits keep the width of changing numbers steady.
    /// </summary>
    static void Tabular(TextBlock t)
    {
        Typography.SetNumeralAlignment(t, FontNumeralAlignment.Tabular);
        Typography.SetNumeralStyle(t, FontNumeralStyle.Lining);
    }

    /// <summary>
    /// Creates the footer's version, detail, percent and metrics texts, both gauges and the action
    /// button. Refresh writes all of these, so the footer must exist before Refresh runs.
    /// </summary>
    void Footer(Palette p)
    {
        SkinFrame wide = Frame(main, 13, 590, 722, 130, p, true);
        // These fields are replaced each time Body runs, so Refresh always writes to the current
        // footer.
        versions = Txt(wide, "", 26, 10, 620, 14, p.Gold);
detail = Txt(wide, "", 26, 32, 579, 17, "#FFF4E2", false, "Georgia");
        percent = Txt(wide, "", 600, 29, 99, 20, p.Gold, true, "Segoe UI Semibold");
        Tabular(percent);
progress = Gauge(wide, 26, 58, 670, 19, p, false);
fileProgress = Gauge(wide, 26, 84, 670, 12, p, true);
fileLabel = Txt(wide, "", 26, 99, 165, 13, p.Gold);
Tabular(fileLabel);
metrics = Txt(wide, "", 235, 99, 461, 13, "#EEE2D2");
        metrics.TextAlignment = TextAlignment.Right;
        Tabular(metrics);
        // cta holds the action art and label. Refresh dims it when primary is disabled.
        cta = Layer(main, 746, 593, 339, 124);
        System.Windows.Shapes.Rectangle button = Sprite(cta, p.Modern ? "ruby-modern.png" : "ruby", 0, 6, 339, 112);
DropShadowEffect light = new DropShadowEffect { ShadowDepth = 0, BlurRadius = 12, Color = ColorOf(p.Light), Opacity = 0.45 };
        button.Effect = light;
        action = Txt(cta, "", 53, 40, 233, 29, "#FFF1C3", true, "Georgia", true);
        action.Effect = new DropShadowEffect { ShadowDepth = 2, BlurRadius = 4, Opacity = 1 };
        primary = Hit(main, 754, 607, 323, 96, "Acțiune client", Primary);
// Clips the click area to the hexagon of the action art, so corners outside it do not react.
primary.Clip = WinMedia.Geometry.Parse("M0,48 L46,0 H277 L323,48 277,96 H46 Z");
        primary.MouseEnter += delegate { light.Opacity = 1; action.Foreground = Brushes.White; };
        primary.MouseLeave += delegate { light.Opacity = 0.45; action.Foreground = B("#FFF1C3"); };
    }

/// <summary>
/// Flag, locale code and hit area at the top right of the header, all opening the language page.
/// </summary>
private void LanguageChip() {
    Picture(scene, Locale.Code + ".png", 1157, 27, 27, 18);
    Txt(scene, Locale.Code.ToUpperInvariant() + " ▾", 1183, 24, 65, 15, Bronze.Gold, true, "Segoe UI Semibold");
    Hit(scene, 1146, 10, 99, 52, "Limbă", LanguagePage);
}
/// <summary>
/// One button per locale, with a flag that ignores the mouse so clicks reach the button. The
/// current locale is highlighted.
/// </summary>
void LanguagePage() {
    Page(Locale.T("Limbă") + "   •   " + "Hub & " + reg.brand, true, 519);
    WrapPanel options = new WrapPanel { Width = 705 };
    page.Children.Add(options);
    foreach (string id in Locale.Codes) {
        Canvas cell = new Canvas { Width = 234, Height = 54 };
        options.Children.Add(cell);
Small(cell, 2, 3, 225, Locale.Names[id], () => ChooseLanguage(id), id == Locale.Code);
        System.Windows.Shapes.Rectangle flag = Picture(cell, id + ".png", 13, 16, 24, 16);
        flag.IsHitTestVisible = false;
    }
    Note("Limba se aplică și în joc la următoarea pornire.");
}
/// <summary>
/// Stores the locale, reloads Locale and applies the language to each game that offers it. Txt
/// translates text when it is created, so the whole scene is then rebuilt.
/// </summary>
internal void ChooseLanguage(string id) {
Patch.LanguagePage(id);
Patch.Store(Registry.Data("language"), Encoding.UTF8.GetBytes(id));
    Locale.Load();
foreach (Installation game in games) SetGameLanguage(game, id);
    Dismiss();
    // Header draws straight onto scene, so the layers must be added again afterwards, with overlay
    // last to stay on top.
    scene.Children.Clear();
    Header();
    scene.Children.Add(side);
    scene.Children.Add(main);
    scene.Children.Add(overlay);
    Cards();
    Body(false);
    Refresh();
}

/// <summary>
/// Skips games whose channel does not list the language. The choice is recorded, but it is written
/// into the client files only when the game is idle, installed and Ready.
/// </summary>
void SetGameLanguage(Installation g, string id)
{
if (g.Channel.languages == null || !g.Channel.languages.Contains(id)) return;
g.ChooseLanguage(id);
// Any exception from the process check or the file change is logged as deferred instead of being
// shown.
if (!g.Busy && g.Installed > 0 && g.State == Phase.Ready)
try { g.CheckProcess(); Patch.SelectLanguage(g.Home, id); }
catch (Exception error) { g.Log("language deferred " + error.GetType().Name); }
}

/// <summary>
/// Offers only languages that the game lists and that Locale has a display name for. Choosing one
/// applies it and returns to the client page.
/// </summary>
void GameLanguagePage(Installation g)
{
g.AdoptClientLanguage();
Page(Locale.T("Limba jocului") + "   •   " + g.Channel.Label, false, 519);
WrapPanel options = new WrapPanel { Width = 705 };
page.Children.Add(options);
foreach (string id in g.Channel.languages.Where(Locale.Names.ContainsKey)) {
Canvas cell = new Canvas { Width = 234, Height = 54 };
options.Children.Add(cell);
Small(cell, 2, 3, 225, Locale.Names[id], delegate { SetGameLanguage(g, id); Client(); }, id == g.Language);
System.Windows.Shapes.Rectangle flag = Picture(cell, id + ".png", 13, 16, 24, 16);
flag.IsHitTestVisible = false;
}
Note("Jocul pornește în limba aleasă aici. Dacă schimbi limba din joc, Hub-ul păstrează alegerea ta.");
}
    /// <summary>
    /// Parses "#RRGGBB" or "#AARRGGBB" colour strings.
    /// </summary>
    static System.Windows.Media.Color ColorOf(string s) { return (System.Windows.Media.Color)ColorConverter.ConvertFromString(s); }
    /// <summary>
    /// Freezes the brush so it can be shared and changed nowhere.
    /// </summary>
    static SolidColorBrush B(string s) { SolidColorBrush brush = new SolidColorBrush(ColorOf(s)); brush.Freeze(); return brush; }

    static System.Windows.Media.LinearGradientBrush Grad(string a, string b, double angle = 90)
    {
        return new System.Windows.Media.LinearGradientBrush(ColorOf(a), ColorOf(b), angle);
    }

    /// <summary>
    /// Absolute placement helper: sets position and size and adds the element to the host. Every
    /// layout in this class goes through it.
    /// </summary>
    static T Put<T>(Canvas host, T v, double x, double y, double w, double h) where T : System.Windows.FrameworkElement
    {
        Canvas.SetLeft(v, x); Canvas.SetTop(v, y); v.Width = w; v.Height = h;
        host.Children.Add(v);
        return v;
    }

    /// <summary>
    /// Child canvas that clips its content to its bounds.
    /// </summary>
    static Canvas Layer(Canvas host, double x, double y, double w, double h)
    {
        return Put(host, new Canvas { ClipToBounds = true }, x, y, w, h);
    }

    static System.Windows.Shapes.Rectangle Rect(Canvas c, double x, double y, double w, double h, Brush b)
    {
        return Put(c, new System.Windows.Shapes.Rectangle { Fill = b }, x, y, w, h);
    }

    /// <summary>
    /// Translates the text through Locale.T when the block is created. The line height is ceil(size
    /// × 1.57), so a 17 pt text gets 27 units. Overflow is cut with an ellipsis.
    /// </summary>
    static TextBlock Txt(Canvas c, string s, double x, double y, double w, double size,
        string color = "#F2E6D1", bool center = false, string font = "Segoe UI", bool bold = false)
    {
s = Locale.T(s);
        TextBlock t = Put(c, new TextBlock
        {
            Text = s, FontFamily = new System.Windows.Media.FontFamily(font), FontSize = size, Foreground = B(color),
            TextAlignment = center ? TextAlignment.Center : TextAlignment.Left,
            FontWeight = bold ? FontWeights.Bold : FontWeights.Normal, TextTrimming = TextTrimming.CharacterEllipsis
        }, x, y, w, Math.Ceiling(size * 1.57));
// Right-to-left only for locale "ae" and only when the text holds characters from the Arabic block
// U+0600–U+06FF.
if (Locale.Code == "ae" && s != null && s.Any(ch => ch >= 0x0600 && ch <= 0x06FF))
t.FlowDirection = FlowDirection.RightToLeft;
return t;
    }

    /// <summary>
    /// Icon-font glyph drawn in a box 1.6 times its font size.
    /// </summary>
    static TextBlock Icon(Canvas c, string glyph, double x, double y, double size, string color)
    {
        return Txt(c, glyph, x, y, size * 1.6, size, color, true, "Segoe MDL2 Assets");
    }

    static System.Windows.Shapes.Path LineArt(Canvas c, string data, Brush stroke, double thick = 1, Brush fill = null)
    {
        System.Windows.Shapes.Path path = new System.Windows.Shapes.Path
        {
            Data = WinMedia.Geometry.Parse(data), Stroke = stroke, StrokeThickness = thick, Fill = fill,
StrokeLineJoin = PenLineJoin.Round
        };
        c.Children.Add(path);
        return path;
    }

    /// <summary>
    /// Rectangle inset by d with corners cut by k. Example: w 46, h 41, d 3, k 6 gives "M9,3 H37
    /// L43,9 V32 L37,38 H9 L3,32 V9 Z". The invariant culture keeps decimal points as dots.
    /// </summary>
    static string Outline(double w, double h, int d, int k)
    {
return string.Format(System.Globalization.CultureInfo.InvariantCulture,
"M{0},{1} H{2} L{3},{0} V{4} L{2},{5} H{0} L{1},{4} V{0} Z", k + d, d, w - k - d, w - d, h - k - d, h - d);
    }

    /// <summary>
    /// Loads an embedded image. OnLoad decodes it fully so the stream can be closed, and Freeze
    /// lets the static brushes share it.
    /// </summary>
    static BitmapSource ReadBitmap(string file)
    {
        using (Stream stream = typeof(Shell).Assembly.GetManifestResourceStream(file))
        {
        BitmapFrame image = BitmapFrame.Create(stream, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
        image.Freeze(); return image;
        }
    }

    /// <summary>
    /// When tiling, the viewport is set to the image's pixel size in absolute units, so the texture
    /// repeats instead of stretching.
    /// </summary>
    static ImageBrush FinishBrush(BitmapSource image, bool tile = false)
    {
        ImageBrush brush = new ImageBrush(image) { Stretch = Stretch.Fill };
        if (tile)
        {
            brush.ViewportUnits = System.Windows.Media.BrushMappingMode.Absolute;
            brush.Viewport = new Rect(0, 0, image.PixelWidth, image.PixelHeight);
            brush.TileMode = System.Windows.Media.TileMode.Tile;
        }
        brush.Freeze(); return brush;
    }

    /// <summary>
    /// Decorative rectangle that ignores the mouse and uses high-quality scaling.
    /// </summary>
    static System.Windows.Shapes.Rectangle Paint(Canvas c, double x, double y, double w, double h, Brush brush)
    {
        System.Windows.Shapes.Rectangle area = Rect(c, x, y, w, h, brush);
        area.IsHitTestVisible = false;
        System.Windows.Media.RenderOptions.SetBitmapScalingMode(area, BitmapScalingMode.HighQuality);
        return area;
    }

    static void Texture(Canvas c, int w, int h, double opacity)
    {
        System.Windows.Shapes.Rectangle noise = Rect(c, 0, 0, w, h, Grain.Value);
        noise.Opacity = opacity;
        noise.IsHitTestVisible = false;
    }

    /// <summary>
    /// Frame canvas. Finish is the non-interactive art layer, Face is its background rectangle, and
    /// Ornate marks the panels that HomeFinish gives a header treatment.
    /// </summary>
    sealed class SkinFrame : Canvas
    {
        internal Canvas Finish;
        internal System.Windows.Shapes.Rectangle Face;
        internal bool Ornate;
    }

    /// <summary>
    /// Picks the face art: an ornate frame gets the panel art fitted to its size, a plain frame 65
    /// units or wider gets the menu art, and a narrower one gets the window-button art.
    /// </summary>
    static SkinFrame Frame(Canvas parent, int x, int y, int w, int h, Palette p,
        bool ornate = false, bool hot = false)
    {
        SkinFrame frame = Put(parent, new SkinFrame { ClipToBounds = true, Ornate = ornate }, x, y, w, h);
Canvas host = frame.Finish = Layer(frame, 0, 0, w, h);
host.IsHitTestVisible = false;
// The 28 passed to Fit is the header band height for panel art.
Brush art = ornate ? Skin.Panel.Fit(w, h, 28) : w >= 65 ? Skin.Menu : Skin.Window;
        frame.Face = Paint(host, 0, 0, w, h, art);
        // A resource reference resolves up the element tree, so the accent changes whenever
        // HomeFinish sets new resources.
        if (hot) frame.Face.SetResourceReference(System.Windows.Shapes.Shape.FillProperty, w < 65 ? AccentWindowKey : AccentBrushKey);
        return frame;
    }

    /// <summary>
    /// Header strip drawn 6 units above the top edge, with the logo section over its left part.
    /// </summary>
    static void HeaderSurface(Canvas c)
    {
        Paint(c, 0, -6, 1440, 80, Skin.Header);
        Paint(c, 0, -6, 430, 80, Skin.HeaderLogo);
    }

    /// <summary>
    /// Card background: a themed highlight for the selected card, plain art otherwise.
    /// </summary>
    static void CardRim(Canvas c, bool selected, Palette theme)
    {
        Paint(c, 0, 0, c.Width, c.Height, selected ? (theme.Modern ? Skin.ModernSelected : Skin.Selected) : Skin.Card);
    }

    /// <summary>
    /// c must be a SkinFrame. header is the height of the top band kept unstretched.
    /// </summary>
    static void BoardSurface(Canvas c, Palette theme, double header)
    {
        SkinFrame frame = (SkinFrame)c;
        frame.Face.Fill = (theme.Modern ? Skin.ModernBoard : Skin.Board).Fit(c.Width, c.Height, header);
    }

    /// <summary>
    /// Gives a home panel the board art. It puts a plaque under any button in the top 43 units,
    /// which is the "see all" link. It hides separators above y 50 and turns the others into fading
    /// gradients.
    /// </summary>
    static void HomeHeader(SkinFrame panel, Palette theme)
    {
        BoardSurface(panel, theme, 50);
        // Finds the "see all" link as the first button near the top of the panel.
        Button link = panel.Children.OfType<Button>().FirstOrDefault(b => Canvas.GetTop(b) < 43);
        if (link != null) Paint(panel.Finish, Canvas.GetLeft(link) + 11, 10, link.Width - 22, 29, Skin.Menu);
        foreach (System.Windows.Shapes.Rectangle line in panel.Children.OfType<System.Windows.Shapes.Rectangle>().Where(r => r.Height == 1))
        {
            if (Canvas.GetTop(line) < 50) line.Opacity = 0;
            else
            {
                System.Windows.Media.LinearGradientBrush fade = new System.Windows.Media.LinearGradientBrush(new GradientStopCollection { new GradientStop(ColorOf("#00B8975A"), 0),
                    new GradientStop(ColorOf("#8C7448"), 0.5), new GradientStop(ColorOf("#00B8975A"), 1) }, 0);
                fade.Opacity = 0.7;
                line.Fill = fade;
            }
        }
    }

    /// <summary>
    /// Restyles a gauge built by Gauge. It depends on that method's child order: the first two
    /// rectangles are the mount and the track, and those after the third are the highlight and the
    /// ticks.
    /// </summary>
    static void GaugeFinish(System.Windows.Shapes.Rectangle fill)
    {
        Canvas gauge = (Canvas)fill.Parent;
        System.Windows.Shapes.Rectangle[] layers = gauge.Children.OfType<System.Windows.Shapes.Rectangle>().Take(2).ToArray();
        layers[0].Fill = Grad("#B8975A", "#534A3C", 90);
        layers[1].Fill = Grad("#0C0C0D", "#100F10", 90);
        fill.Fill = Grad("#C9AD7A", "#8F7445", 90);
        fill.Effect = null;
        foreach (System.Windows.Shapes.Rectangle mark in gauge.Children.OfType<System.Windows.Shapes.Rectangle>().Skip(3)) mark.Opacity = 0.25;
    }

    /// <summary>
    /// Applies the home theme. It sets the accent resources, which every hot frame follows, gives
    /// board headers to the ornate panels except the footer, and gives plain frames the action art.
    /// The last plain frame, the sixth navigation button, gets the accent art instead.
    /// </summary>
    void HomeFinish(Palette p)
    {
        scene.Resources[AccentBrushKey] = p.Modern ? Skin.Indigo : Skin.Wine;
        scene.Resources[AccentWindowKey] = p.Modern ? Skin.ModernClose : Skin.Close;
        IEnumerable<SkinFrame> frames = main.Children.OfType<SkinFrame>();
        // progress sits in a gauge layer whose parent is the footer frame, so this finds the
        // footer to leave out.
        DependencyObject footer = ((Canvas)progress.Parent).Parent;
        foreach (SkinFrame panel in frames.Where(f => f.Ornate && f != footer)) HomeHeader(panel, p);
        SkinFrame[] plain = frames.Where(f => !f.Ornate).ToArray();
        foreach (SkinFrame f in plain) f.Face.Fill = Skin.Action;
        plain.Last().Face.SetResourceReference(System.Windows.Shapes.Shape.FillProperty, AccentBrushKey);
        GaugeFinish(progress);
        GaugeFinish(fileProgress);
    }

    /// <summary>
    /// Curtains on both sides of the hero. The right one is mirrored by a -1 x-scale and shifted by
    /// its own 69-unit width.
    /// </summary>
    void Drapes(Canvas hero)
    {
        System.Windows.Shapes.Rectangle left = Sprite(hero, "curtain.png", 2, 3, 69, 117);
        left.IsHitTestVisible = false;
        System.Windows.Shapes.Rectangle right = Sprite(hero, "curtain.png", 1019, 3, 69, 117);
        right.RenderTransform = new MatrixTransform(-1, 0, 0, 1, 69, 0);
        right.IsHitTestVisible = false;
    }

    /// <summary>
    /// Gold line around the left, bottom and right edges below the header, with filigree corners
    /// flipped upside down and, on the right, also left to right.
    /// </summary>
    static void WindowTrim(Canvas c)
    {
        Canvas trim = Layer(c, 0, 0, 1440, 810);
        trim.IsHitTestVisible = false;
        LineArt(trim, "M1,72 V800 L9,808 H1431 L1439,800 V72", B("#8C7448"), 1, null);
        foreach (bool left in new[] { true, false })
        {
            System.Windows.Shapes.Rectangle corner = Paint(trim, left ? 1 : 1404, 775, 35, 34, Filigree.Value);
            corner.RenderTransformOrigin = new Point(0.5, 0.5);
            // Flipping around the center keeps the corner inside its 35×34 box.
            corner.RenderTransform = new ScaleTransform(left ? 1 : -1, -1);
        }
    }

    void Crown(Canvas header)
    {
        System.Windows.Shapes.Rectangle crown = Sprite(header, "crown.png", 667, -3, 239, 31);
        crown.IsHitTestVisible = false;
    }

    /// <summary>
    /// Every click goes through this button. Any exception from the action is caught and shown with
    /// Say, which is why actions may throw to report problems to the user.
    /// </summary>
    static Button Hit(Canvas c, double x, double y, double w, double h, string label, Action action)
    {
        Button button = Put(c, new Button { Template = Bare, FocusVisualStyle = KeyboardGlow, Cursor = Cursors.Hand }, x, y, w, h);
        AutomationProperties.SetName(button, Locale.T(label));
        // Exceptions from async void actions after their first await do not come through here.
        button.Click += delegate
        {
            try { action(); }
            catch (System.Exception error) { Say(error.Message); }
        };
        return button;
    }

    /// <summary>
    /// Framed button. vertical stacks a large glyph over the label. Otherwise the glyph sits on the
    /// left, or the label is centered when the glyph is empty.
    /// </summary>
    static Button Btn(Canvas c, int x, int y, int w, int h, string text, string glyph, Palette p, Action click, bool vertical = false, bool accent = false)
    {
        SkinFrame frame = Frame(c, x, y, w, h, p, vertical, accent);
        if (vertical)
        {
            Icon(frame, glyph, w / 2 - 22, 12, 28, p.Icon);
            Txt(frame, text, 3, 48, w - 6, 17, p.Gold, true, "Georgia", true);
        }
        else
        {
            if (glyph != "") Icon(frame, glyph, 15, (h - 20) / 2, 20, p.Icon);
            Txt(frame, text, glyph == "" ? 3 : 56, (h - 22) / 2, w - (glyph == "" ? 6 : 72), 16, "#F2E6D1", glyph == "", "Georgia");
        }
        return Hit(c, x, y, w, h, text, click);
    }

    /// <summary>
    /// Discord-coloured button with the mark and label. Hover brightens the gradient, and leaving
    /// restores it.
    /// </summary>
    static Button DiscordButton(Canvas c, int x, int y, int w, int h, Action click)
    {
        SkinFrame frame = Frame(c, x, y, w, h, Bronze);
        System.Windows.Shapes.Path face = LineArt(frame, Outline(w, h, 6, 5), null, 0, Grad("#6C78F7", "#4752C4", 90));
        System.Windows.Shapes.Path mark = LineArt(frame, DiscordMark, null, 0, Brushes.White);
        mark.RenderTransform = new MatrixTransform(1.25, 0, 0, 1.25, 16, h / 2 - 15);
        Txt(frame, "Discord", 56, (h - 25) / 2, w - 72, 18, "#FFFFFF", false, "Segoe UI Semibold");
        Button button = Hit(c, x, y, w, h, "Discord", click);
        button.MouseEnter += delegate { face.Fill = Grad("#8490FF", "#5865F2", 90); };
        button.MouseLeave += delegate { face.Fill = Grad("#6C78F7", "#4752C4", 90); };
        return button;
    }

    /// <summary>
    /// Maps art ids to embedded files and optional crops, and caches both the source sheet and the
    /// result. Example: "ice" loads background.jpg once, crops a 960×800 area from 0,40, and stores
    /// it under "ice". An unknown id is used as the file name.
    /// </summary>
    BitmapSource Art(string id)
    {
        if (images.ContainsKey(id)) return images[id];
        string file = id;
        Int32Rect crop = Int32Rect.Empty;
        switch (id)
        {
            case "ruby": file = "action-ruby.png"; break;
            case "ruby-modern.png": file = "action-indigo.png"; break;
            case "seal": file = "plaque-ruby.png"; break;
            case "seal-modern.png": file = "plaque-indigo.png"; break;
            case "court": file = "golden-court.jpg"; crop = new Int32Rect(994, 81, 659, 582); break;
            case "village": file = "slide1.jpg"; break;
            case "dragon": file = "background.jpg"; break;
            case "ice": file = "background.jpg"; crop = new Int32Rect(0, 40, 960, 800); break;
            case "storm": file = "background.jpg"; crop = new Int32Rect(1000, 0, 1000, 880); break;
            case "falcon": file = "falcon.png"; break;
            case "imperial": file = "imperial.png"; break;
        }
        // The source sheet is cached by file name, so several crops of background.jpg decode it
        // once.
        if (!images.ContainsKey(file))
        {
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(file))
            {
                BitmapFrame frame = BitmapFrame.Create(stream, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
                frame.Freeze();
                images[file] = frame;
            }
        }
        BitmapSource image = images[file];
        // CroppedBitmap only references the cached frame. Freezing it makes it shareable too.
        if (!crop.IsEmpty) image = new CroppedBitmap(image, crop);
        image.Freeze();
        images[id] = image;
        return image;
    }

    /// <summary>
    /// UniformToFill fills the box and crops the overflow. align picks which vertical part stays
    /// visible.
    /// </summary>
    System.Windows.Shapes.Rectangle Picture(Canvas c, string id, int x, int y, int w, int h, AlignmentY align = AlignmentY.Center)
    {
        System.Windows.Shapes.Rectangle area = Rect(c, x, y, w, h, new ImageBrush(Art(id)) { Stretch = Stretch.UniformToFill, AlignmentY = align });
        System.Windows.Media.RenderOptions.SetBitmapScalingMode(area, BitmapScalingMode.HighQuality);
        return area;
    }

    /// <summary>
    /// Slices a sheet into a 3×5 grid: 48-pixel corners, a 48-pixel ornament in the middle, two
    /// stretchable spans between them, a header row, a body row and a 31-pixel bottom row.
    /// </summary>
    sealed class PanelArt
    {
        readonly BitmapSource[,] pieces = new BitmapSource[3, 5];
        internal PanelArt(ImageBrush brush, int header)
        {
            BitmapSource sheet = (BitmapSource)brush.ImageSource;
            int iw = sheet.PixelWidth, ih = sheet.PixelHeight;
            // Column edges: the corners and middle ornament keep their width, and only the spans
            // between them stretch.
            int[] xs = { 0, 48, iw / 2 - 24, iw / 2 + 24, iw - 48, iw };
            int[] ys = { 0, header, ih - 31, ih };
            for (int r = 0; r < 3; r++)
                for (int c = 0; c < 5; c++)
pieces[r, c] = new CroppedBitmap(sheet, new Int32Rect(xs[c], ys[r], xs[c + 1] - xs[c], ys[r + 1] - ys[r]));
        }
        /// <summary>
        /// Redraws the pieces into a w×h drawing with 40-unit corners, a 40-unit middle piece and a
        /// 26-unit bottom. Example: w 616, h 269, header 28 gives columns 0–40–288–328–576–616 and
        /// rows 0–28–243–269.
        /// </summary>
        internal Brush Fit(double w, double h, double header)
        {
            double[] xs = { 0, 40, w / 2 - 20, w / 2 + 20, w - 40, w };
            double[] ys = { 0, header, h - 26, h };
DrawingGroup group = new DrawingGroup();
using (DrawingContext dc = group.Open())
            for (int r = 0; r < 3; r++)
                for (int c = 0; c < 5; c++)
                    dc.DrawImage(pieces[r, c], new Rect(xs[c], ys[r], xs[c + 1] - xs[c], ys[r + 1] - ys[r]));
            // The drawing's bounds equal w×h, so Fill maps it onto the element one to one.
            DrawingBrush brush = new DrawingBrush(group) { Stretch = Stretch.Fill };
            brush.Freeze();
            return brush;
        }
    }

    /// <summary>
    /// Shared brushes cut from two embedded sheets, loaded the first time Skin is used.
    /// </summary>
    static class Skin
    {
static readonly BitmapSource surfaces = Shell.ReadBitmap("surfaces.png");
static readonly BitmapSource edging = Shell.ReadBitmap("edging.png");
static ImageBrush Region(BitmapSource sheet, int x, int y, int w, int h)
{
return Shell.FinishBrush(new CroppedBitmap(sheet, new Int32Rect(x, y, w, h)));
}
        internal static readonly ImageBrush Header = Region(surfaces, 0, 0, 1672, 101);
        internal static readonly ImageBrush HeaderLogo = Region(surfaces, 0, 0, 356, 101);
        internal static readonly ImageBrush Menu = Region(surfaces, 830, 422, 292, 55);
        internal static readonly ImageBrush Action = Region(surfaces, 1130, 422, 205, 64);
        internal static readonly ImageBrush Wine = Region(surfaces, 1340, 422, 205, 64);
        internal static readonly ImageBrush Indigo = Region(surfaces, 1360, 490, 205, 64);
        internal static readonly ImageBrush Window = Region(surfaces, 1150, 490, 65, 60);
        internal static readonly ImageBrush Close = Region(surfaces, 1218, 490, 65, 60);
        internal static readonly ImageBrush ModernClose = Region(surfaces, 1286, 490, 65, 60);
        internal static readonly ImageBrush Version = Region(surfaces, 830, 490, 315, 69);
        internal static readonly ImageBrush Status = Region(surfaces, 0, 606, 641, 46);
        internal static readonly ImageBrush Banner = Region(edging, 0, 0, 1294, 218);
        internal static readonly ImageBrush Divider = Region(edging, 972, 224, 296, 29);
        internal static readonly ImageBrush Card = Region(edging, 0, 224, 320, 116);
        internal static readonly ImageBrush Selected = Region(edging, 324, 224, 320, 116);
        internal static readonly ImageBrush ModernSelected = Region(edging, 648, 224, 320, 116);
internal static readonly PanelArt Board = new PanelArt(Region(surfaces, 0, 108, 558, 310), 60);
internal static readonly PanelArt ModernBoard = new PanelArt(Region(surfaces, 560, 108, 558, 310), 60);
internal static readonly PanelArt Panel = new PanelArt(Region(surfaces, 0, 422, 820, 177), 33);
    }

    /// <summary>
    /// Skipped when Windows turns off client-area animation.
    /// </summary>
    static void Fade(UIElement obj, double ms)
    {
        if (!SystemParameters.ClientAreaAnimation) return;
// FillBehavior.Stop hands the opacity back to its base value of 1 after the fade.
obj.BeginAnimation(OpacityProperty, new DoubleAnimation(0.18, 1, TimeSpan.FromMilliseconds(ms)) { FillBehavior = FillBehavior.Stop });
    }

    /// <summary>
    /// Brand logo: gold gradient text with a shadow, rebuilt as one Run per character so digits can
    /// get their own gradient.
    /// </summary>
    static void Logo(Canvas c, string name, int x, int y, int w, int size, Palette p)
    {
        TextBlock l = Txt(c, name, x, y, w, size, p.Gold, true, "Georgia", true);
        l.FontStyle = FontStyles.Italic;
        l.Foreground = new System.Windows.Media.LinearGradientBrush(new GradientStopCollection { new GradientStop(Colors.White, 0.14), new GradientStop(ColorOf(p.Gold), 0.42), new GradientStop(ColorOf("#D4BA88"), 0.59), new GradientStop(ColorOf(p.Gold), 0.78) }, 90);
        // Clearing the inlines drops the Text set by Txt. The loop rebuilds it from the
        // untranslated name.
        l.Inlines.Clear();
        foreach (char c0 in name)
        {
            Run r = new Run(c0.ToString());
            // Reference comparison: only the shared Bronze instance gets the bronze digit
            // gradient, while a themed palette uses its Mark colour.
            if (char.IsDigit(c0)) r.Foreground = ((p == Bronze) ? Grad("#FFF1D8", "#B8975A", 90) : Grad("#FFF1D8", p.Mark, 90));
            l.Inlines.Add(r);
        }
        l.Effect = new DropShadowEffect { BlurRadius = 5, ShadowDepth = 3, Opacity = 0.95 };
    }

    /// <summary>
    /// Divider 24 units high, centered on y.
    /// </summary>
    static void Jewel(Canvas c, int x, int y, int w, Palette p)
    {
Paint(c, x, y - 12, w, 24, Skin.Divider);
    }

    /// <summary>
    /// The order of setup matters: resources, cached boards, installations, overlap check,
    /// preferences, window chrome, then layers in z-order, and finally the first selection, which
    /// needs every layer. test skips the tray, timers and network activity.
    /// </summary>
    internal Shell(Registry registry, bool test = false)
    {
        reg = registry; Locale.Load(); current = this;
// Merged before any controls are built, so elements created later can find its resources.
using (Stream resource = typeof(Shell).Assembly.GetManifestResourceStream("Scrollbar.xaml"))
Resources.MergedDictionaries.Add((System.Windows.ResourceDictionary)XamlReader.Load(resource));
        // A board cached on disk shows live texts before the first poll answers.
        foreach (Channel channel in reg.channels.Where(c => !string.IsNullOrEmpty(c.liveUrl)))
        {
            string body = Registry.Read(channel.id + ".board");
            if (body != null) channel.board = Board.Read(channel.id, Encoding.UTF8.GetBytes(body));
        }
        // Every channel except "hub" becomes a game. games.First below needs at least one.
        games = reg.channels.Where(c => c.id != "hub").Select(c => new Installation(c, reg.version)).ToArray();
        // Single throws unless exactly one channel has the id "hub".
        updater = new Installation(reg.channels.Single(c => c.id == "hub"), reg.version);
        // Every ordered pair is checked, so two installations where either home lies under the
        // other are rejected.
        foreach (Installation g in games)
         foreach (Installation other in games.Where(o => o != g)) Patch.Require(!Installation.Below(g.Home, other.Home), "Instalări suprapuse.");
string choice = Registry.Data("preferences");
if (File.Exists(choice))
{
string[] lines = File.ReadAllLines(choice);
if (lines.Length > 2) int.TryParse(lines[2], out preferredWidth);
    int limit;
    // The limit and the motion flag are taken together only when the limit parses within
    // 0–1048576. Otherwise both keep their defaults.
    if (lines.Length >= 2 && int.TryParse(lines[0], out limit) && limit >= 0 && limit <= 1048576)
{
Installation.Limit = limit; motion = lines[1] != "off";
}
}
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.CanMinimize;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Title = reg.brand + " Hub";
        Background = B("#141416");
        SizeHub(preferredWidth, false);
// At SourceInitialized the DPI scale is known, so the first size, computed at scale 1, is
// corrected.
SourceInitialized += delegate { SizeHub(preferredWidth, false); };
        System.Windows.Media.TextOptions.SetTextFormattingMode(scene, System.Windows.Media.TextFormattingMode.Ideal);
        // The Viewbox scales the 1440×810 scene uniformly to whatever size SizeHub chose.
        Content = new Viewbox { Child = scene, Stretch = System.Windows.Media.Stretch.Uniform };
        Header();
        // Created in z-order after the header: the server list, the main pane, then the overlay on
        // top, hidden until a page opens.
        side = Layer(scene, 3, 72, 335, 735);
        main = Layer(scene, 341, 74, 1094, 730);
        overlay = Layer(scene, 0, 0, 1440, 810);
        overlay.Visibility = Visibility.Collapsed;
        // Select runs Cards, Body and Refresh, so every layer must exist before this call.
        Select(games.First());
        KeyDown += delegate(object s, KeyEventArgs e) { if (e.Key == Key.Escape) Dismiss(); };
        // Every close request, including Alt+F4 and the tray menu, is cancelled and sent to Leave
        // unless leaving is set.
        Closing += delegate(object s, System.ComponentModel.CancelEventArgs e) {
            if (!leaving) { e.Cancel = true; Dispatcher.BeginInvoke(new Action(Leave)); }
        };
        Closed += delegate { portalStop.Cancel(); };
            InitializeOptions();
        // Test windows stop here: no tray, no scanning, no portal polling and no probes.
        if (test) return;
        TraySetup();
        DispatcherTimer scanTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
        scanTimer.Tick += delegate { Scan(); };
        scanTimer.Start();
        Closed += delegate { scanTimer.Stop(); };
// After the window has loaded, the Watch loops start, then the refresh tick, then one probe. The
// five-minute poll timer starts only after that probe finishes.
this.Loaded += async delegate {
foreach (Installation g in games) Watch(g);
tick.Tick += delegate { Refresh(); };
tick.Start();
await ProbeAll(false);
DispatcherTimer backstop = new DispatcherTimer { Interval = TimeSpan.FromMinutes(5) };
backstop.Tick += async delegate { await ProbeAll(true); };
backstop.Start();
        };
    }

    /// <summary>
    /// Probes idle games in parallel, or polls them when called from the timer, then redraws,
    /// counts the running clients and checks for a hub update. Nothing runs once quitting is set.
    /// </summary>
    async Task ProbeAll(bool poll)
    {
if (quitting) return;
await Task.WhenAll(games.Where(g => !g.Busy).Select(g => g.Run(poll ? "poll" : "probe"))); Cards(); Body(false); Refresh(); Scan(); await AutoHub();
    }

    /// <summary>
    /// Draws the header onto scene: surface, logo, drag area, four tabs 173 units apart, trim,
    /// crown, language chip and the window buttons. Home is the first tab and is drawn highlighted
    /// with an underline and a diamond.
    /// </summary>
    void Header()
    {
        Palette p = Bronze;
        HeaderSurface(scene);
        System.Windows.Shapes.Rectangle symbol = Picture(scene, "logo-hub.png", 10, 1, 70, 70);
        symbol.Effect = new DropShadowEffect { ShadowDepth = 0, BlurRadius = 9, Color = ColorOf("#B8975A"), Opacity = 0.35 };
        Logo(scene, reg.brand, 92, 3, 293, 35, p);
        Txt(scene, "M U L T I - S E R V E R   L A U N C H E R", 92, 48, 293, 11, p.Gold, true, "Segoe UI", true);
        System.Windows.Shapes.Rectangle grip = Rect(scene, 0, 0, 398, 69, Brushes.Transparent);
        grip.MouseLeftButtonDown += delegate { DragMove(); };
string[] tabs = { "Acasă", "Descărcări", "Setări Hub", "Despre Hub"};
        string[] tabIcons = { "\uE80F", "\uE896", "\uE713", "\uE946" };
        // The Home tab only closes the overlay, because the home pane is always drawn underneath
        // it.
        Action[] tabActions = { () => Dismiss(), Downloads, Settings, About };
        for (int i = 0; i < 4; i++)
        {
            // clip is the tab's center: 513 for Home and x + 86 for the others. Example: tab 1 has
            // x 615 and center 701.
            int x = 442 + i * 173, clip = i == 0 ? 513 : x + 86;
            StackPanel content = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
            TextBlock glyph = new TextBlock { Text = tabIcons[i], FontFamily = new System.Windows.Media.FontFamily("Segoe MDL2 Assets"), FontSize = 23, Foreground = B(p.Icon), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 9, 0) };
            TextBlock label = new TextBlock { Text = Locale.T(tabs[i]), FontFamily = new System.Windows.Media.FontFamily("Georgia"), FontSize = 17, Foreground = B(p.Gold), VerticalAlignment = VerticalAlignment.Center };
            content.Children.Add(glyph); content.Children.Add(label);
            // DownOnly shrinks a long translated label to fit 158×40 but never enlarges a short
            // one.
            Put(scene, new Viewbox { Child = content, Stretch = System.Windows.Media.Stretch.Uniform, StretchDirection = StretchDirection.DownOnly }, clip - 79, 15, 158, 40);
            if (i == 0)
            {
label.Foreground = B("#FFF1D8");
                glyph.Foreground = B("#D4BA88");
Rect(scene, clip - 55, 62, 55, 1.5, Grad("#00B8975A", "#B8975A", 0));
Rect(scene, clip, 62, 55, 1.5, Grad("#B8975A", "#00B8975A", 0));
LineArt(scene, "M508,63 L513,59 518,63 513,67 Z", B("#D4BA88"), 1, B("#8C4640"));
}
            Rect(scene, x + 172, 17, 1, 38, B("#8C7448"));
// Replacing the template with an empty transparent border removes the glow of Bare. Hover only
// recolours the label and glyph.
Button tab = Hit(scene, i == 0 ? 432 : x + 3, 5, i == 0 ? 180 : 167, 58, tabs[i], tabActions[i]);
System.Windows.Media.Brush normal = label.Foreground, iconColor = glyph.Foreground;
FrameworkElementFactory faceFactory = new FrameworkElementFactory(typeof(Border));
faceFactory.SetValue(Border.BackgroundProperty, Brushes.Transparent);
// Without a visual tree background of Transparent, the empty areas of the tab would not take
// clicks.
tab.Template = new ControlTemplate(typeof(Button)) { VisualTree = faceFactory };
tab.MouseEnter += delegate { label.Foreground = B("#FFF1D8"); glyph.Foreground = B("#D4BA88");
};
tab.MouseLeave += delegate { label.Foreground = normal; glyph.Foreground = iconColor; };
        }

        WindowTrim(scene);
        Crown(scene);
LanguageChip();
    WindowButton(1282, "\uE921", "Minimizează", () => WindowState = WindowState.Minimized, false);
WindowButton(1332, "\uE70D", "Trimite lângă ceas", ToTray,false);
WindowButton(1382, "\uE8BB", "Închide", Close, true);
    }

    /// <summary>
    /// Header window button. Close gets the accent frame and, on hover, the current edition's hot
    /// colours. The others get a grey fill on hover.
    /// </summary>
    void WindowButton(int x, string glyph, string label, Action action, bool close)
    {
        Palette p = Bronze;
        SkinFrame tray = Frame(scene, x, 15, 46, 41, p, hot: close);
        System.Windows.Shapes.Path glow = LineArt(tray, Outline(46, 41, 3, 6), null, 0, Brushes.Transparent);
        TextBlock t = Txt(tray, glyph, 0, 14, 46, 11, p.Gold, true, "Segoe MDL2 Assets");
        t.Opacity = 0.92;
Button b = Hit(scene, x, 15, 46, 41, label, action);
b.ToolTip = Locale.T(label);
        // palette is read when the mouse enters, so the close button follows the edition selected
        // at that moment.
        b.MouseEnter += delegate { glow.Fill = close ? Grad(palette.Hot, palette.Deep, 90) : Grad("#373534", "#282729", 90); t.Foreground = Brushes.White; };
b.MouseLeave += delegate { glow.Fill = Brushes.Transparent; t.Foreground = B(p.Gold); };
    }

    /// <summary>
    /// Rebuilds the server list and its status and badge tables. Each card uses its channel's own
    /// theme, and Refresh updates the saved text blocks later.
    /// </summary>
    void Cards()
    {
        side.Children.Clear(); badges.Clear(); statuses.Clear();
        Palette p = Bronze;
        Rect(side, 0, 0, 334, 734, Grad("#1B1B1D", "#141416", 90));
        Texture(side, 334, 734, 0.72);
        Rect(side, 332, 0, 1, 734, Grad(p.Edge, "#534A3C", 90));
Icon(side, "\uE7F1", 24, 26, 25, p.Icon);
        Txt(side, "Servere", 77, 22, 225, 23, "#F2E6D1", false, "Segoe UI Semibold");
Jewel(side, 17, 68, 302, p);
        StackPanel list = new StackPanel();
        // The list is 282 units high, which fits about two 139-unit cards before scrolling.
        Put(side, new ScrollViewer { Content = list, VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled }, 12, 79, 311, 282);
foreach (Installation g in games)
        {
            Channel c = g.Channel;
        Canvas cell = new Canvas { Width = 304, Height = 139 };
        list.Children.Add(cell);
            SkinFrame frame = Frame(cell, 1, 3, 302, 126, p, true);
            bool selected = g == this.selected;
            System.Windows.Shapes.Rectangle banner = Picture(frame, c.theme == "classic" ? "royal-court.png" : "dragon", 6, 6, 289, 113);
            banner.OpacityMask = Grad("#FFFFFFFF", "#12FFFFFF", 0);
        Rect(frame, 6, 6, 289, 113, Grad("#00000000", "#EE161618", 0));
Rect(frame, 6, 74, 289, 45, Grad("#00000000", "#EE161618", 90));
            // Each card builds its palette from its own channel's theme, so the list can mix
            // styles.
            Palette theme = new Palette(c.theme == "modern");
            CardRim(frame, selected, theme);
            Logo(frame, reg.brand, 106, 10, 190, 25, theme);
            Txt(frame, c.edition, 112, 45, 181, 17, "#F2E6D1", true, "Georgia", true);
Txt(frame, "Lv. 1 – " + c.level, 112, 68, 181, 15, p.Gold, true, "Georgia");
            // Online status is green and every other status is neutral.
            statuses[g] = Txt(frame, "●  " + c.StatusLabel, 24, 94, 155, 13, c.CurrentStatus == "online" ? "#B5E5A0" : "#D1C6B4");
            badges[g] = Txt(frame, g.Badge, 162, 94, 129, 13, p.Gold, true);
            Hit(cell, 1, 3, 302, 126, c.Label, () => Select(g));
        }
Jewel(side, 18, 368, 298, p);
DiscordButton(side, 24, 400, 286, 48, Discord);
Btn(side, 24, 456, 286, 48, "Despre proiect", "\uE946", p, About, false, false);
Btn(side, 24, 512, 286, 48, "Descărcări", "\uE896", p, Downloads, false, false);
Btn(side, 24, 568, 286, 48, "Gestionare instalări", "\uE7F1", p, Installs, false);
Btn(side, 24, 624, 286, 48, "Setări launcher", "\uE713", p, Settings, false, false);
Jewel(side, 50, 684, 232, p);
Paint(side, 22, 696, 289, 36, Skin.Version);
Txt(side, reg.brand + " Hub   •   v" + reg.version, 7, 706, 320, 14, "#D1C6B4", true, "Segoe UI");
    }

    /// <summary>
    /// Also records the game as Installation.Preferred, then closes any page and redraws the list,
    /// the pane and the values.
    /// </summary>
    internal void Select(Installation g)
    {
        selected = Installation.Preferred = g;
        Dismiss(); Cards(); Body(true); Refresh();
    }

    /// <summary>
    /// Rebuilds the main pane for the selected game. It sets palette from the channel theme, then
    /// draws the hero, the panels and the footer, and applies the home finish. transition fades the
    /// pane in when motion is on.
    /// </summary>
    void Body(bool transition)
    {
        main.Children.Clear();
        Channel c = selected.Channel;
Content data = c.content;
// palette drives Refresh colours, WindowButton hover and Prompt styling until the next Body.
palette = new Palette(c.theme == "modern");
Palette p = palette;
main.Background = Grad(p.Top, p.Bottom, 90);
Texture(main, 1094, 730, 0.75);
// The classic theme gets a faint stone texture under the panels.
if (!p.Modern)
{
System.Windows.Shapes.Rectangle stone = Picture(main, "imperial-stone.png", 0, 229, 1094, 501, AlignmentY.Center);
stone.Opacity = 0.045;
Rect(main, 0, 229, 1094, 501, Grad("#00000000", "#141416", 90));
}
        Canvas hero = Layer(main, 2, 1, 1090, 228);
Picture(hero, p.Modern ? "dragon" : "royal-court.png", 0, 0, 1090, 228, AlignmentY.Top);
        Rect(hero, 0, 0, 1090, 228, new System.Windows.Media.LinearGradientBrush(new GradientStopCollection { new GradientStop(Colors.Transparent, 0.17), new GradientStop(ColorOf("#BC19191B"), 0.5), new GradientStop(Colors.Transparent, 0.83) }, 0));
Rect(hero, 0, 0, 1090, 228, B("#141416")).Opacity = 0.22;
Rect(hero, 0, 143, 1090, 85, Grad("#00000000", p.Dark, 90));
Drapes(hero);
        int center = 545;
System.Windows.Shapes.Rectangle symbol = Picture(hero, "logo-hub.png", 34, 10, 208, 208);
symbol.Effect = new DropShadowEffect { ShadowDepth = 0, BlurRadius = 18, Color = ColorOf(p.Light), Opacity = 0.45 };
Logo(hero, reg.brand, center - 220, 7, 440, 58, p);
Canvas badge = Layer(hero, center - 187, 77, 374, 61);
Sprite(badge, p.Modern ? "seal-modern.png" : "seal", 0, 0, 374, 61);
Txt(badge, c.edition + "   •   Lv. 1 – " + c.level, 33, 18, 308, 19, p.Gold, true, "Georgia", true);
        Txt(hero, CopyFor(c).tagline ?? data.tagline, center - 250, 140, 500, 17, "#F2E6D1", true, "Georgia");
Paint(hero, center - 222, 174, 444, 35, Skin.Status);
        statusLine = Txt(hero, "", center - 219, 180, 211, 15, p.Gold, true, "Segoe UI Semibold");
        Rect(hero, center - 4, 181, 1, 21, B(p.Edge));
        Icon(hero, "\uE716", center + 12, 182, 17, p.Icon);
        playerLine = Txt(hero, "", center + 41, 180, 174, 15, "#F2E6D1", true, "Segoe UI Semibold");
// Dust particles: 13 for the classic theme, 26 for the modern one. Each rises and fades forever,
// and a negative BeginTime starts it mid-cycle. Example: i 3 starts at x 662, y 166, size 2, and
// climbs 155 units in 7 s, starting 2.1 s into its cycle.
if (motion) for (int i = 0; i < (p.Modern ? 26 : 13); i++)
        {
            System.Windows.Shapes.Ellipse dust = Put(hero, new System.Windows.Shapes.Ellipse { Fill = B(p.Glow), Opacity = 0.75, IsHitTestVisible = false }, (i * 197 + 71) % 1080, 232 - i % 5 * 22, 2 + i % 3, 2 + i % 3);
            TranslateTransform move = new TranslateTransform();
            dust.RenderTransform = move;
            DoubleAnimation climb = new DoubleAnimation(0, -125 - i % 6 * 10, TimeSpan.FromSeconds(4 + i % 5)) { RepeatBehavior = RepeatBehavior.Forever, BeginTime = TimeSpan.FromSeconds(-i * 0.7) };
            move.BeginAnimation(TranslateTransform.YProperty, climb);
            dust.BeginAnimation(OpacityProperty, new DoubleAnimation(0.8, 0, climb.Duration) { RepeatBehavior = RepeatBehavior.Forever, BeginTime = climb.BeginTime });
        }

        // The banner frame is drawn last, so it covers the hero's edges and the dust.
        Paint(hero, 0, 0, 1090, 228, Skin.Banner);

        CenterPanels(p, c);
// Must run after CenterPanels and Footer, because it looks up their frames and gauges.
HomeFinish(p);
        if (transition && motion) Fade(main, 290);
    }

    /// <summary>
    /// Runs every 150 ms and after each change. It writes text, colours and widths into the
    /// existing elements without rebuilding them. Some updates are skipped when the text is
    /// unchanged, so no new brush is built on each tick.
    /// </summary>
    internal void Refresh()
    {
        Installation g = selected;
foreach (KeyValuePair<Installation, TextBlock> pair in badges) pair.Value.Text = Locale.T(pair.Key.Badge);
        foreach (KeyValuePair<Installation, TextBlock> pair in statuses)
        {
            Channel c = pair.Key.Channel;
            string text = "●  " + Locale.T(c.StatusLabel);
            // Recolouring only on a change avoids allocating a brush for every card on each tick.
            if (pair.Value.Text != text)
            {
                pair.Value.Text = text;
                pair.Value.Foreground = B(c.CurrentStatus == "online" ? "#B5E5A0" : "#D1C6B4");
            }
        }
        string state = "●   " + Locale.T(g.Channel.StatusLabel);
        if (statusLine.Text != state)
        {
        statusLine.Text = state;
        statusLine.Foreground = B(g.Channel.CurrentStatus == "online" ? "#B5E5A0"
            : g.Channel.CurrentStatus == "offline" ? "#FFAAA0" : palette.Gold);
        }
        // The player count shows only when the board is fresh, the server is online and a count
        // exists. Otherwise a dash is shown.
        LiveStatus live = g.Channel.board;
        playerLine.Text = Locale.T("Jucători online") + "   " + (live != null && live.Fresh && g.Channel.CurrentStatus == "online" && live.players.HasValue ? live.players.Value.ToString("N0") : "—");
        foreach (KeyValuePair<Installation, TextBlock> pair in rows)
            pair.Value.Text = pair.Key.Detail + "   " + pair.Key.Percent + "%   " + pair.Key.Metrics;
        if (refreshDialog != null) refreshDialog();
        versions.Text = g.Channel.Label + "    •    " + Locale.T("Instalat") + "  " + (g.Installed == 0 ? "—" : "v" + g.Installed)
            + "    •    " + Locale.T("Disponibil") + "  " + (g.Available == 0 ? "—" : "v" + g.Available);
        if (g.Active > 0) versions.Text += "   •   " + Locale.T("Joc pornit") + " × " + g.Active;
        // Later assignments override earlier ones. Detail first falls back to the status label
        // when it is empty or when an idle server is offline or in maintenance. A content message
        // or a launch-blocked notice then replaces it. Last come the warnings that clients cannot
        // be counted (-1) or are still running.
        detail.Text = Locale.T(string.IsNullOrEmpty(g.Detail) || (!g.Busy && (g.Channel.CurrentStatus == "offline" || g.Channel.CurrentStatus == "maintenance"))
        ? g.Channel.StatusLabel : g.Detail);
        detail.ToolTip = g.Detail;
        // The content message is considered only while idle and when the content is loaded.
        if (!g.Busy && g.Channel.content != null)
        {
            if (g.Channel.content.LaunchBlocked || g.Channel.CurrentStatus == "maintenance" || g.Channel.CurrentStatus == "offline")
            {
                string message = g.Channel.content.Message;
                if (!string.IsNullOrEmpty(message)) detail.Text = message;
                else if (g.Channel.content.LaunchBlocked) detail.Text = L("Lansarea jocului este oprită temporar.", "Launching the game is temporarily disabled.");
            }
        }
        // A count of -1 from Scan blocks the update state, so the user is told the check is being
        // retried.
        if (g.Active < 0 && !g.Busy && (g.State == Phase.Update || g.State == Phase.Repair || g.State == Phase.Error))
        detail.Text = L("Nu pot verifica dacă jocul rulează. Se reîncearcă.", "Cannot verify whether the game is running. Retrying.");
        // A running client blocks update or repair, so the text asks the user to close it.
        if (g.Active > 0 && !g.Busy && (g.State == Phase.Update || g.State == Phase.Repair))
        detail.Text = L("Închide toate ferestrele jocului pentru actualizare.", "Close all game windows to update.");
        percent.Text = g.Percent + "%";
        // 664 is the fill width inside the 670-unit gauge after its 3-unit insets. At 25% the bar
        // is 166 units wide.
        progress.Width = 664 * g.Percent / 100d;
        fileProgress.Width = 664 * g.FilePercent / 100d;
        fileLabel.Text = Locale.T("Fișier") + "   " + g.FilePercent + "%";
        metrics.Text = Locale.T(g.Metrics) + (g.FeedError == "" ? "" : "    " + g.FeedError);
bool install = g.State == Phase.Ready && g.CanInstall && g.CanPlay;
        action.Text = Locale.T(install && g.Active > 0 ? "Deschide alt client" : g.ActionText);
        // Font size is 330 divided by the text length, at least 16 and at most 27, or 38 for a
        // launch. Example: 20 characters give 16.5, and 10 characters give 33, capped to 27 unless
        // launching.
        action.FontSize = Math.Min(install ? 38 : 27, Math.Max(16, 330.0 / Math.Max(1, action.Text.Length)));
        // Moves the text up as the font grows so it stays vertically centered on the art.
        Canvas.SetTop(action, 64 - action.FontSize * 0.6);
        // Enabled when installable, idle, and either Ready with a playable game or with no running
        // client. A transfer or a pause always enables it, so the button can pause or resume.
        primary.IsEnabled = g.CanInstall && !g.Busy && (g.State == Phase.Ready ? g.CanPlay : g.Active == 0) || g.State == Phase.Transfer || g.State == Phase.Paused;
        AutomationProperties.SetName(primary, action.Text);
        cta.Opacity = primary.IsEnabled ? 1 : 0.8;
    }

    /// <summary>
    /// Clearing refreshDialog stops the closed page's update closures from running on later ticks.
    /// </summary>
    void Dismiss() { refreshDialog = null; overlay.Children.Clear(); rows.Clear(); overlay.Visibility = Visibility.Collapsed; }

    /// <summary>
    /// Opens a scrolling page in the overlay, replacing whatever was open. global pages use the
    /// bronze frame, but the board art always follows the current edition's palette. The scroll
    /// area is height minus 113 units tall.
    /// </summary>
    void Page(string title, bool global = false, int height = 555)
    {
        Dismiss();
overlay.Visibility = Visibility.Visible;
        System.Windows.Shapes.Rectangle blocker = Rect(overlay, 0, 0, 1440, 810, B("#B8101012"));
blocker.MouseLeftButtonDown += delegate { Dismiss(); };
        Palette p = global ? Bronze : palette;
        // The 80 passed to BoardSurface keeps the top band of the board, behind the title,
        // unstretched.
        modal = Frame(overlay, 319, (810 - height) / 2, 802, height, p, true); BoardSurface(modal, palette, 80);
        Txt(modal, title, 35, 26, 685, 25, p.Gold, false, "Georgia", true);
        Btn(modal, 724, 20, 54, 45, "×", "", p, Dismiss, false, true);
        Jewel(modal, 28, 74, 748, p);
        page = new StackPanel { Width = 708 };
        Put(modal, new ScrollViewer { Content = page, VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled }, 31, 88, 741, height - 113);
        if (motion) Fade(modal, 170);
    }

    /// <summary>
    /// Wrapped paragraph on the current page. head makes it a larger gold Georgia heading.
    /// </summary>
    TextBlock Note(string text, bool head = false)
    {
        TextBlock t = new TextBlock { Text = Locale.T(text), TextWrapping = TextWrapping.Wrap,
            FontSize = head ? 20 : 17, Margin = new Thickness(6, 7, 5, 9),
            Foreground = B(head ? "#E3C999" : "#F2E6D1"),
            FontFamily = new System.Windows.Media.FontFamily(head ? "Georgia" : "Segoe UI") };
        page.Children.Add(t);
        return t;
    }

    /// <summary>
    /// Consecutive options share one WrapPanel, and any other element in between starts a new one.
    /// Labels longer than 38 characters take the full row; shorter ones sit two per row.
    /// </summary>
    Button Option(string label, Action click, bool enabled = true)
    {
        WrapPanel row = page.Children.OfType<WrapPanel>().LastOrDefault();
        // The WrapPanel is reused only when it is the last child of the page.
        if (row == null || page.Children[page.Children.Count - 1] != row)
        {
            row = new WrapPanel { Width = 700 };
            page.Children.Add(row);
        }
        int w = label.Length > 38 ? 690 : 342;
Canvas cell = new Canvas { Width = w + 8, Height = 53, Opacity = enabled ? 1 : 0.72 };
row.Children.Add(cell);
        Button button = Small(cell, 2, 3, w, label, click);
        button.IsEnabled = enabled;
        return button;
    }

    /// <summary>
    /// Opens the URL resolved by Registry.Web, with the language added by SiteLanguage, in the
    /// system's default handler.
    /// </summary>
    void Web(string url)
    {
Process.Start(new ProcessStartInfo(SiteLanguage(Registry.Web(url)).AbsoluteUri) { UseShellExecute = true });
    }

    /// <summary>
    /// Adds lang=&lt;locale&gt; only for hosts that match a channel's live URL and only when no
    /// lang parameter exists. Example: query "id=4" becomes "id=4&amp;lang=en".
    /// </summary>
    Uri SiteLanguage(Uri u)
    {
        bool owned = reg.channels.Any(c => !string.IsNullOrEmpty(c.liveUrl) && string.Equals(new Uri(c.liveUrl).Host, u.Host, StringComparison.OrdinalIgnoreCase));
        // Other hosts and links that already carry a language are returned unchanged.
        if (!owned || Regex.IsMatch(u.Query, @"[?&]lang=")) return u;
        UriBuilder b = new UriBuilder(u);
        string q = b.Query.TrimStart('?');
        // UriBuilder.Query returns the query with its leading '?', which is trimmed above before
        // appending.
        b.Query = (q == "" ? "" : q + "&") + "lang=" + Locale.Code;
        return b.Uri;
    }

    /// <summary>
    /// About page. The update option reads "restart for vN" when the offered version is already
    /// installed and Ready, and is disabled while the updater is busy.
    /// </summary>
    void About()
    {
        Page(reg.brand + " Hub   •   v" + reg.version, true);
        // resume is true only when the updater's Ready version equals the one last offered.
        bool resume = offered > 0 && updater.State == Phase.Ready && updater.Installed == offered;
        string label = resume ? L("Repornește pentru v", "Restart for v") + offered : L("Verifică actualizarea Hub-ului", "Check for Hub updates");
        Note(L("Trei regate, două ediții", "Three kingdoms, two editions"), true);
        Note(L("Old School păstrează atmosfera anului 2009, cu un parcurs PvM Medium până la nivelul 99. New School pregătește o nouă aventură până la nivelul 250.", "Old School brings the spirit of 2009 to a medium-paced PvM journey to level 99. New School is preparing a new adventure to level 250."));
        Option(Locale.T("Prezentare"), () => Go("Prezentare", Overview));
        if (updater.Channel.Connected) Option(label, UpdateHub, !updater.Busy);
    }

    void Downloads() { TransferPage(); }
    /// <summary>
    /// Lists each game's root, badge and used space, with a button that selects the game and opens
    /// its options page.
    /// </summary>
    void Installs()
    {
        Page("Gestionare instalări", true);
        foreach (Installation g in games)
        {
            Note(g.Channel.Label + "    •    " + g.Badge, true);
            Note(g.Root); Note(Locale.T("Pachet") + "   " + Installation.Bytes(g.Occupied));
string label = Locale.T("Opțiuni") + "   •   " + g.Channel.edition;
Option(label, delegate { Select(g); Client(); });
        }
    }
    void Settings() { Preferences(); }
    /// <summary>
    /// Summary page for the selected game, using the live tagline when the board has one.
    /// </summary>
    void Overview()
    {
        Channel c = selected.Channel;
        Page(reg.brand + "   •   " + c.Label);
        Note(CopyFor(c).tagline ?? c.content.tagline, true);
        Note(c.StatusLabel);
        if (NewsFor(c).Length > 0) Note(NewsFor(c)[0].body);
        Option("Noutăți", () => Go("Noutăți", Articles));
        Option("Opțiuni client", Client);
    }
    /// <summary>
    /// News list. An empty list shows a notice instead.
    /// </summary>
    void Articles()
    {
        Page(Locale.T("Noutăți") + "   •   " + selected.Channel.edition);
foreach (Article a in NewsFor(selected.Channel))
Option(a.type + "   ·   " + a.title, delegate { ArticlePage(a); });
        if (NewsFor(selected.Channel).Length == 0) Note("Nu există anunțuri publicate.");
    }

    /// <summary>
    /// Article page. It links to the website when the article has a URL, and back to the patch list
    /// or the news list depending on where the article belongs.
    /// </summary>
    void ArticlePage(Article a)
    {
        Page(Locale.T(a.type) + "   •   " + selected.Channel.edition);
        Note(a.title, true);
if (!string.IsNullOrEmpty(a.date)) Note(a.date);
Note(a.body);
        if (!string.IsNullOrEmpty(a.url)) Option("Citește pe site", () => Web(a.url));
        // Contains compares references, so only articles taken from PatchesFor link back to the
        // patch list.
        if (PatchesFor(selected.Channel).Contains(a)) Option("Patch Notes", PatchList);
        else Option("Toate articolele", () => Go("Noutăți", Articles));
    }

    /// <summary>
    /// Event articles are recognized by their type, compared without regard to case.
    /// </summary>
    bool IsEvent(Article a) { return a.type.Equals("Eveniment", StringComparison.OrdinalIgnoreCase); }
    void Events()
    {
        Page(Locale.T("Evenimente") + "   •   " + selected.Channel.edition);
foreach (Article a in NewsFor(selected.Channel).Where(IsEvent))
Option(a.title, delegate { ArticlePage(a); });
        ShowLinks(new[] { "Evenimente" });
    }

    /// <summary>
    /// Adds one option per listed name that the channel has a link for. Names without a link are
    /// skipped.
    /// </summary>
    void ShowLinks(IEnumerable<string> names)
    {
        foreach (string name in names)
        {
            string url;
if (selected.Channel.content.links.TryGetValue(name, out url)) Option(name, () => Web(url));
        }
    }
    /// <summary>
    /// Guide articles and guide links. Only the Romanian locale gets the installation walkthrough;
    /// other locales get one short note.
    /// </summary>
    void Guides()
    {
        Page(Locale.T("Ghiduri") + "   •   " + selected.Channel.edition);
foreach (Article a in NewsFor(selected.Channel).Where(x => x.type == "Ghid"))
Option(a.title, delegate { ArticlePage(a); });
        ShowLinks(new[] { "Wiki", "Sisteme", "Evoluții", "Dropuri", "Misiuni" });
// The early return keeps the Romanian-only section below from showing for other locales.
if (Locale.Code != "ro") {
Note("Confirmă instalarea în folderul Hub-ului. După verificare, deschide jocul și autentifică-te direct în client.");
return;
}
Note("Instalare și verificare", true);
Note("Selectează ediția și apasă Instalează. Confirmă instalarea lângă Hub sau alege altă locație. Poți urmări operațiunea în Descărcări. Pentru fișiere lipsă, folosește Opțiuni → Repară.");
}
    /// <summary>
    /// One option per community link the channel defines.
    /// </summary>
    void Links()
    {
        Page(Locale.T("Comunitate") + "   •   " + selected.Channel.edition);
        ShowLinks(selected.Channel.content.links.Keys);
    }
    /// <summary>
    /// Prefers the "Discord" link, then "Comunitate". Without either, the community page opens.
    /// </summary>
    void Discord()
    {
string link;Dictionary<string, string> links = selected == null ? null : selected.Channel.content.links;
if (links != null && (links.TryGetValue("Discord", out link) || links.TryGetValue("Comunitate", out link))) Web(link); else Links();
    }

    /// <summary>
    /// Moves an installation: it asks for a new parent folder, shows the resulting target and
    /// relocates only after confirmation.
    /// </summary>
    void Choose(Installation g)
    {
using (Forms.FolderBrowserDialog folder = new Forms.FolderBrowserDialog { Description = "Alege directorul părinte. Hub-ul adaugă automat subdirectorul " + g.Channel.id + "." })
if (folder.ShowDialog() == Forms.DialogResult.OK)
{
// PreviewLocation shows the final folder, with the channel subfolder appended, before anything
// moves.
string dest = g.PreviewLocation(folder.SelectedPath, games);
if (Ask(g.Channel.Label, "Muți toată instalarea aici?\n" + dest, "Renunță", "Mută") == 1)
g.Relocate(folder.SelectedPath, games);
}
}
    /// <summary>
    /// Options page for the selected game. Each action is enabled only in the states where it can
    /// run: most need the game idle, installable and free of running clients.
    /// </summary>
    void Client()
    {
        Installation g = selected;
Page(Locale.T("Opțiuni") + "   •   " + g.Channel.Label);
        Note(g.Root);
Note(Locale.T("Instalat") + "   " + (g.Installed > 0 ? "v" + g.Installed : "—") + "     •     " + Locale.T("Disponibil") + "   " + (g.Available > 0 ? "v" + g.Available : "—") + "     •     " + Locale.T(g.Badge));
Note(g.Detail);
// Find game is offered only while nothing is installed and the channel is connected.
if (g.Installed == 0 && g.Channel.Connected) Option("Găsește jocul…", delegate { Locate(g); }, !g.Busy);
Option("Configurează jocul", () => Start(g, "config"), !g.Busy && g.CanInstall && g.HasConfig);
Option("Verifică fișierele și versiunea", () => Start(g, "verify"), !g.Busy && g.Channel.Connected);
// Repair needs an existing installation or a state that already asks for repair, and no running
// client.
Option("Repară " + g.Channel.edition, () => Start(g, "sync"), !g.Busy && g.CanInstall && g.Active == 0 && (g.Installed > 0 || g.State == Phase.Repair));
Option("Deschide folderul jocului", delegate { Process.Start(new ProcessStartInfo(g.Root) { UseShellExecute = true }); }, Directory.Exists(g.Root));
        if (g.Installed > 0) Option("Mută instalarea…", delegate { Choose(g); Client(); }, !g.Busy && g.CanInstall && g.Active == 0);
// The installed client's language is read first, so the label shows the language actually in use.
if (g.Language != null) { g.AdoptClientLanguage();
Option(Locale.T("Limba jocului") + "   •   " + (Locale.Names.ContainsKey(g.Language) ? Locale.Names[g.Language] : g.Language), delegate { GameLanguagePage(g); }); }
Option(Locale.T("Limba Hub-ului") + "   •   " + Locale.Names[Locale.Code], LanguagePage);
        Option("Dezinstalează " + g.Channel.edition, delegate { if (Ask("Dezinstalează " + g.Channel.edition,
            "Se șterg fișierele jocului. Setările și datele tale personale rămân pe disc.\n" + g.Root, "Renunță", "Dezinstalează") == 1) Start(g, "remove"); }, !g.Busy && g.Installed > 0);
    }

    /// <summary>
    /// Runs one operation on an installation. It refuses a busy one, closes any page, awaits Run
    /// and shows failures. After that it redraws and applies the close-on-play and after-download
    /// settings.
    /// </summary>
    async void Start(Installation g, string op)
    {
// Dismissing first means a finished operation never redraws under a stale page.
try { if (g.Busy) return; Dismiss(); await g.Run(op); } catch (System.Exception error) { Say(error.Message); }
// During shutdown, redrawing would only fight with Leave's wait dialog.
if (quitting) return;
        Cards(); Body(false);
        Refresh();
        // Closes the hub after a real launch only when the option is on and no job, including a
        // hub update, is still running.
        if (op == "play" && g.Launched && closeOnPlay && !updater.Busy && !games.Any(x => x.Busy)) Exit();
        if (op == "sync" && g.State == Phase.Ready)
        {
            Notify(g.Channel.Label + " • " + Locale.T("Client verificat și pregătit"));
            // Mode 1 launches right after a sync only when the game can run and no client is open.
            // This is a nested Start.
            if (afterDownload == 1 && g.CanInstall && g.CanPlay && g.Active == 0) Start(g, "play");
            else if (afterDownload == 2) WindowState = WindowState.Minimized;
        }
    }

    /// <summary>
    /// Action-button dispatch, checked in order. Busy means pause or resume. Error means probe,
    /// Ready means play, and an existing, partial or repair-needing install means sync. No known
    /// version means probe, and anything else opens the install dialog.
    /// </summary>
    void Primary()
    {
        Installation g = selected;
        // Refresh runs at once so the button text reflects the toggle without waiting for the
        // tick.
        if (g.Busy) { g.Toggle(); Refresh(); return; }
        if (!g.CanInstall) return;
        if (g.State == Phase.Error) { Start(g, "probe"); return; }
        if (g.State == Phase.Ready) { Start(g, "play"); return; }
        // A partial download resumes through sync instead of opening the install dialog again.
        if (g.Installed > 0 || g.State == Phase.Repair || g.Partial) { Start(g, "sync"); return; }
// Without a known available version there is nothing to install yet, so a probe fetches one first.
if (g.Available == 0) { Start(g, "probe"); return; }
        InstallDialog(g);
    }

    /// <summary>
    /// Manual hub update. It syncs unless the offered version is already Ready, showing the
    /// downloads page while it runs. It then reopens About, and when the installed version did not
    /// fail, marks it offered, redraws About with the restart label and asks to restart.
    /// </summary>
    async void UpdateHub()
    {
        if (updater.Busy || checkingHub) return;
        if (games.Any(g => g.Busy)) { Note("Așteaptă încheierea operațiunilor active."); return; }
        try
        {
            // Skips the download when the offered version is already Ready.
            if (updater.State != Phase.Ready || updater.Installed != offered)
            {
                Task sync = updater.Run("sync");
                Downloads();
                await sync;
            }
            About();
            // A version recorded as failed is announced as withdrawn instead of being offered
            // again.
            if (updater.State == Phase.Ready)
if (FailedHubVersion(updater.Installed)) Note(L("Această versiune a fost retrasă local după o eroare de pornire.", "This version failed to start. Waiting for a newer release."));
else { offered = updater.Installed;
About();
OfferRestart(); }
        }
catch (System.Exception error) { Say(error.Message); }
    }

    /// <summary>
    /// Shows a modal prompt and returns the index of the clicked button, or -1 for ×, Escape or
    /// closing the window. With a visible owner, a dimming rectangle covers the owner's scene until
    /// the prompt closes.
    /// </summary>
    internal static int Ask(string title, string text, params string[] buttons)
    {
        int answer = -1;
        Window window = null;
        window = Prompt(title, text, buttons, delegate(int n) { answer = n; window.Close(); });
        // Without a visible, non-minimized main window, the prompt centers on screen, stays
        // topmost and appears in the taskbar so it can still be found while the hub sits in the
        // tray.
        Shell owner = current != null && current.IsVisible && current.WindowState != WindowState.Minimized ? current : null;
        System.Windows.Shapes.Rectangle blocker = null;
        if (owner != null)
        {
        window.Owner = owner;
// The finally block removes the blocker even if the dialog throws.
blocker = Rect(owner.scene, 0, 0, 1440, 810, B("#C4101012"));
        }
        else { window.WindowStartupLocation = WindowStartupLocation.CenterScreen; window.Topmost = true; window.ShowInTaskbar = true; }
        // ShowDialog blocks until a button, ×, Escape or another close ends it.
        try { window.ShowDialog(); }
        finally { if (blocker != null) owner.scene.Children.Remove(blocker); }
        return answer;
    }

    internal static void Say(string text) { Ask(Locale.T("Mesaj de la Hub"), text, "OK"); }

    /// <summary>
    /// Builds a styled prompt window. Button widths are measured from their translated labels, at
    /// least 118 units plus 38 of padding. The width is the larger of 620 and the buttons' total
    /// plus 12-unit gaps and 68 of margins. The message is translated line by line, and its height
    /// is capped at 400.
    /// </summary>
    internal static Window Prompt(string title, string text, string[] buttons, Action<int> done)
    {
        Palette p = Bronze;
        Palette theme = current != null && current.palette != null ? current.palette : p;
        int[] widths = buttons.Select(label =>
        {
TextBlock measure = new TextBlock { Text = Locale.T(label), FontFamily = new System.Windows.Media.FontFamily("Segoe UI Semibold"), FontSize = 16 };
            measure.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            // Example: a label measuring 60 units gets 118, and one measuring 112 gets 150.
            return Math.Max(118, (int)Math.Ceiling(measure.DesiredSize.Width) + 38);
        }).ToArray();
// Example: two buttons of 118 and 150 need 348 units, so the width stays 620.
int dialogWidth = Math.Max(AskWidth, widths.Sum() + 12 * (widths.Length - 1) + 68);
        TextBlock message = new TextBlock { Text = string.Join("\n", text.Split('\n').Select(Locale.T)), TextWrapping = TextWrapping.Wrap,
            FontFamily = new System.Windows.Media.FontFamily("Segoe UI"), FontSize = 17, LineHeight = 25, Foreground = B("#F2E6D1") };
if (Locale.Code == "ae") message.FlowDirection = FlowDirection.RightToLeft;
message.Measure(new Size(dialogWidth - 80, double.PositiveInfinity));
// Messages taller than 400 units are cut to 400, which limits the dialog's height.
int bodyHeight = (int)Math.Ceiling(Math.Min(message.DesiredSize.Height, 400));
// 92 units above the text for the title and 92 below for the buttons.
int height = 92 + bodyHeight + 92;
Canvas panel = new Canvas { Width = dialogWidth, Height = height };
        SkinFrame dialog = Frame(panel, 0, 0, dialogWidth, height, p, true); BoardSurface(dialog, theme, 74);
        TextBlock heading = Txt(dialog, title, 40, 24, dialogWidth - 130, 23, p.Gold, false, "Georgia", true);
        heading.ToolTip = title;
        System.Windows.Shapes.Rectangle drag = Rect(dialog, 10, 8, dialogWidth - 84, 56, Brushes.Transparent);
Small(dialog, dialogWidth - 76, 19, 48, "×", () => done(-1), true);
Put(dialog, message, 40, 86, dialogWidth - 80, bodyHeight);
        int x = dialogWidth - 34;
        Button first = null;
        // Buttons are placed right to left from 34 units inside the right edge. The last button is
        // highlighted as the main choice, and first ends up as the leftmost button.
        for (int i = buttons.Length - 1; i >= 0; i--)
        {
            int index = i;
            int width = widths[i];
// index copies i so each closure reports its own button.
first = Small(dialog, x - width, height - 70, width, buttons[i], () => done(index), i == buttons.Length - 1);
            x -= width + 12;
        }
        // Scales with the main window's current size compared with 1440, but never below 0.8. When
        // the hub is hidden the scale is 1.
        double scale = current == null || !current.IsVisible || current.ActualWidth <= 0 ? 1 : Math.Max(0.8, current.ActualWidth / 1440.0);
Window window = new Window { WindowStyle = WindowStyle.None, AllowsTransparency = true,
Background = Brushes.Transparent, ResizeMode = ResizeMode.NoResize, ShowInTaskbar = false,
WindowStartupLocation = WindowStartupLocation.CenterOwner, Title = title,
Width = dialogWidth * scale, Height = height * scale,
Content = new Viewbox { Child = panel, Stretch = System.Windows.Media.Stretch.Uniform } };
// The dialog is not under scene, so the accent resources used by its hot frames are copied into
// its panel.
if (current != null)
{
string[] accents = { AccentBrushKey, AccentWindowKey };
foreach (string accent in accents)
if (current.scene.Resources.Contains(accent)) panel.Resources[accent] = current.scene.Resources[accent];
}
System.Windows.Media.TextOptions.SetTextFormattingMode(panel, System.Windows.Media.TextFormattingMode.Ideal);
        // Dragging the title area moves the borderless dialog.
        drag.MouseLeftButtonDown += delegate(object s, MouseButtonEventArgs e) { if (e.ButtonState == MouseButtonState.Pressed) window.DragMove(); };
        window.KeyDown += delegate(object s, KeyEventArgs e) { if (e.Key == Key.Escape) { e.Handled = true; done(-1); } };
        // Focus goes to the leftmost button once the window has loaded.
        window.Loaded += delegate { window.Activate(); first.Focus(); };
        return window;
    }
}
