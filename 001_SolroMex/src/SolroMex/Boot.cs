/*
 * Keeps a launcher's client versions in a journaled state file and moves that state through a
 * fixed cycle of phases. The cycle is staged, starting, committed or rolled back, and idle.
 * Request checks a payload against a size and SHA-256 and marks it STAGED. Run then repeatedly
 * reads the phase under an exclusive lock file: Activate copies the payload into Versions\N,
 * StartCandidate launches it with a fresh nonce, Commit promotes it once Confirm has written that
 * nonce back, and Reject undoes it. IDLE goes to Launch, which falls back to the previous verified
 * version after repeated failures. Every phase change is saved before the next side effect, so an
 * interrupted run resumes from the saved phase.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace SolroMex
{
/// <summary>Run's result, the bootstrapper's exit code; 2 is the start-failed code Bootstrapper also returns.</summary>
internal enum ExitCode { Ok = 0, Busy = 1, AllFailed = 2, NeedRecovery = 3 }

/// <summary>
/// Holds no state between calls: Request and Run each re-read the state file under the lock, so
/// separate instances on the same root agree.
/// </summary>
internal sealed class Boot
{
    /// <summary>
    /// File name of the staged payload under Launcher\Updater\Client; inside a version directory
    /// the same bytes are stored as Hub.exe.
    /// </summary>
    internal const string PayloadName = "SolroMex.exe";

    /// <summary>
    /// These paths are fixed by the constructor: Launcher\State holds the journal, the lock and the
    /// confirmation, and Launcher\Versions holds one numbered directory per kept version.
    /// </summary>
    internal readonly string Root;
    internal readonly string Launcher;
    internal readonly string StateDir;
    internal readonly string Versions;
    internal readonly string Stage;

    /// <summary>
    /// Run and the methods it reaches call Host without a null check, so it must be assigned before
    /// Run.
    /// </summary>
    internal IHubHost Host;

    /// <summary>
    /// Called with a fixed label after each durable step, such as "state.tmp" or "commit.marker",
    /// so a caller can observe the sequence at that exact point; the default does nothing.
    /// </summary>
    internal Action<string> Point = delegate { };
    internal Action<string, string> Log = delegate { };
    /// <summary>
    /// Time a started Hub has to write its confirmation before it is killed (candidate) or counted
    /// as a failed start (active).
    /// </summary>
    internal int StartTimeoutMs = 60000;
    /// <summary>
    /// After a candidate confirms, it is watched this long; a non-zero exit inside the window
    /// cancels the confirmation.
    /// </summary>
    internal int GraceMs = 8000;
    /// <summary>
    /// StartCandidate runs allowed per candidate before Run rejects it.
    /// </summary>
    internal int MaxAttempts = 2;
    /// <summary>
    /// How long Lock keeps retrying, in 50 ms steps, before it returns null.
    /// </summary>
    internal int LockWaitMs = 5000;

    internal Boot(string root)
    {
        // Full path with the trailing separator removed, so every derived path and DirectoryInfo
        // name below is built from one consistent form.
        Root = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar, '/');
        Launcher = Path.Combine(Root, "Launcher");
        StateDir = Path.Combine(Launcher, "State");
        Versions = Path.Combine(Launcher, "Versions");
        Stage = Path.Combine(Path.Combine(Path.Combine(Launcher, "Updater"), "Client"), PayloadName);
    }

    internal string StateFile { get { return Path.Combine(StateDir, "state.bin"); } }
    internal string ConfirmFile { get { return Path.Combine(StateDir, "confirm"); } }
    /// <summary>
    /// Invariant formatting gives plain digits, e.g. 12 gives Root\Launcher\Versions\12, which
    /// matches what Rebuild and Cleanup parse back.
    /// </summary>
    internal string VersionDir(int v) { return Path.Combine(Versions, v.ToString(CultureInfo.InvariantCulture)); }
    internal string HubExe(int v) { return Path.Combine(VersionDir(v), "Hub.exe"); }
    /// <summary>
    /// Holds the SHA-256 of a committed Hub.exe; Rebuild trusts only versions that have one.
    /// </summary>
    string Marker(int v) { return Path.Combine(VersionDir(v), "committed"); }

    /// <summary>
    /// Maps a process base directory back to the install root. For example,
    /// C:\G\Launcher\Versions\7 returns C:\G, so a Hub running from a version directory finds the
    /// same root as the launcher. Any other directory is returned as is. The names are compared
    /// ordinally, so "versions" in lower case does not match.
    /// </summary>
    internal static string InstallRoot(string baseDirectory)
    {
        var dir = Path.GetFullPath(baseDirectory).TrimEnd(Path.DirectorySeparatorChar, '/');
        var self = new DirectoryInfo(dir);
        if (self.Parent != null && self.Parent.Parent != null && self.Parent.Parent.Parent != null
            && Regex.IsMatch(self.Name, @"^[0-9]{1,9}$")
            && string.Equals(self.Parent.Name, "Versions", StringComparison.Ordinal)
            && string.Equals(self.Parent.Parent.Name, "Launcher", StringComparison.Ordinal))
            return self.Parent.Parent.Parent.FullName;
        return dir;
    }

    internal static string HashText(string text)
    {
        using (var sha = SHA256.Create()) return Hex(sha.ComputeHash(Encoding.UTF8.GetBytes(text)));
    }

    internal static string Hex(byte[] data)
    {
        // BitConverter gives "AB-CD-..."; removing dashes and lowering yields the 64-character
        // lowercase form that Verified compares ordinally.
        return BitConverter.ToString(data).Replace("-", "").ToLowerInvariant();
    }

    internal static string HashFile(string path)
    {
        // FileShare.Read lets others read during hashing but blocks writers from opening the file
        // until the hash is done.
        using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
        using (var sha = SHA256.Create()) return Hex(sha.ComputeHash(stream));
    }

    static bool Plain(string path)
    {
        // Walks from the path up to the volume root, where GetDirectoryName returns null. It
        // returns false if any existing component is a reparse point (symlink or junction).
        // Components that do not exist are skipped; other exceptions reach the caller.
        for (var cur = Path.GetFullPath(path); cur != null; cur = Path.GetDirectoryName(cur))
        {
            try
            {
                if ((File.GetAttributes(cur) & FileAttributes.ReparsePoint) != 0) return false;
            }
            catch (FileNotFoundException) { }
            catch (DirectoryNotFoundException) { }
        }
        return true;
    }

    internal bool Verified(int version, string sha)
    {
        var exe = HubExe(version);
        // Checks short-circuit, so the file is hashed only when the version is positive, the hash
        // text has 64 characters and the path holds no reparse point; an uppercase hash never
        // matches.
        return version > 0 && sha.Length == 64 && File.Exists(exe) && Plain(exe)
            && string.Equals(HashFile(exe), sha, StringComparison.Ordinal);
    }

    /// <summary>
    /// Reads state.bin and state.bin.bak, skipping any that is missing, a reparse point, over 8192
    /// bytes or unparsable. It keeps the one with the higher Seq, so a damaged primary falls back
    /// to the backup. On a tie the primary wins because the comparison is strict. It returns null
    /// when neither is usable.
    /// </summary>
    internal BootState Load()
    {
        BootState best = null;
        foreach (var file in new[] { StateFile, StateFile + ".bak" })
        {
            try
            {
                if (!File.Exists(file) || !Plain(file) || new FileInfo(file).Length > 8192) continue;
                var parsed = BootState.Parse(File.ReadAllText(file, Encoding.UTF8));
                if (parsed != null && (best == null || parsed.Seq > best.Seq)) best = parsed;
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
        return best;
    }

    internal void Save(BootState s)
    {
        Directory.CreateDirectory(StateDir);
        // Seq rises on the caller's own object before writing, so a state saved at Seq 4 lands as
        // 5 and Load prefers it over the older copy.
        s.Seq++;
        var tmp = StateFile + ".tmp";
        using (var stream = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None))
        {
            var bytes = new UTF8Encoding(false).GetBytes(s.Serialize());
            stream.Write(bytes, 0, bytes.Length);
            // Flush(true) forces the temp file to disk before it replaces the live file, so
            // state.bin is never a half-written file.
            stream.Flush(true);
        }
        Point("state.tmp");
        // File.Replace swaps the temp in and moves the old content to .bak. On the very first save
        // there is nothing to replace, so the backup is seeded with the same content before the
        // move.
        if (File.Exists(StateFile)) File.Replace(tmp, StateFile, StateFile + ".bak");
        else
        {
            File.Copy(tmp, StateFile + ".bak", true);
            File.Move(tmp, StateFile);
        }
        Point("state.saved");
    }

    /// <summary>
    /// Reconstructs state from disk when no journal is usable. It looks at numeric, positive,
    /// non-reparse directories whose committed marker verifies. Tracing directories 3, 5, 4 in that
    /// order: 3 becomes Active; 5 pushes 3 to Previous and becomes Active; 4 beats Previous 3. The
    /// result is Active 5, Previous 4, Floor 5. A directory without a marker gets an empty hash and
    /// fails Verified.
    /// </summary>
    internal BootState Rebuild()
    {
        if (!Directory.Exists(Versions)) return null;
        BootState found = null;
        foreach (var dir in new DirectoryInfo(Versions).GetDirectories())
        {
            int v;
            // NumberStyles.None rejects signs and spaces, so names like "7.tmp" or "+7" are
            // skipped.
            if (!int.TryParse(dir.Name, NumberStyles.None, CultureInfo.InvariantCulture, out v)) continue;
            if (v <= 0 || (dir.Attributes & FileAttributes.ReparsePoint) != 0) continue;
            string sha;
            try { sha = File.Exists(Marker(v)) ? File.ReadAllText(Marker(v)).Trim() : ""; }
            catch (IOException) { continue; }
            if (!Verified(v, sha)) continue;
            if (found == null || v > found.Active)
            {
                if (found != null)
                {
                    found.Previous = found.Active;
                    found.PreviousSha = found.ActiveSha;
                }
                found = found ?? new BootState();
                found.Active = v;
                found.ActiveSha = sha;
                found.Floor = v;
            }
            else if (found.Previous < v)
            {
                found.Previous = v;
                found.PreviousSha = sha;
            }
        }
        if (found != null)
        {
            Save(found);
            Log("WARN", "state rebuilt from committed markers, active v" + found.Active);
        }
        return found;
    }

    /// <summary>
    /// Single writer: at most one boot manager may decide to stage or launch at a time.
    /// </summary>
    FileStream Lock()
    {
        // Opening the lock file with FileShare.None fails with IOException while another holder
        // keeps it open. The loop polls every 50 ms until LockWaitMs passes, then returns null.
        // Disposing the returned stream releases the lock.
        Directory.CreateDirectory(StateDir);
        var waited = Stopwatch.StartNew();
        while (true)
        {
            try { return new FileStream(Path.Combine(StateDir, "lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
            catch (IOException)
            {
                if (waited.ElapsedMilliseconds > LockWaitMs) return null;
                Thread.Sleep(50);
            }
        }
    }

    /// <summary>Stages the verified payload as the next candidate version.</summary>
    internal void Request(int version, string sha, long size)
    {
        // Checks run in a fixed order, and each failure throws a BootException with a short code.
        // State is written only after every check passes; the payload stays in the staging path
        // and is copied and checked again later by Activate.
        using (var gate = Lock())
        {
            if (gate == null) throw new BootException("busy");
            var state = Load() ?? Rebuild();
            if (state == null) throw new BootException("recovery");
            if (state.Phase != "IDLE") throw new BootException("in-progress");
            // The version must exceed both Floor and Active: with Active 5 and Floor 6, version 6
            // is a downgrade.
            if (version <= state.Floor || version <= state.Active) throw new BootException("downgrade");
            if (state.Bad.Contains(version)) throw new BootException("failed-before");
            // The size check comes before hashing, so a wrong-sized file is refused without
            // reading it.
            if (!Plain(Stage) || !File.Exists(Stage) || new FileInfo(Stage).Length != size) throw new BootException("payload");
            if (!string.Equals(HashFile(Stage), sha, StringComparison.Ordinal)) throw new BootException("payload");
            state.Phase = "STAGED";
            state.Candidate = version;
            state.CandidateSha = sha;
            state.CandidateSize = size;
            state.Attempts = 0;
            state.Nonce = "";
            Save(state);
            Log("INFO", "staged v" + version);
        }
    }

    internal void Confirm(string nonce, int version)
    {
        // Anything other than 32 lowercase hex digits, the "N" Guid form the launcher hands out,
        // is ignored without writing.
        if (!Regex.IsMatch(nonce ?? "", "^[0-9a-f]{32}$")) return;
        Directory.CreateDirectory(StateDir);
        // Written under a unique temp name and then moved into place, so Confirmed sees either no
        // file or a complete one.
        var tmp = ConfirmFile + "." + Guid.NewGuid().ToString("N") + ".tmp";
        File.WriteAllText(tmp, nonce + "\n" + version.ToString(CultureInfo.InvariantCulture) + "\n");
        if (File.Exists(ConfirmFile)) File.Delete(ConfirmFile);
        File.Move(tmp, ConfirmFile);
    }

    bool Confirmed(string nonce, int version)
    {
        try
        {
            // A file over 128 bytes is refused unread. For "abc…\n7\n", Split gives the nonce, "7"
            // and an empty tail, so both lines must match exactly.
            if (!File.Exists(ConfirmFile) || new FileInfo(ConfirmFile).Length > 128) return false;
            var lines = File.ReadAllText(ConfirmFile).Split('\n');
            return lines.Length >= 2 && lines[0] == nonce && lines[1] == version.ToString(CultureInfo.InvariantCulture);
        }
        catch (IOException) { return false; }
    }

    /// <summary>
    /// Busy and no-state cases return early. If a Hub already holds the session lock, Run exits Ok
    /// without touching the state. Otherwise it drives the saved phase until a case returns, with
    /// every transition saved so the next run resumes where this one stopped.
    /// </summary>
    internal int Run(string[] passthrough)
    {
        Directory.CreateDirectory(StateDir);
        using (var gate = Lock())
        {
            if (gate == null)
            {
                Host.Report("busy", "");
                return (int)ExitCode.Busy;
            }
            var state = Load() ?? Rebuild();
            if (state == null)
            {
                Log("ERROR", "no verifiable Hub version");
                Host.Report("recovery", "");
                return (int)ExitCode.NeedRecovery;
            }
            // A Hub is already running: keep it.
            if (SessionBusy())
            {
                Log("INFO", "Hub already running (phase " + state.Phase + ")");
                return (int)ExitCode.Ok;
            }
            var started = false;
            // Bounded at eight steps. A failing candidate with the default two attempts uses five:
            // activate, start, start, reject, launch. With MaxAttempts above five the bound runs
            // out before Launch and Run reports recovery.
            for (var step = 0; step < 8; step++)
            {
                switch (state.Phase)
                {
                    case "STAGED":
                        state = Activate(state);
                        continue;
                    case "STARTING":
                        // Only a Hub holding THIS attempt's nonce may confirm it. A file
                        // left by anything older is never accepted, so a crash before we
                        // wrote the state cannot be mistaken for a fresh confirmation.
                        if (Confirmed(state.Nonce, state.Candidate) &&
                            Verified(state.Candidate, state.CandidateSha))
                        {
                            state = Commit(state);
                            // If this run started the candidate, the confirmed Hub is the running
                            // client, so Run stops here. A confirmation found from an earlier run
                            // continues to IDLE, which launches the newly committed version.
                            if (started) return (int)ExitCode.Ok;
                            continue;
                        }
                        if (state.Attempts >= MaxAttempts)
                        {
                            state = Reject(state, "no-confirmation");
                            continue;
                        }
                        started = true;
                        state = StartCandidate(state, passthrough);
                        continue;
                    // A rollback interrupted after its journal save; Reject sees the phase already
                    // set and completes the rest.
                    case "ROLLBACK":
                        state = Reject(state, "resume");
                        continue;
                    // IDLE, and any other phase text, ends the loop through Launch.
                    default:
                        return Launch(state, passthrough);
                }
            }
            Log("ERROR", "state machine did not settle");
            Host.Report("recovery", "");
            return (int)ExitCode.NeedRecovery;
        }
    }

    /// <summary>
    /// Builds Versions\N from the staged payload. An existing directory that does not verify is
    /// deleted first. The copy goes into N.tmp and is checked against the size and hash recorded by
    /// Request before a rename publishes it as N, so N never appears half-written. Any failure
    /// becomes a Reject with its reason; success moves to STARTING with zero attempts.
    /// </summary>
    BootState Activate(BootState s)
    {
        var target = VersionDir(s.Candidate);
        var tmp = target + ".tmp";
        try
        {
            if (Directory.Exists(target) && !Verified(s.Candidate, s.CandidateSha))
                Directory.Delete(target, true);
            if (!Directory.Exists(target))
            {
                if (Directory.Exists(tmp)) Directory.Delete(tmp, true);
                if (!Plain(Stage) || !File.Exists(Stage)) throw new BootException("payload");
                Directory.CreateDirectory(tmp);
                var copy = Path.Combine(tmp, "Hub.exe");
                File.Copy(Stage, copy);
                Point("activate.copied");
                // The copy is checked, not the source, because the staged file can change between
                // Request and this point.
                if (new FileInfo(copy).Length != s.CandidateSize || HashFile(copy) != s.CandidateSha)
                    throw new BootException("payload-changed");
                Directory.CreateDirectory(Versions);
                Directory.Move(tmp, target);
                Point("activate.moved");
            }
            // Also covers a target directory that already existed and skipped the copy.
            if (!Verified(s.Candidate, s.CandidateSha))
                throw new BootException("payload-changed");
        }
        catch (BootException e) { return Reject(s, e.Message); }
        catch (IOException e) { return Reject(s, "io " + e.GetType().Name); }
        catch (UnauthorizedAccessException) { return Reject(s, "access"); }
        s.Phase = "STARTING";
        s.Attempts = 0;
        s.Nonce = "";
        Save(s);
        return s;
    }

    BootState StartCandidate(BootState s, string[] passthrough)
    {
        s.Attempts++;
        // The nonce is the intent, so it reaches the state file before the process exists.
        // Only a Hub started with this exact value may confirm this attempt afterwards.
        s.Nonce = Guid.NewGuid().ToString("N");
        Save(s);
        Point("start.saved");
        // A delete that fails is harmless: a leftover file carries an older nonce and cannot
        // match.
        try { if (File.Exists(ConfirmFile)) File.Delete(ConfirmFile); }
        catch (IOException) { }
        IHubProcess child = null;
        try
        {
            // The Hub receives "--boot" and the new nonce and must call back through Confirm with
            // both.
            child = Host.Start(HubExe(s.Candidate), Args(s.Nonce, passthrough), Root);
            Point("start.launched");
            var timer = Stopwatch.StartNew();
            // Polls every 50 ms. An early exit returns with the attempt spent, and a timeout kills
            // the candidate; in both cases the phase stays STARTING and Run decides the next step.
            while (!Confirmed(s.Nonce, s.Candidate))
            {
                if (child.HasExited)
                {
                    Log("WARN", "candidate v" + s.Candidate + " exited with " + child.ExitCode + " before confirming");
                    return s;
                }
                if (timer.ElapsedMilliseconds > StartTimeoutMs)
                {
                    Log("WARN", "candidate v" + s.Candidate + " did not confirm in " + StartTimeoutMs + " ms; stopping it");
                    try { child.Kill(); } catch (InvalidOperationException) { }
                    return s;
                }
                Thread.Sleep(50);
            }
            // Confirmed. A candidate that then dies quickly with an error is treated as a
            // failed start too.
            var grace = Stopwatch.StartNew();
            while (grace.ElapsedMilliseconds < GraceMs && !child.HasExited) Thread.Sleep(50);
            // Still running after the grace window, or exited with 0, keeps the confirmation, and
            // Run then commits. A non-zero exit deletes it so Run sees no confirmation.
            if (child.HasExited && child.ExitCode != 0)
            {
                Log("WARN", "candidate v" + s.Candidate + " crashed right after confirming (exit " + child.ExitCode + ")");
                try { File.Delete(ConfirmFile); }
                catch (IOException) { }
            }
        }
        catch (Win32Exception e)
        {
            // A start that throws still counts, because Attempts was saved before the launch.
            Log("WARN", "cannot start candidate: " + e.NativeErrorCode);
        }
        return s;
    }

    BootState Commit(BootState s)
    {
        // The confirmation is in. The candidate becomes the new active version only now,
        // and the disk copy is updated first so recovery can always find it.
        File.WriteAllText(Marker(s.Candidate), s.CandidateSha);
        Point("commit.marker");
        // Example: Active 5, Previous 4, Candidate 6 becomes Active 6, Previous 5; Cleanup then
        // removes directory 4.
        s.Previous = s.Active;
        s.PreviousSha = s.ActiveSha;
        s.Active = s.Candidate;
        s.ActiveSha = s.CandidateSha;
        // Floor only rises here. Fallback lowers Active but not Floor, so after committing 6 and
        // falling back to 5, Request still refuses 6 as a downgrade.
        s.Floor = Math.Max(s.Floor, s.Active);
        s.Candidate = 0;
        s.CandidateSha = "";
        s.CandidateSize = 0;
        s.Attempts = 0;
        s.Crashes = 0;
        s.Nonce = "";
        s.Phase = "IDLE";
        Save(s);
        Log("INFO", "committed v" + s.Active + " (previous v" + s.Previous + ")");
        Point("commit.state");
        Cleanup(s);
        return s;
    }

    /// <summary>
    /// Blacklists the candidate, deletes its directory unless it is Active or Previous, clears
    /// every candidate field, saves IDLE, then records and reports the failed version. When the
    /// candidate is 0, Bad is unchanged and "0" is written.
    /// </summary>
    BootState Reject(BootState s, string reason)
    {
        var candidate = s.Candidate;
        // Journal ROLLBACK first, so a crash before this round finishes resumes here.
        if (s.Phase != "ROLLBACK")
        {
            s.Phase = "ROLLBACK";
            Save(s);
            Point("rollback.marked");
        }
        // Bad makes Request refuse this version later with "failed-before".
        if (candidate > 0 && !s.Bad.Contains(candidate)) s.Bad.Add(candidate);
        try
        {
            // Deletion errors are swallowed; a directory left behind is neither Active nor
            // Previous, so Cleanup removes it at the next commit.
            if (candidate > 0 && candidate != s.Active && candidate != s.Previous) DeleteVersion(candidate);
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
        s.Candidate = 0;
        s.CandidateSha = "";
        s.CandidateSize = 0;
        s.Attempts = 0;
        s.Nonce = "";
        s.Phase = "IDLE";
        Save(s);
        Point("rollback.state");
        try { File.WriteAllText(Path.Combine(Launcher, "failed-version"), candidate.ToString(CultureInfo.InvariantCulture)); }
        catch (IOException) { }
        Log("WARN", "rollback of v" + candidate + ": " + reason + "; staying on v" + s.Active);
        Host.Report("rollback", candidate.ToString(CultureInfo.InvariantCulture));
        return s;
    }

    /// <summary>
    /// Up to four start rounds. Each round verifies the active Hub, issues a fresh nonce and waits
    /// for it. Crashes is saved after every failure, so counting carries across runs; at two,
    /// Fallback swaps in the previous version and resets the count. A null from Fallback ends with
    /// NeedRecovery.
    /// </summary>
    int Launch(BootState s, string[] passthrough)
    {
        for (var restart = 0; restart < 4; restart++)
        {
            if (!Verified(s.Active, s.ActiveSha))
            {
                Log("ERROR", "active v" + s.Active + " missing or modified");
                s = Fallback(s, "corrupt");
                if (s == null) return (int)ExitCode.NeedRecovery;
                continue;
            }
            // A new nonce per round means a confirmation from an earlier round or run never
            // matches.
            var nonce = Guid.NewGuid().ToString("N");
            try { if (File.Exists(ConfirmFile)) File.Delete(ConfirmFile); }
            catch (IOException) { }
            IHubProcess child;
            try { child = Host.Start(HubExe(s.Active), Args(nonce, passthrough), Root); }
            catch (Win32Exception e)
            {
                Log("ERROR", "cannot start v" + s.Active + ": " + e.NativeErrorCode);
                s.Crashes++;
                Save(s);
                if (s.Crashes >= 2)
                {
                    s = Fallback(s, "does-not-start");
                    if (s == null) return (int)ExitCode.NeedRecovery;
                }
                continue;
            }
            var waited = Stopwatch.StartNew();
            // Only this attempt's nonce counts. A leftover confirmation from before can
            // never make a broken active version look healthy.
            while (!Confirmed(nonce, s.Active))
            {
                if (child.HasExited) break;
                if (waited.ElapsedMilliseconds > StartTimeoutMs)
                {
                    try { child.Kill(); } catch (InvalidOperationException) { }
                    break;
                }
                Thread.Sleep(50);
            }
            // Checked again after the loop because the confirmation can land between the last poll
            // and the exit or kill.
            if (Confirmed(nonce, s.Active))
            {
                if (s.Crashes != 0)
                {
                    s.Crashes = 0;
                    Save(s);
                }
                return (int)ExitCode.Ok;
            }
            // Exit code 0 alone is not enough; the session lock must also be held by someone else.
            if (child.HasExited && child.ExitCode == 0 && SessionBusy())
            {
                // Started, then the session lock passed to the real client.
                return (int)ExitCode.Ok;
            }
            s.Crashes++;
            Save(s);
            Log("WARN", "v" + s.Active + " did not start (crash count " + s.Crashes + ")");
            if (s.Crashes >= 2)
            {
                s = Fallback(s, "crash-loop");
                if (s == null) return (int)ExitCode.NeedRecovery;
            }
        }
        Host.Report("start-failed", s.Active.ToString(CultureInfo.InvariantCulture));
        return (int)ExitCode.AllFailed;
    }

    /// <summary>True while any Hub process holds the session lock.</summary>
    internal bool SessionBusy()
    {
        // Opens session.lock exclusively and closes it at once, so the lock is never held here.
        // Any IOException, including a sharing violation from a running Hub, reads as busy.
        try
        {
            Directory.CreateDirectory(Launcher);
            using (new FileStream(Path.Combine(Launcher, "session.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
                return false;
        }
        catch (IOException) { return true; }
    }

    BootState Fallback(BootState s, string reason)
    {
        // Only a positive, verified Previous qualifies. Previous is cleared after use, so a second
        // fallback in a row finds none and returns null.
        if (s.Previous > 0 && Verified(s.Previous, s.PreviousSha))
        {
            Log("WARN", "falling back from v" + s.Active + " to verified v" + s.Previous + " (" + reason + ")");
            if (!s.Bad.Contains(s.Active)) s.Bad.Add(s.Active);
            try { File.WriteAllText(Path.Combine(Launcher, "failed-version"), s.Active.ToString(CultureInfo.InvariantCulture)); }
            catch (IOException) { }
            s.Active = s.Previous;
            s.ActiveSha = s.PreviousSha;
            s.Previous = 0;
            s.PreviousSha = "";
            s.Crashes = 0;
            Save(s);
            Host.Report("rollback", s.Bad.Last().ToString(CultureInfo.InvariantCulture));
            return s;
        }
        Log("ERROR", "no verified fallback; recovery required (" + reason + ")");
        Host.Report("recovery", "");
        return null;
    }

    /// <summary>
    /// Builds "--boot &lt;nonce&gt;" followed by passthrough tokens of 1 to 64 characters from
    /// letters, digits and _ . : -; others are dropped. Tokens therefore never contain spaces or
    /// quotes, and joining with single spaces keeps each one a separate argument. Example:
    /// ["-lang:en", "a b"] gives "--boot &lt;nonce&gt; -lang:en".
    /// </summary>
    static string Args(string nonce, string[] passthrough)
    {
        var list = new List<string> { "--boot", nonce };
        if (passthrough != null)
            list.AddRange(passthrough.Where(delegate(string a) { return Regex.IsMatch(a, @"^[A-Za-z0-9_.:\-]{1,64}$"); }));
        return string.Join(" ", list.ToArray());
    }

    void Cleanup(BootState s)
    {
        // Keep only the active and previous versions; a crashed activation leaves only a
        // *.tmp that is never a version and is removed here.
        try
        {
            if (Directory.Exists(Versions))
            {
                // With Active 6 and Previous 5, directories 4, 5, 6, 7.tmp and notes lose 4 and
                // 7.tmp; reparse points and non-numeric names stay. The first error ends the whole
                // pass silently.
                foreach (var dir in new DirectoryInfo(Versions).GetDirectories())
                {
                    if ((dir.Attributes & FileAttributes.ReparsePoint) != 0) continue;
                    int v;
                    var staging = Regex.IsMatch(dir.Name, @"^[0-9]{1,9}\.tmp$");
                    var used = int.TryParse(dir.Name, NumberStyles.None, CultureInfo.InvariantCulture, out v)
                        && (v == s.Active || v == s.Previous);
                    if (staging || (!used && Regex.IsMatch(dir.Name, @"^[0-9]{1,9}$")))
                        dir.Delete(true);
                }
            }
            if (Directory.Exists(Launcher))
            {
                // Only names of the form backup-<32 hex>.bak or next-<32 hex>.tmp are removed, and
                // never a reparse point.
                foreach (var file in new DirectoryInfo(Launcher).GetFiles())
                    if (Regex.IsMatch(file.Name, @"^(backup-[0-9a-f]{32}\.bak|next-[0-9a-f]{32}\.tmp)$")
                        && (file.Attributes & FileAttributes.ReparsePoint) == 0)
                        file.Delete();
            }
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    void DeleteVersion(int v)
    {
        var dir = VersionDir(v);
        // A reparse point is left in place; the N.tmp sibling is removed either way.
        if (Directory.Exists(dir) && (new DirectoryInfo(dir).Attributes & FileAttributes.ReparsePoint) == 0)
            Directory.Delete(dir, true);
        if (Directory.Exists(dir + ".tmp")) Directory.Delete(dir + ".tmp", true);
    }

    /// <summary>
    /// Places a Hub.exe as version N and records it as active.
    /// </summary>
    internal static void Seed(string root, int version, string hubExe)
    {
        // Copies hubExe over Versions\N\Hub.exe, writes the marker with its hash and saves a fresh
        // state with Active and Floor at N, without taking the lock. The fresh state continues any
        // earlier Seq, so Load prefers it over the earlier state that Save moves to .bak.
        var boot = new Boot(root);
        var earlier = boot.Load();
        Directory.CreateDirectory(boot.VersionDir(version));
        File.Copy(hubExe, boot.HubExe(version), true);
        var sha = HashFile(boot.HubExe(version));
        File.WriteAllText(boot.Marker(version), sha);
        boot.Save(new BootState { Seq = earlier == null ? 0 : earlier.Seq, Active = version, ActiveSha = sha, Floor = version });
    }
}
}
