/*
 * Stand-in for the game client and its config tool, which are outside this project. Published as
 * bin_metin2_dev.exe and config.exe; when started it appends its own file name to started.txt in
 * its working folder, so a run shows which program the launcher started, and exits.
 */
using System;
using System.IO;

static class Game
{
    static int Main()
    {
        File.AppendAllText("started.txt", Path.GetFileName(Environment.GetCommandLineArgs()[0]) + Environment.NewLine);
        return 0;
    }
}
