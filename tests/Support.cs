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
