/*
 * Coordinates the launcher's background work. Transfer.Run retries each download, and RateLimiter
 * throttles every download against one shared byte budget. Scheduler's PriorityGate queues order
 * operations and transfers by priority, and a waiter's priority rises the longer it waits.
 * Integrity decides on each launch how much of an installed release to re-hash, using a Snapshot
 * of file sizes and write times that Save and Load persist and that Verify updates in place.
 * HubLog writes redacted, rotating diagnostic lines and builds exports. Content and LiveStatus
 * measure expiry and freshness against the local clock plus LiveStatus.Skew.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using SolroMex;

static class Transfer
{
    // Runs one download, retrying as the policy decides. A retry that cannot resume
    // (range ignored, manifest, or already at the size limit) starts over from zero.
    internal static void Run(Patch.Download raw, string item, Stream dest, long max,
        CancellationToken ct, Action<long> progress, RetryPolicy policy,
        Action<int, string> wait, bool retry, bool isManifest)
    {
        // One retry state spans every attempt of this call, so the policy sees all failures of
        // this download and not just the last.
        RetryState state = policy.Begin();
        for (;;)
        {
            try {
                // Cleared before each attempt, so the flag passed to the policy describes only the
                // attempt that just failed.
                Patch.RangeIgnoredFlag = false;
                raw(item, dest, max, ct, progress);
                break;
            } catch (Exception ex) {
                // Without retry, or once cancelled, the original exception propagates unchanged.
                if (!retry || ct.IsCancellationRequested) { throw; }
                // The policy receives the bytes already written, taken from dest.Position, and can
                // weigh a resume against a restart.
                var d = state.Failed(ex, dest.Position, Patch.RangeIgnoredFlag);
                if (!d.Retry) {
                    // An exhausted decision is wrapped in TransferException with the first ten
                    // characters of the reason dropped; any other refusal rethrows the original
                    // exception.
                    if (d.Reason.StartsWith("exhausted", StringComparison.Ordinal))
                        throw new TransferException(d.Reason.Substring(10), ex);
                    throw;
                }
                // Emptying the stream makes the next attempt write from byte zero. Manifests
                // always restart this way, and a stream already at max has nothing left to resume.
                if (d.ResetToZero || isManifest || dest.Length >= max) {
                    dest.SetLength(0); dest.Position = 0;
                }
                // The caller-supplied wait performs the delay. Cancellation is checked again
                // afterward, so a cancel during the pause stops the loop before another attempt.
                wait(d.DelayMs, d.Reason);
                ct.ThrowIfCancellationRequested();
            }
        }
    }
}

// A shared global bandwidth budget. Several units may download at a time, but they
// share one token bucket, so the total travels at the configured rate rather than
// N times above it.
//
// 0 is unlimited and it is the default, so this class changes nothing until someone
// sets a limit. The rate is re-read on every call instead of being captured.
static class RateLimiter
{
    static readonly object sync = new object();
    static readonly System.Diagnostics.Stopwatch clock = System.Diagnostics.Stopwatch.StartNew();
    /// <summary>
    /// Signed byte budget. It goes negative when a caller takes more than is saved, and that debt
    /// becomes the caller's sleep.
    /// </summary>
    static double tokens;
    static long lastMs;

    /// <summary>
    /// Limit in KiB per second. It is volatile so a change made on another thread is seen by the
    /// next Wait.
    /// </summary>
    internal static volatile int LimitKiB;

    internal static void Wait(long bytes, CancellationToken ct)
    {
        int kib = LimitKiB;
        if (kib <= 0 || bytes <= 0) return;
        // Converts KiB/s to bytes per millisecond: 100 KiB/s gives 102.4 bytes/ms, which makes the
        // cap below 25,600 bytes.
        double rate = kib * 1024.0 / 1000.0;

        double still;
        lock (sync) {
            long now = clock.ElapsedMilliseconds;
            // Never saves up more than a quarter second of budget: after a pause the
            // limiter must not pass an instantaneous burst as "catching up".
            tokens = Math.Min(rate * 250, tokens + (now - lastMs) * rate);
            lastMs = now;
            tokens -= bytes;
            // Example at 100 KiB/s: with 25,600 saved, a 51,200-byte chunk leaves -25,600, which
            // means 250 ms to wait.
            still = tokens < 0 ? -tokens / rate : 0;
        }

        // Sleeps outside the lock in slices of at most 200 ms, so 250 ms becomes 200 then 50, and
        // a cancel is noticed within one slice.
        while (still > 0) {
            ct.ThrowIfCancellationRequested();
            int step = (int) Math.Ceiling(Math.Min(still, 200));
            if (ct.WaitHandle.WaitOne(step)) ct.ThrowIfCancellationRequested();
            still -= step;
        }
    }

    /// <summary>
    /// Empties the budget and restarts the refill clock, so bytes sent after a reset must first
    /// earn their tokens.
    /// </summary>
    internal static void Reset()
    {
        lock (sync) { tokens = 0; lastMs = clock.ElapsedMilliseconds; }
    }
}

// A counting gate whose WAITERS are ordered, with aging. The framework's SemaphoreSlim
// hands a freed permit to whichever thread it chooses, so it cannot guarantee that a
// user click is served ahead of background prefetch.
//
// Plain priority alone is not enough: sustained user action could then starve
// background work forever. A waiter gains one priority point per five seconds waited,
// so a background waiter eventually outranks newer user waiters.
sealed class PriorityGate
{
    /// <summary>
    /// Granted is set only under the gate lock and before Signal, so a cancelled waiter can tell
    /// whether it was already handed a permit.
    /// </summary>
    sealed class Waiter { internal int Priority; internal long Since; internal bool Granted; internal readonly ManualResetEventSlim Signal = new ManualResetEventSlim(false); }

    // The count of permits only changes under the lock. Shrinking the gate while
    // permits are held can leave free below zero; the held tickets pay that back
    // when they are disposed.
    int capacity, free;
    readonly object sync = new object();
    /// <summary>
    /// Waiters are kept in arrival order. Dispatch scans all of them, and on equal scores the
    /// earliest wins because only a strictly higher score replaces the best.
    /// </summary>
    readonly List<Waiter> queue = new List<Waiter>();
    readonly System.Diagnostics.Stopwatch clock = System.Diagnostics.Stopwatch.StartNew();

    /// <summary>
    /// Sizes are clamped to at least one slot, so a zero or negative size still admits one holder.
    /// </summary>
    internal PriorityGate(int slots) { capacity = free = Math.Max(1, slots); }

    internal int Capacity { get { lock (sync) return capacity; } }
    internal int Waiting { get { lock (sync) return queue.Count; } }
    internal int InUse { get { lock (sync) return capacity - free; } }

    internal void Resize(int slots)
    {
        // Example: with capacity 4, all held, Resize(2) makes free -2. Two releases bring it back
        // to 0, and only the third admits a waiter.
        lock (sync) { slots = Math.Max(1, slots); free += slots - capacity; capacity = slots; Dispatch(); }
    }

    internal Ticket Acquire(int priority, CancellationToken ct)
    {
        Waiter waiter;
        lock (sync) {
            ct.ThrowIfCancellationRequested();
            // The fast path is taken only when nobody is queued, so a newcomer never overtakes a
            // waiter already in line.
            if (free > 0 && queue.Count == 0) { free--; return new Ticket(this); }
            waiter = new Waiter { Priority = priority, Since = clock.ElapsedMilliseconds };
            queue.Add(waiter);
        }
        // Blocks outside the lock until Dispatch grants a permit or the token cancels.
        try {
            waiter.Signal.Wait(ct);
        } catch (OperationCanceledException) {
            lock (sync) {
                // A grant that raced the cancellation must be handed straight back,
                // otherwise the permit is lost and the gate pins slots forever.
                if (waiter.Granted) { free++; Dispatch(); } else queue.Remove(waiter);
            }
            throw;
        }
        return new Ticket(this);
    }

    /// <summary>
    /// Reached through Ticket.Dispose; the freed permit goes straight to the best-scoring waiter if
    /// there is one.
    /// </summary>
    void Release() { lock (sync) { free++; Dispatch(); } }

    void Dispatch()
    {
        while (free > 0 && queue.Count > 0) {
            long now = clock.ElapsedMilliseconds;
            Waiter best = null; double bestScore = double.MinValue;
            foreach (Waiter w in queue) {
                // Aging example: a Background waiter (10) gains 40 points in 200 s, after which it
                // outranks every User waiter (50) that queued later.
                double score = w.Priority + (now - w.Since) / 5000.0;
                if (score > bestScore) { best = w; bestScore = score; }
            }
            // The grant is recorded under the lock before Signal.Set, which is what the
            // cancellation path in Acquire checks.
            queue.Remove(best);
            free--;
            best.Granted = true;
            best.Signal.Set();
        }
    }

    internal sealed class Ticket : IDisposable
    {
        PriorityGate gate;
        internal Ticket(PriorityGate g) { gate = g; }
        public void Dispose()
        {
            // Exchange makes Dispose idempotent: a second call finds null and releases nothing.
            var g = Interlocked.Exchange(ref gate, null);
            if (g != null) g.Release();
        }
    }
}

// Per-instance serialisation plus a global operation budget. Work on different
// instances therefore runs side by side (up to the budget), while two operations on
// the SAME instance can never interleave. Higher priorities are served first in
// both queues.
sealed class Scheduler
{
    /// <summary>
    /// Priority values for both gates. The 40-point gap between User and Background is closed after
    /// 200 s of waiting, and the 90-point gap to Hub after 450 s.
    /// </summary>
    internal const int Hub        = 100;
    internal const int User       = 50;
    internal const int Background = 10;

    internal readonly PriorityGate Operations, Transfers;
    internal Scheduler(int operations, int transfers)
    {
        Operations = new PriorityGate(operations);
        Transfers  = new PriorityGate(transfers);
    }

    /// <summary>
    /// Shared instance allowing two concurrent operations and four concurrent transfers.
    /// </summary>
    internal static readonly Scheduler Default = new Scheduler(2, 4);

    readonly object   sync  = new object();
    /// <summary>
    /// One single-slot gate per lane key, compared ordinally, so keys differing only in case get
    /// separate lanes.
    /// </summary>
    readonly Dictionary<string, PriorityGate> lanes = new Dictionary<string, PriorityGate>(StringComparer.Ordinal);

    internal Lease Begin(string lane, int priority, CancellationToken ct)
    {
        PriorityGate serial;
        lock (sync) {
            // Lookup and creation share the lock, so two callers for a new lane receive the same
            // gate.
            if (!lanes.TryGetValue(lane, out serial)) { serial = new PriorityGate(1); lanes[lane] = serial; }
        }
        // Serialise within the instance first, so a waiting operation does not hold
        // a global slot that other instances could have used.
        PriorityGate.Ticket a = serial.Acquire(priority, ct), b;
        // If the global wait is cancelled or fails, the lane ticket is released so the instance is
        // not left blocked.
        try { b = Operations.Acquire(priority, ct); }
        catch { a.Dispose(); throw; }
        return new Lease(a, b);
    }

    // True when nothing is running and nothing is waiting.
    internal bool Idle { get { return Operations.InUse == 0 && Operations.Waiting == 0; } }

    /// <summary>
    /// Transfers use their own gate, so a held Lease does not count against the transfer limit.
    /// </summary>
    internal PriorityGate.Ticket Transfer(int priority, CancellationToken ct)
    {
        return Transfers.Acquire(priority, ct);
    }

    internal sealed class Lease : IDisposable
    {
        readonly PriorityGate.Ticket lane, slot;
        internal Lease(PriorityGate.Ticket l, PriorityGate.Ticket s) { lane = l; slot = s; }
        /// <summary>
        /// Releases in reverse order of acquisition: the global slot first, then the lane.
        /// </summary>
        public void Dispose() { slot.Dispose(); lane.Dispose(); }
    }
}
// How much work a launch is allowed to skip.
//
// Trusting a remembered, unchanged file between full checks is an explicit
// trade-off: every file of every snapshot is re-verified at least once in seven
// days, and a changed manifest or file size always re-verifies at once.
static class Integrity
{
    /// <summary>
    /// Files of at most this size are hashed on every check regardless of the snapshot.
    /// </summary>
    internal const long SmallFile = 1 * 1024 * 1024;
    internal const int  FullEveryDays = 7;
    /// <summary>
    /// Window in which an unchanged fingerprint lets Verify skip reading every file.
    /// </summary>
    internal const int  SessionMinutes = 10;

    // Files with these extensions are never trusted from memory: everything that
    // runs must always be proven.
    internal static readonly string[] CodeExtensions = {
        ".exe", ".dll", ".pyd", ".asi", ".m3d", ".flt", ".py", ".pyc", ".pyo",
        ".bat", ".cmd", ".com", ".scr", ".ps1", ".vbs", ".js", ".lua", ".sys",
        ".ocx"
    };

    /// <summary>
    /// Compares the lowercased extension, so "GAME.DLL" counts as code and a name without an
    /// extension never does.
    /// </summary>
    internal static bool IsCode(string path) { return Array.Exists(CodeExtensions, e => e == Path.GetExtension(path).ToLowerInvariant()); }

    /// <summary>
    /// First line of saved snapshot data; Load rejects data that does not start with it.
    /// </summary>
    const string Magic = "OL2-VERIFIED 1";

    // Hashing reads 128 KiB at a time and polls cancellation every chunk.
    const int HashChunk = 128 * 1024;

    /// <summary>
    /// Size and UTC write-time ticks of a file as last seen; -1 in both means the file was missing.
    /// </summary>
    internal sealed class Stamp { internal long Size, Ticks; }

    internal sealed class Snapshot
    {
        /// <summary>
        /// Keyed by relative path, case-insensitively.
        /// </summary>
        internal readonly Dictionary<string, Stamp> Files = new Dictionary<string, Stamp>(StringComparer.OrdinalIgnoreCase);
        internal int Spot;                       // rotates the one remembered file re-hashed per check
        internal string ManifestSha = "";        // which manifest these hashes belong to
        internal DateTime FullAt = DateTime.MinValue;  // last run where EVERYTHING was hashed
        internal DateTime SessionAt = DateTime.MinValue;
        internal string Fingerprint = "";        // size and write time of the code files at the last check
    }

    /// <summary>
    /// Ok stays false unless Verify reaches its end. Failed holds the first bad path, or the reason
    /// no check ran.
    /// </summary>
    internal struct Result
    {
        internal bool Ok;
        internal string Mode;
        internal string Failed;
        internal int Hashed;
        internal int Compared;

        public override string ToString()
        {
            return Mode + (Ok ? " ok" : " FAILED " + Failed) + " hashed=" + Hashed + " compared=" + Compared;
        }
    }

    /// <summary>
    /// Returns the SHA-256 as 64 lowercase hex digits. Verify compares it with the manifest value
    /// by plain string equality, so the manifest must use the same form.
    /// </summary>
    static string HashFile(string path, CancellationToken ct)
    {
        using (FileStream stream = File.OpenRead(path))
        using (SHA256 sha = SHA256.Create()) {
            byte[] buffer = new byte[HashChunk];
            int read;
            while ((read = stream.Read(buffer, 0, buffer.Length)) > 0) {
                ct.ThrowIfCancellationRequested();
                sha.TransformBlock(buffer, 0, read, null, 0);
            }
            // The empty final block completes the hash after all chunks have been fed in.
            sha.TransformFinalBlock(buffer, 0, 0);
            return BitConverter.ToString(sha.Hash).Replace("-", "").ToLowerInvariant();
        }
    }

    /// <summary>
    /// Hashes the path, size and write time of each non-seed code file, in sorted order. Touching,
    /// replacing or deleting any of them changes the result, and a missing file is written as -1.
    /// </summary>
    static string FingerprintOf(string root, IEnumerable<Entry> files)
    {
        StringBuilder sb = new StringBuilder();
        foreach (Entry e in files.Where(x => !x.seed && IsCode(x.path)).OrderBy(x => x.path, StringComparer.OrdinalIgnoreCase)) {
            FileInfo info = new FileInfo(Path.Combine(root, e.path));
            sb.Append(e.path).Append('|').Append(info.Exists ? info.Length : -1L)
              .Append('|').Append(info.Exists ? info.LastWriteTimeUtc.Ticks : -1L).Append('\n');
        }
        using (SHA256 sha = SHA256.Create())
            return Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes(sb.ToString())));
    }

    /// <summary>
    /// Sorting by path means reordering the manifest keeps the same id, while changing the version
    /// or any file's path, hash, size or seed flag changes it.
    /// </summary>
    internal static string Id(Release r)
    {
        StringBuilder sb = new StringBuilder();
        sb.Append(r.version).Append('\n');
        foreach (Entry e in r.files.OrderBy(x => x.path, StringComparer.OrdinalIgnoreCase))
            sb.Append(e.path).Append('|').Append(e.sha256).Append('|').Append(e.size).Append('|').Append(e.seed ? 's' : 'm').Append('\n');
        using (SHA256 sha = SHA256.Create())
            return Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes(sb.ToString())));
    }

    /// <summary>
    /// Builds a snapshot from what is on disk now, without hashing, and marks it fully checked and
    /// session-fresh at the given time.
    /// </summary>
    internal static Snapshot Remember(string root, Release release, DateTime now)
    {
        Snapshot snap = new Snapshot { ManifestSha = Id(release), FullAt = now, SessionAt = now };
        foreach (Entry e in release.files.Where(x => !x.seed)) {
            FileInfo info = new FileInfo(Path.Combine(root, e.path));
            snap.Files[e.path] = new Stamp {
                Size = info.Exists ? info.Length : -1L,
                Ticks = info.Exists ? info.LastWriteTimeUtc.Ticks : -1L
            };
        }
        snap.Fingerprint = FingerprintOf(root, release.files);
        return snap;
    }

    /// <summary>
    /// Writes the magic, full root path, manifest id, FullAt ticks and Spot, then one
    /// size|ticks|path line per file. Fingerprint and SessionAt are not written.
    /// </summary>
    internal static byte[] Save(Snapshot s, string root)
    {
        List<string> lines = new List<string> { Magic, Path.GetFullPath(root), s.ManifestSha, s.FullAt.Ticks.ToString(), s.Spot.ToString() };
        lines.AddRange(s.Files.Select(f => f.Value.Size + "|" + f.Value.Ticks + "|" + f.Key));
        return Encoding.UTF8.GetBytes(string.Join("\n", lines));
    }

    /// <summary>
    /// Data without the magic, or saved for another root folder (compared case-insensitively),
    /// yields null.
    /// </summary>
    internal static Snapshot Load(byte[] data, string root)
    {
        string[] lines = Encoding.UTF8.GetString(data).Split('\n');
        if (lines.Length < 5 || lines[0] != Magic
            || !string.Equals(lines[1], Path.GetFullPath(root), StringComparison.OrdinalIgnoreCase))
            return null;
        // Fingerprint stays empty here, so Verify cannot take the session shortcut with a freshly
        // loaded snapshot until one check has succeeded.
        Snapshot snap = new Snapshot {
            ManifestSha = lines[2],
            FullAt = new DateTime(long.Parse(lines[3]), DateTimeKind.Utc),
            Spot = Math.Max(0, int.Parse(lines[4]))
        };
        foreach (string line in lines.Skip(5)) {
            // Splitting into at most three parts keeps any '|' inside the path, because the path
            // is the last field.
            string[] parts = line.Split(new[] { '|' }, 3);
            snap.Files[parts[2]] = new Stamp { Size = long.Parse(parts[0]), Ticks = long.Parse(parts[1]) };
        }
        return snap;
    }

    /// <summary>
    /// Checks the installed release against the manifest and updates snap in place; the caller
    /// persists it with Save.
    /// </summary>
    internal static Result Verify(string root, Release release, Snapshot snap, bool allowSession, DateTime now,
        CancellationToken ct, Action<string, int> reading = null)
    {
        Result result = new Result { Mode = "quick" };
        // A missing snapshot, or one from another manifest, fails at once without reading any
        // file.
        if (snap == null || snap.ManifestSha != Id(release)) {
            result.Failed = "no verified snapshot for this manifest";
            return result;
        }

        // A clock that went backwards counts as overdue.
        bool full = snap.FullAt == DateTime.MinValue
            || (now - snap.FullAt).TotalDays >= FullEveryDays
            || (now - snap.FullAt).TotalDays < 0;
        // Computed once and stored only on success, so the next session check compares against the
        // state at the last passing check.
        string print = FingerprintOf(root, release.files);

        // Session shortcut: no full check is due, the caller allows it, the code files are
        // unchanged, and the last success was under ten minutes ago. It reads no file contents.
        if (!full && allowSession && print == snap.Fingerprint && now >= snap.SessionAt
            && (now - snap.SessionAt).TotalMinutes < SessionMinutes) {
            result.Mode = "session";
            result.Ok = true;
            return result;
        }

        // Example: if FullAt is eight days ago, every file is hashed. At three days, only changed,
        // code or small files are hashed, plus one rotated remembered file.
        result.Mode = full ? "full" : "quick";
        List<Entry> remembered = new List<Entry>();
        int index = 0;
        foreach (Entry e in release.files.Where(x => !x.seed)) {
            ct.ThrowIfCancellationRequested();
            int percent = 100 * index++ / release.files.Length;
            FileInfo info = new FileInfo(Path.Combine(root, e.path));
            // A missing file or a size mismatch fails immediately, without hashing.
            if (!info.Exists || info.Length != e.size) {
                result.Failed = e.path;
                return result;
            }
            Stamp stamp;
            // A file counts as changed when it has no stamp or its size or write time differs from
            // the stamp.
            bool changed = !snap.Files.TryGetValue(e.path, out stamp)
                || stamp.Size != info.Length || stamp.Ticks != info.LastWriteTimeUtc.Ticks;
            // Only large, unchanged, non-code files are trusted from the snapshot in a quick
            // check.
            if (full || changed || IsCode(e.path) || e.size <= SmallFile) {
                result.Hashed++;
                if (reading != null) reading(e.path, percent);
                if (HashFile(info.FullName, ct) != e.sha256) {
                    result.Failed = e.path;
                    return result;
                }
                // The fresh stamp lets the next quick check trust this file.
                snap.Files[e.path] = new Stamp { Size = info.Length, Ticks = info.LastWriteTimeUtc.Ticks };
            } else {
                result.Compared++;
                remembered.Add(e);
            }
        }

        // One remembered file is still hashed per check, in rotation.
        if (remembered.Count > 0) {
            // Rotation example: with 3 remembered files and Spot 7, index 1 is hashed and Spot
            // becomes 8, so successive checks cycle through the list.
            Entry spot = remembered[snap.Spot++ % remembered.Count];
            result.Hashed++;
            if (reading != null) reading(spot.path, 99);
            if (HashFile(Path.Combine(root, spot.path), ct) != spot.sha256) {
                result.Failed = spot.path;
                return result;
            }
        }

        // Fingerprint, SessionAt and FullAt advance only here. After a failure, the stamps of
        // files hashed before it remain updated.
        result.Ok = true;
        snap.Fingerprint = print;
        snap.SessionAt = now;
        if (full) snap.FullAt = now;
        return result;
    }
}

// Rotating diagnostic log. Personal paths, the user name and secrets are redacted
// before anything is written or exported.
static class HubLog
{
    /// <summary>
    /// Size above which Rotate moves the current file aside before the next append.
    /// </summary>
    internal const long MaxBytes = 1024 * 1024;
    /// <summary>
    /// Total files kept: the current log plus .1, .2 and .3.
    /// </summary>
    internal const int  Keep = 4;

    internal enum Level { Error = 0, Warn = 1, Info = 2, Debug = 3 }

    /// <summary>
    /// Six hex characters drawn once per process and written on every line, so the lines of one run
    /// can be grouped.
    /// </summary>
    internal static readonly string Session = Guid.NewGuid().ToString("N").Substring(0, 6);
    /// <summary>
    /// Read once at startup; an unset or unrecognised value means Info.
    /// </summary>
    internal static Level Threshold = Parse(Environment.GetEnvironmentVariable("JALLEREN_LOG"));
    static readonly object sync = new object();

    static Level Parse(string value)
    {
        switch ((value ?? "").Trim().ToLowerInvariant()) {
            case "debug": return Level.Debug;
            case "warn":  return Level.Warn;
            case "error": return Level.Error;
            default:      return Level.Info;
        }
    }

    internal static string Redact(string text)
    {
        if (string.IsNullOrEmpty(text)) return text;
        string s = text;
        // Failures while reading the environment or Registry.Root are ignored, so the secret
        // patterns below still run.
        try {
            string profile = Environment.GetEnvironmentVariable("USERPROFILE") ?? Environment.GetEnvironmentVariable("HOME");
            string root = Registry.Root;
            // The hub root is replaced before the profile, so a root inside the profile becomes
            // %HUB%. The length guards stop very short values, such as a drive root, from matching
            // everywhere.
            if (!string.IsNullOrEmpty(root) && root.Length > 3)
                s = s.Replace(root.TrimEnd('\\', '/'), "%HUB%");
            if (!string.IsNullOrEmpty(profile) && profile.Length > 3)
                s = s.Replace(profile, "%USERPROFILE%");
            string user = Environment.UserName;
            // The user name is replaced only as a whole path segment between slashes,
            // case-insensitively, so the same word in ordinary text is kept.
            if (!string.IsNullOrEmpty(user) && user.Length > 2)
                s = Regex.Replace(s, @"(?<=[\\/])" + Regex.Escape(user) + @"(?=[\\/])", "<user>", RegexOptions.IgnoreCase);
        } catch (Exception) {
        }
        // Example: "Token: abc123" becomes "Token=<redacted>"; the value ends at the first
        // whitespace.
        s = Regex.Replace(s, @"(?i)(authorization|cookie|token|password|passwd|secret|private)\s*[:=]\s*\S+", "$1=<redacted>");
        s = Regex.Replace(s, "<RSAKeyValue>.*?</RSAKeyValue>", "<RSAKeyValue redacted>", RegexOptions.Singleline);
        s = Regex.Replace(s, "-----BEGIN [A-Z ]*PRIVATE KEY-----.*?-----END [A-Z ]*PRIVATE KEY-----", "<private key redacted>", RegexOptions.Singleline);
        // Any unbroken run of 120 or more base64 characters is treated as key material.
        s = Regex.Replace(s, @"\b[A-Za-z0-9+/]{120,}={0,2}\b", "<base64 redacted>");
        return s;
    }

    static string Clean(string s)
    {
        // Line breaks become a space or a visible marker, so one message always occupies one log
        // line.
        return Redact((s ?? "").Replace("\r", " ").Replace("\n", " ⏎ "));
    }

    internal static void Write(string path, Level level, string who, string message)
    {
        // Levels are compared by value, so a threshold of Info keeps Error, Warn and Info and
        // drops Debug.
        if (level > Threshold) return;
        // I/O, access, argument and not-supported errors are swallowed, so a failing log write
        // does not throw for those types.
        try {
            // Line shape: UTC timestamp, level padded to five characters, caller name or "-",
            // session id, then the cleaned message.
            string line = DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'") + "  "
                + level.ToString().ToUpperInvariant().PadRight(5) + " " + (who ?? "-")
                + "  s=" + Session + "  " + Clean(message) + Environment.NewLine;
            // Directory creation, rotation and append share one lock, so threads of this process
            // cannot rotate a file another thread is appending to.
            lock (sync) {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
                Rotate(path);
                File.AppendAllText(path, line, new UTF8Encoding(false));
            }
        } catch (IOException) {
        } catch (UnauthorizedAccessException) {
        } catch (ArgumentException) {
        } catch (NotSupportedException) {
        }
    }

    /// <summary>
    /// Trace with Keep 4: delete .3, move .2 to .3 and .1 to .2, then move the current file to .1;
    /// the next append starts a new file.
    /// </summary>
    static void Rotate(string path)
    {
        FileInfo info = new FileInfo(path);
        if (!info.Exists || info.Length <= MaxBytes) return;
        string oldest = path + "." + (Keep - 1);
        if (File.Exists(oldest)) File.Delete(oldest);
        for (int i = Keep - 2; i >= 1; i--) {
            string from = path + "." + i;
            if (File.Exists(from)) File.Move(from, path + "." + (i + 1));
        }
        File.Move(path, path + ".1");
    }

    internal static IEnumerable<string> Tail(string path, int lines)
    {
        List<string> all = new List<string>();
        // Reads the previous file first, so lines stay in chronological order across one rotation.
        foreach (string file in new[] { path + ".1", path }) {
            try {
                if (File.Exists(file)) all.AddRange(File.ReadAllLines(file, Encoding.UTF8));
            } catch (IOException) {
            } catch (UnauthorizedAccessException) {
            }
        }
        // Returns the last lines entries, redacted again on the way out; zero or negative lines
        // gives an empty result.
        return all.Skip(Math.Max(0, all.Count - lines)).Select(Redact);
    }

    internal static string Export(string header, IEnumerable<KeyValuePair<string, IEnumerable<string>>> sections, int maxBytes)
    {
        StringBuilder sb = new StringBuilder();
        sb.AppendLine("OldLegend2 diagnostic  (personal paths and secrets are redacted; no files or keys are included)");
        sb.AppendLine(Redact(header));
        sb.AppendLine("session " + Session);
        sb.AppendLine();
        foreach (KeyValuePair<string, IEnumerable<string>> section in sections) {
            sb.AppendLine("=== " + section.Key + " ===");
            foreach (string line in section.Value) sb.AppendLine(line);
            sb.AppendLine();
            // The size check runs after each whole section. The text is then cut to maxBytes
            // characters plus the marker, and later sections are dropped.
            if (sb.Length > maxBytes) {
                sb.Length = maxBytes;
                sb.AppendLine().AppendLine("[truncated]");
                break;
            }
        }
        return sb.ToString();
    }
}

/// <summary>
/// One news item. Content.Validate bounds its text lengths and requires art to name one of the
/// known slide images.
/// </summary>
internal class Article
{
    public string title, body, type, date, art, url;
}

internal class Content
{
    /// <summary>
    /// Validate requires revision to be positive and both minimums to be non-negative.
    /// </summary>
    public long revision, minimumHub, minimumGame;
    public string status, tagline, message;
    public bool enabled;
    // 0 means the notice never expires.
    public long expires;
    // Remote maintenance control.
    public bool launchBlocked, distributionPaused;
    // An expired notice must drop back to "no message", never keep ringing.
    internal bool Expired
    {
        // Example: expires 1000, local time 990 and Skew 20 give 1010, so the notice counts as
        // expired.
        get { return expires > 0 && DateTimeOffset.UtcNow.ToUnixTimeSeconds() + LiveStatus.Skew > expires; }
    }

    public bool urgent;
    public string[] slides;
    public Article[] news;
    public Dictionary<string, string> links;

    // An expired online, offline or maintenance notice reads as "unknown", so
    // "offline" can never take the game down after its own window has closed.
    internal string EffectiveStatus
    {
        // Only online, offline and maintenance fall back to unknown; coming_soon, development and
        // unknown are returned as they are.
        get { return Expired && (status == "online" || status == "offline" || status == "maintenance") ? "unknown" : status; }
    }

    // Block only while the notice is actually in force. A stale flag must not lock
    // players out forever.
    internal bool LaunchBlocked { get { return !Expired && launchBlocked; } }
    internal bool DistributionPaused { get { return !Expired && distributionPaused; } }

    /// <summary>
    /// An expired notice yields no message text.
    /// </summary>
    internal string Message { get { return Expired ? null : message; } }
    internal string Status { get { return Describe(EffectiveStatus); } }

    // Display names are Romanian, as is the surrounding UI.
    internal static string Describe(string status)
    {
        switch (status) {
            case "online":      return "Online";
            case "offline":     return "Offline";
            case "maintenance": return "Mentenanță";
            case "coming_soon": return "În curând";
            case "development": return "În dezvoltare";
            // Also covers unknown and any unlisted value.
            default:           return "Status indisponibil";
        }
    }

    // Enforce, BEFORE rendering, the limits on remotely controlled content.
    public void Validate()
    {
        // Each Patch.Require pairs a condition with the Romanian message for when it does not
        // hold. Status must be one of six known values.
        Patch.Require(revision > 0 && minimumHub >= 0 && minimumGame >= 0 && new[] {
            "online", "offline", "maintenance", "coming_soon", "development", "unknown" }.Contains(status),
            "Stare invalidă.");
        Patch.Require(tagline != null && tagline.Length <= 90 && slides != null && slides.Length > 0 && slides.Length <= 12
            && news != null && news.Length <= 50 && links != null && links.Count <= 25, "Conținut invalid.");
        // The message may be absent. If present, it must be at most 200 characters, with no angle
        // brackets and no control characters other than tab and line feed.
        Patch.Require(expires >= 0 && (message == null || message.Length <= 200
            && !Regex.IsMatch(message, @"[\x00-\x08\x0B-\x1F<>]")), "Mesaj invalid.");
        // Slides and article art may only name these seven images.
        string[] shots = { "village", "court", "falcon", "dragon", "ice", "storm", "imperial" };
        foreach (string shot in slides) Patch.Require(shots.Contains(shot), "Imagine necunoscută.");
        foreach (Article p in news) {
            // An article's date may be null; its url, when present, goes through Registry.Web like
            // every link value.
            Patch.Require(p != null && shots.Contains(p.art) && p.title != null && p.title.Length <= 100
                && p.type != null && p.type.Length <= 22 && (p.date ?? "").Length <= 16
                && p.body != null && p.body.Length <= 8000, "Articol invalid.");
            if (!string.IsNullOrEmpty(p.url)) Registry.Web(p.url);
        }
        foreach (KeyValuePair<string, string> link in links) {
            // Link labels are limited to 32 characters, and at most 25 links pass the earlier
            // check.
            Patch.Require(link.Key.Length <= 32, "Etichetă prea lungă.");
            Registry.Web(link.Value);
        }
    }
}

internal class LiveStatus
{
    public string status;
    /// <summary>
    /// Nullable, so an absent player count stays distinct from zero.
    /// </summary>
    public int? players;
    /// <summary>
    /// Unix seconds, checked by Fresh with Skew applied: a sample 50 s old is fresh, one 95 s old
    /// is stale, and one up to 10 s in the future is still accepted.
    /// </summary>
    public long sampledAt;
    // Seconds added to the local clock when comparing against server times.
    internal static long Skew;
    // The sample is taken asynchronously and a launch may verify only seconds later: refuse
    // anything already stale rather than let an old success launch.
    internal bool Fresh { get { long age = DateTimeOffset.UtcNow.ToUnixTimeSeconds() + Skew - sampledAt; return age >= -10 && age <= 90; } }
}
