/*
 * Sorts game file paths into update roles: managed paths come from an embedded list or from a
 * per-thread selection, and other paths get a protected role by name or folder. Validate and
 * CanRetire both rely on Classify, so Select changes what a manifest must declare and what may be
 * removed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

public static class FilePolicy
{
    public const string Manifest = "release-v2.bin";
    /// <summary>
    /// Kept per thread; null means the embedded list applies.
    /// </summary>
    [ThreadStatic] private static HashSet<string> channel;
    private static readonly HashSet<string> managed = LoadManaged();

    public static void Select(IEnumerable<string> paths)
    {
        // Null input leaves this cleared, which restores the embedded list.
        channel = null;
        if (paths == null) return;
        var next = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var p in paths)
        {
            // Each path must be non-blank, unprotected and not a case-insensitive repeat.
            Patch.Require(!string.IsNullOrWhiteSpace(p) && ProtectedRole(p)==FileRole.Unknown && next.Add(p), "Listă de distribuție nevalidă.");
            Patch.Target(AppDomain.CurrentDomain.BaseDirectory, p);
        }
        channel = next;
    }

    private static HashSet<string> LoadManaged()
    {
        var values = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        using (var source = typeof(FilePolicy).Assembly.GetManifestResourceStream("ManagedFiles.txt"))
        using (var reader = new StreamReader(source))
        {
            string path; while ((path = reader.ReadLine()) != null)
                Patch.Require((ProtectedRole(path)==FileRole.Unknown && values.Add(path)), "Cale protejată sau duplicată în lista de distribuție: " + path);
        }
        return values;
    }

    private static FileRole ProtectedRole(string path)
    {
        // The path is lowercased and split at '/', so "Data/x.pak" has parts[0] "data" and is
        // Personal; the first matching role wins.
        var value = path.ToLowerInvariant(); var parts = value.Split('/');
        if (value=="mouse.cfg" || value=="metin2.cfg") return FileRole.InitializeOnce;
        if (value=="switchbot_settings.pkl" || parts[0]=="data" || parts[0]=="userdata" || parts[0]=="shop") return FileRole.Personal;
        if (value=="log.txt" || value=="syserr.txt" || value=="syslog.txt" || value.EndsWith(".log", StringComparison.Ordinal)
            || value.StartsWith("upload/preview/", StringComparison.Ordinal) || parts.Any(s=>s=="screenshot" || s=="screenshots" || s=="logs")) return FileRole.Generated;
        return FileRole.Unknown;
    }

    public static FileRole Classify(string path)
    {
        // A path in neither set falls back to its protected role.
        return (channel ?? managed).Contains(path) ? FileRole.Managed : ProtectedRole(path);
    }

    public static void Validate(Release release)
    {
        var seen = new HashSet<string>(release.files.Select(f=>f.path), StringComparer.OrdinalIgnoreCase);
        foreach (var f in release.files)
        {
            // Each entry's seed flag must agree with its classified role: InitializeOnce for a
            // seed, Managed otherwise.
            Patch.Require(Classify(f.path)==(f.seed ? FileRole.InitializeOnce : FileRole.Managed), "Manifest incompatibil cu politica locală: " + f.path);
            int i = f.path.IndexOf('/');
            // For "a/b/c" this checks "a" and "a/b", so a manifest that also lists "a" fails.
            while (i>=0) { Patch.Require(!seen.Contains(f.path.Substring(0,i)), "O cale din manifest este și fișier și director."); i = f.path.IndexOf('/', i+1); }
        }
        Patch.Require(Classify(release.game)==FileRole.Managed, "Executabil neadministrat.");
    }

    public static bool CanRetire(Release prior, Entry entry)
    {
        // True only for non-seed managed entries when the prior release is not legacy.
        return !prior.legacy && !entry.seed && Classify(entry.path)==FileRole.Managed;
    }
}
