/*
 * Stand-in for the WPF hub (Hub.exe), which does not run under Mono. Boot starts it as
 * Launcher/Versions/N/Hub.exe with "--boot <nonce>"; it confirms version N, the number of the
 * folder it runs from, through the same Boot.Confirm call the hub's Program.Main makes, and exits 0.
 */
using System;
using System.IO;
using SolroMex;

static class HubStandIn
{
    static int Main(string[] args)
    {
        string dir = AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
        if (args.Length == 2 && args[0] == "--boot")
            new Boot(Boot.InstallRoot(dir)).Confirm(args[1], int.Parse(Path.GetFileName(dir)));
        return 0;
    }
}
