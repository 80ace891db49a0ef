using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

/// <summary>A fresh folder under the system temp path, removed on Dispose.</summary>
sealed class Scratch : IDisposable
{
    internal readonly string Dir = Path.Combine(Path.GetTempPath(), "solromex-" + Guid.NewGuid().ToString("N"));
    internal Scratch() { Directory.CreateDirectory(Dir); }
    public void Dispose() { try { Directory.Delete(Dir, true); } catch (IOException) { } }
}

/// <summary>Records what Boot asks of its host; starts nothing.</summary>
sealed class RecordingHost : IHubHost
{
    internal readonly List<string> Reports = new List<string>();
    public IHubProcess Start(string exe, string args, string workDir) { return null; }
    public void Report(string key, string detail) { Reports.Add(key); }
}

static class Programs
{
    /// <summary>Runs a program's own Main, as its process would.</summary>
    internal static int Main(Type program, params string[] args)
    {
        var main = program.GetMethod("Main", BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public);
        return (int)main.Invoke(null, new object[] { args });
    }
}

/// <summary>
/// The stub update server (stubs/server.py) serving one folder on a free loopback port; stopped on
/// Dispose. Its certificate must be trusted by Mono (the README's test command does that).
/// </summary>
sealed class StubServer : IDisposable
{
    internal static readonly string Stubs = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../stubs"));
    readonly System.Diagnostics.Process process;
    internal readonly string Url;
    internal StubServer(string folder)
    {
        var free = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        free.Start(); int port = ((System.Net.IPEndPoint)free.LocalEndpoint).Port; free.Stop();
        process = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("python3",
            "\"" + Path.Combine(Stubs, "server.py") + "\" \"" + folder + "\" " + port) { UseShellExecute = false, RedirectStandardOutput = true });
        if (process.StandardOutput.ReadLine() != "ready") throw new InvalidOperationException("stub server did not start");
        Url = "https://127.0.0.1:" + port + "/";
    }
    public void Dispose() { try { process.Kill(); } catch (InvalidOperationException) { } process.Dispose(); }
}
