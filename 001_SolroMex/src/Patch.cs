/*
 * Keeps an installed client tree under home\Client in line with an RSA-signed release list, with
 * its state and journals under home\.patch. Sync is the main path. It loads the signed history and
 * fetches the list through a caller-supplied Download delegate, or replays a locally kept record
 * when offline. It checks the list with Decode, hashes local files, and stages missing objects by
 * hash in .patch\incoming. It then writes a pending journal pair and a version floor, moves
 * blocking files aside, and installs each file through commit.tmp before writing installed.bin and
 * deleting the journals. DirectoryLease pins every directory from home down to a target so none
 * can become a link while files move. The last helpers write language and display settings.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using Microsoft.Win32.SafeHandles;

public static class Patch {
	/// <summary>
	/// Uses the same 8 MiB bound as ManifestLimit, so a list that passes Decode's size check is not
	/// rejected by the serializer's default length limit.
	/// </summary>
	public static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = 8 * 1024 * 1024 };
	public const int ManifestLimit = 8 * 1024 * 1024;
	/// <summary>
	/// Fetch uses this value for the wait until a response arrives, and StallTimeoutMs for each
	/// read on the body; both are fields rather than constants, so they can be adjusted at run
	/// time.
	/// </summary>
	internal static int ConnectTimeoutMs = 15000;
	internal static int StallTimeoutMs = 30000;
	/// <summary>
	/// NewRequest only raises the host's connection limit to this value, so up to eight parallel
	/// download workers are not held back by the framework's low default per host.
	/// </summary>
	internal const int ConnectionsPerHost = 16;
	/// <summary>
	/// Set by Fetch when a server answers a resumed request with the whole body; because it is
	/// thread-static, each parallel download worker sees only its own value.
	/// </summary>
	[ThreadStatic] internal static bool RangeIgnoredFlag;

	/// <summary>
	/// Returns the SHA-256 of the stream from its current position as 64 lowercase hex digits, the
	/// same form Decode requires for every entry.
	/// </summary>
	public static string Hash(Stream input) {
		using (SHA256 digest = SHA256.Create())
			return BitConverter.ToString(digest.ComputeHash(input)).Replace("-", "").ToLowerInvariant();
	}
	/// <summary>
	/// Without a progress callback this is simply Hash. Otherwise it hashes in 128 KiB blocks,
	/// checks cancellation per block and reports position/length as a percent only when it changes.
	/// An empty stream skips the loop, so there is no division by zero, and it reports 100 once.
	/// Callers rewind the stream first, because progress is measured from the absolute position.
	/// </summary>
	static string HashFile(Stream input, Action<int> progress, CancellationToken cancel) {
		if (progress == null) return Hash(input);
		int reported = -1, read; byte[] buffer = new byte[128 * 1024];
		using (SHA256 digest = SHA256.Create()) {
			while ((read = input.Read(buffer, 0, buffer.Length)) > 0) {
				cancel.ThrowIfCancellationRequested();
				digest.TransformBlock(buffer, 0, read, null, 0);
				int percent = (int)(100.0 * input.Position / input.Length);
				if (reported != percent) { progress(percent); reported = percent; }
			}
			digest.TransformFinalBlock(buffer, 0, 0);
			if (reported != 100) progress(100);
			return BitConverter.ToString(digest.Hash).Replace("-", "").ToLowerInvariant();
		}
	}
	/// <summary>
	/// Every validation failure becomes an InvalidDataException; ReadEvidence and the install loop
	/// in Sync catch exactly this type to tell bad data apart from I/O errors.
	/// </summary>
	public static void Require(bool ok, string message) { if (!ok) throw new InvalidDataException(message); }
	/// <summary>
	/// Walks from the full path up to the drive root and rejects any existing component that is a
	/// reparse point (symbolic link or junction). Missing components are skipped, so a path that is
	/// about to be created can be checked too. Example: C:\G\Client\a.dll checks a.dll, Client, G,
	/// then C:\.
	/// </summary>
	public static void Plain(string full) {
		for (string path = Path.GetFullPath(full); path != null; path = Path.GetDirectoryName(path)) {
			try { Require((File.GetAttributes(path) & FileAttributes.ReparsePoint) == 0, "Legătură de directoare sau fișiere nepermisă."); }
			catch (FileNotFoundException) { } catch (DirectoryNotFoundException) { }
		}
	}
	/// <summary>
	/// Accepts only '/'-separated segments of letters, digits, space, underscore, parentheses, dot,
	/// plus and hyphen. No segment may end in a dot or a space, or be a reserved device name such
	/// as con or com1, with or without an extension. So "." and ".." fail, and "a//b" fails on its
	/// empty segment. Example: "data/locale.cfg" under root R gives R\data\locale.cfg, which is
	/// then checked with Plain.
	/// </summary>
	public static string Target(string root, string relative) {
		Require(!string.IsNullOrEmpty(relative), "Cale lipsă.");
		foreach (string part in relative.Split('/'))
			Require(Regex.IsMatch(part, @"^[\p{L}\p{N}_(). +\-]+$") && !part.EndsWith(".") && !part.EndsWith(" ")
				&& !Regex.IsMatch(part, @"^(con|prn|aux|nul|com[1-9¹²³]|lpt[1-9¹²³]) *(\.|$)", RegexOptions.IgnoreCase), "Cale nepermisă: " + relative);
		string full = Path.Combine(root, relative.Replace('/', Path.DirectorySeparatorChar));
		Plain(full);
		return full;
	}
	/// <summary>
	/// Mirrors the native attribute-and-tag record: the attribute flags first, then the reparse
	/// tag, read by GetFileInformationByHandleEx below.
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	struct AttributeTag { internal uint attributes, tag; }
	[DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
	static extern SafeFileHandle CreateFile(string name, uint access, uint share, IntPtr security, uint creation, uint flags, IntPtr template);
	[DllImport("kernel32.dll", SetLastError = true)]
	static extern bool GetFileInformationByHandleEx(SafeFileHandle handle, int kind, out AttributeTag info, uint size);
	/// <summary>
	/// Holds one open handle per directory from home down to a target until disposed. Each open
	/// omits delete sharing, so while the lease lasts other opens that need delete access to those
	/// directories, such as a rename, are refused.
	/// </summary>
	sealed class DirectoryLease : IDisposable {
		readonly List<SafeFileHandle> handles = new List<SafeFileHandle>();
		/// <summary>
		/// Pushes each directory from the target up to, but not including, home, then home itself.
		/// The stack therefore yields home first and walks downward. Example: home C:\G and target
		/// C:\G\.patch\incoming are opened as C:\G, C:\G\.patch, C:\G\.patch\incoming. With create
		/// set, missing levels are created just before they are opened.
		/// </summary>
		internal DirectoryLease(string home, string directory, bool create) {
			try {
				string root = Path.GetFullPath(home);
				// Trims a trailing separator except at a drive root, so "C:\G\" compares equal to
				// the cursor "C:\G" while "C:\" stays intact.
				if (root.Length > Path.GetPathRoot(root).Length) root = root.TrimEnd(Path.DirectorySeparatorChar);
				Stack<string> ordered = new Stack<string>();
				string cursor = Path.GetFullPath(directory);
				if (cursor.Length > Path.GetPathRoot(cursor).Length) cursor = cursor.TrimEnd(Path.DirectorySeparatorChar);
				for (; !string.Equals(cursor, root, StringComparison.OrdinalIgnoreCase);
					cursor = Path.GetDirectoryName(cursor)) {
					// The TrimEnd keeps a drive-root home such as "C:\" from becoming "C:\\". A
					// target outside home fails here before GetDirectoryName could run past the
					// drive root.
					Require(cursor != null && cursor.StartsWith(root.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase), "Director în afara instalării.");
					ordered.Push(cursor);
				}
				ordered.Push(root);
				foreach (string path in ordered) {
					if (create && !Directory.Exists(path)) Directory.CreateDirectory(path);
					// Without kernel32 (Mono off Windows) the same directory-only check reads the attributes.
					if (Environment.OSVersion.Platform != PlatformID.Win32NT) { Require((File.GetAttributes(path) & (FileAttributes.Directory | FileAttributes.ReparsePoint)) == FileAttributes.Directory, "Director nesigur sau schimbat: " + path); continue; }
					// OPEN_REPARSE_POINT opens a link itself instead of following it, so the
					// attribute check below sees what actually sits at the path.
					SafeFileHandle handle = CreateFile(path, 0x80 /* READ_ATTRIBUTES */, 3, IntPtr.Zero,
						3 /* OPEN_EXISTING */, 0x02000000 /* BACKUP_SEMANTICS */ | 0x00200000 /* OPEN_REPARSE_POINT */, IntPtr.Zero);
					if (handle.IsInvalid) {
						int error = Marshal.GetLastWin32Error();
						handle.Dispose();
						throw new IOException("Director inaccesibil: " + path, new Win32Exception(error));
					}
					handles.Add(handle);
					AttributeTag tag;
					// Mask 0x410 keeps the directory and reparse-point bits, and the result must
					// be directory alone; a path replaced by a file or a link after Plain ran
					// fails here.
					Require(GetFileInformationByHandleEx(handle, 9 /* FileAttributeTagInfo */, out tag, (uint)Marshal.SizeOf(typeof(AttributeTag))) &&
						(tag.attributes & 0x410) == 0x10, "Director nesigur sau schimbat: " + path);
				}
			} catch { Dispose(); throw; }
		}
		public void Dispose() { foreach (SafeFileHandle handle in handles) handle.Dispose(); }
	}
	/// <summary>
	/// Plans the clearing of local entries that sit where the new release puts files. old holds the
	/// absolute paths of files earlier releases may retire, and only those may be moved aside.
	/// Anything else in the way aborts the update before anything is downloaded.
	/// </summary>
	sealed class LayoutPlan {
		internal readonly HashSet<string> old;
		internal readonly HashSet<string> files = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
		internal readonly HashSet<string> dirs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
		internal LayoutPlan(HashSet<string> old) {
			this.old = old;
		}
		/// <summary>
		/// A file standing where one of dest's parent directories must be is allowed only if it is
		/// a retirable old file. A directory standing at dest itself is checked recursively.
		/// </summary>
		internal void Inspect(string root, string dest) {
			for (string path = Path.GetDirectoryName(dest); !string.Equals(path, root, StringComparison.OrdinalIgnoreCase);
				path = Path.GetDirectoryName(path)) {
				if (File.Exists(path)) { Require(old.Contains(path), "Fișier local protejat în calea actualizării: " + path); files.Add(path); }
			}
			if (Directory.Exists(dest)) InspectDirectory(dest);
		}
		/// <summary>
		/// A directory in the way must contain at least one old file, by path prefix, and every
		/// file below it must be old. Files and directories are recorded for Apply; anything
		/// unknown throws.
		/// </summary>
		void InspectDirectory(string dir) {
			Plain(dir);
			Require(old.Any(path => path.StartsWith(dir + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)),
				"Director local protejat în calea actualizării: " + dir);
			foreach (string path in Directory.EnumerateFileSystemEntries(dir)) {
				Plain(path);
				if (Directory.Exists(path)) InspectDirectory(path);
				else { Require(old.Contains(path), "Păstrați sau mutați fișierul local înainte de actualizare: " + path); files.Add(path); }
			}
			dirs.Add(dir);
		}
		/// <summary>
		/// Must run only after Sync has written the pending journal. Each blocking file is moved,
		/// not deleted, into .patch\displaced, with both parent directories leased across the move.
		/// </summary>
		internal void Apply(string home, string root, string state, Action<string,int> status) {
			foreach (string old in files) {
				string rel = old.Substring(root.Length + 1);
				using (MemoryStream id = new MemoryStream(Encoding.UTF8.GetBytes(rel.ToUpperInvariant())))
				using (DirectoryLease parent = new DirectoryLease(home, Path.GetDirectoryName(old), false))
				using (DirectoryLease displaced = new DirectoryLease(home, Target(state, "displaced"), true)) {
					Patch.Plain(old);
					// The name is SHA-256(upper-cased relative path) + '-' + 32 hex digits, which
					// is exactly the pattern CleanCache deletes from displaced after a successful
					// update.
					string save = Target(state, "displaced/" + Patch.Hash(id) + "-" + Guid.NewGuid().ToString("N"));
					File.Move(old, save);
				}
				status("Migrare fișier · " + rel, 90);
			}
			// Longest path first removes child directories before their parents, so each
			// non-recursive Delete finds its directory already emptied by the file moves above.
			foreach (string dir in dirs.OrderByDescending(d => d.Length)) {
				using (new DirectoryLease(home, Path.GetDirectoryName(dir), false)) { Patch.Plain(dir); Directory.Delete(dir, false); }
				status("Migrare director · " + Path.GetFileName(dir), 90);
			}
		}
	}
	/// <summary>
	/// The key container is ephemeral and not persisted; Decode replaces the initial key with the
	/// public key it loads from XML.
	/// </summary>
	public static RSACryptoServiceProvider Rsa() {
		RSACryptoServiceProvider rsa = new RSACryptoServiceProvider(3072, new CspParameters(24) {
			Flags = CspProviderFlags.CreateEphemeralKey });
		rsa.PersistKeyInCsp = false;
		return rsa;
	}
	/// <summary>
	/// The wire form is one line of base64 signature, a '\n', then the JSON bytes. The signature is
	/// checked over those exact bytes before any parsing. When history is set, a legacy list, one
	/// without an envelope, is also accepted, and FilePolicy.Validate is skipped.
	/// </summary>
	public static Release Decode(byte[] wire, string key, bool history = false) {
		Require(wire.Length <= ManifestLimit, "Manifest prea mare.");
		int nl = Array.IndexOf(wire, (byte)10);
		// The newline must come after at least one byte and within 1024 bytes, so an empty or
		// oversized signature line is rejected before base64 decoding.
		Require(nl > 0 && nl <= 1024, "Manifest invalid.");
		byte[] signature = Convert.FromBase64String(Encoding.ASCII.GetString(wire, 0, nl));
		byte[] json = wire.Skip(nl + 1).ToArray();
		using (RSACryptoServiceProvider rsa = Rsa()) {
			rsa.FromXmlString(key);
			Require(rsa.VerifyData(json, "SHA256", signature), "Semnătura actualizării este invalidă.");
		}
		string text = Encoding.UTF8.GetString(json);
		ReleaseEnvelope envelope = Json.Deserialize<ReleaseEnvelope>(text);
		Require(envelope != null, "Manifest lipsă.");
		// A legacy list is one whose JSON lacks both a format number and a release field; it is
		// then parsed again as a bare Release.
		bool legacy = envelope.format == 0 && envelope.release == null;
		Require(envelope.format == 2 || (history && legacy), "Format de manifest incompatibil. Migrați launcherul și canalul.");
		Release release = legacy ? Json.Deserialize<Release>(text) : envelope.release;
		Require(release != null && release.version > 0 && release.files != null && release.files.Length > 0, "Versiune invalidă.");
		// Paths must be unique ignoring case, and each hash must be 64 lowercase hex digits,
		// because staged objects are named by that hash and hashes are compared as plain strings.
		HashSet<string> paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
		foreach (Entry f in release.files)
			Require(f != null && f.path != null && paths.Add(f.path) && f.size >= 0 &&
				Regex.IsMatch(f.sha256 ?? "", "^[a-f0-9]{64}$"), "Listă de fișiere invalidă.");
		Require(paths.Contains(release.game) && release.game.EndsWith(".exe", StringComparison.OrdinalIgnoreCase), "Executabilul lipsește din manifest.");
		release.legacy = legacy;
		if (!history) FilePolicy.Validate(release);
		return release;
	}
	internal static HttpWebRequest NewRequest(Uri uri) {
		HttpWebRequest request = (HttpWebRequest)WebRequest.Create(uri);
		// Pipelining is disabled, and the per-host limit is only ever raised; the ServicePoint is
		// shared by all requests to the same host.
		request.Pipelined = false;
		if (request.ServicePoint.ConnectionLimit < ConnectionsPerHost)
			request.ServicePoint.ConnectionLimit = ConnectionsPerHost;
		return request;
	}
	/// <summary>
	/// An HTTP Download: it writes the body into dest from dest.Position and resumes with a Range
	/// header when that position is past zero. limit must be the full object size, because the
	/// expected Content-Range is built from it. Progress is reported as the absolute position
	/// offset+n.
	/// </summary>
	public static void Fetch(Uri uri, Stream dest, long limit, CancellationToken cancel, Action<long> progress) {
		HttpWebRequest request = NewRequest(uri);
		long offset = dest.Position;
		if (offset > 0) request.AddRange(offset);
		request.AllowAutoRedirect = false; request.KeepAlive = true;
		request.Timeout = ConnectTimeoutMs; request.ReadWriteTimeout = StallTimeoutMs;
		// Cancellation aborts the in-flight request; the resulting WebException propagates, and
		// Sync's offline fallback ignores it because the token is already cancelled.
		using (cancel.Register(request.Abort))
		using (HttpWebResponse response = (HttpWebResponse)request.GetResponse()) {
			if (response.StatusCode == HttpStatusCode.OK) {
				// A 200 answer to a resumed request means the range was ignored: dest is truncated
				// and filled from zero instead of appending a full body to the partial one.
				if (offset > 0) RangeIgnoredFlag = true;
				dest.SetLength(0); dest.Position = 0; offset = 0;
			} else {
				// Any status other than 200 or 206, or a 206 on a non-resumed request, is treated
				// as a range failure rather than written to dest.
				if (offset <= 0 || response.StatusCode != HttpStatusCode.PartialContent)
					throw new RangeException("Răspuns HTTP neașteptat la reluare.");
				// Example: offset 1000 and limit 5000 must come back as exactly "bytes
				// 1000-4999/5000".
				if (response.Headers["Content-Range"] != "bytes " + offset + "-" + (limit - 1) + "/" + limit)
					throw new RangeException("Interval HTTP invalid.");
			}
			// An unknown length (-1) passes here; the remaining-bytes cap in Copy still bounds the
			// body.
			Require(response.ContentLength <= limit - offset, "Răspuns prea mare.");
			using (Stream source = response.GetResponseStream())
				Copy(source, dest, limit - offset, cancel, progress == null ? null : n => progress(offset + n));
			// When the length is known, the bytes written must equal it. When progress is given
			// (object downloads), the file must also end at exactly limit, whereas the list fetch
			// passes no progress and may be shorter than the limit.
			if ((response.ContentLength >= 0 && dest.Position - offset != response.ContentLength) ||
				(progress != null && dest.Length != limit))
				throw new EndOfStreamException("Transfer incomplet.");
		}
	}
	/// <summary>
	/// Copies until the source ends. The running total uses checked arithmetic, and a block that
	/// would push it past limit is rejected before being written, so dest never receives more than
	/// limit bytes.
	/// </summary>
	public static void Copy(Stream src, Stream dest, long limit, CancellationToken cancel, Action<long> progress) {
		byte[] buffer = new byte[128 * 1024];
		long total = 0;
		for (int read; (read = src.Read(buffer, 0, buffer.Length)) != 0; ) {
			cancel.ThrowIfCancellationRequested();
			total = checked(total + read);
			Require(total <= limit, "Fișier prea mare.");
			dest.Write(buffer, 0, read);
			if (progress != null) progress(total);
		}
	}
	/// <summary>
	/// Contract: write item into output from its current position, write at most limit bytes, and
	/// report absolute positions, as Fetch does. EnsureObject and the progress tally depend on
	/// that.
	/// </summary>
	public delegate void Download(string item, Stream output, long limit, CancellationToken cancel, Action<long> progress);
	/// <summary>
	/// Keeps the signed bytes next to the decoded release, so records can be compared byte for byte
	/// and written back unchanged.
	/// </summary>
	internal sealed class Evidence { internal byte[] wire; internal Release release; }
	/// <summary>
	/// floor is the highest version in any authenticated record. installed is the newest record
	/// from installed.bin. offline is the newest non-legacy pending journal. clean requires
	/// identical installed.bin copies; ready also accepts a missing copy. Both additionally require
	/// no journals and a version file equal to floor.
	/// </summary>
	internal sealed class History {
		internal Evidence offline, installed;
		internal long floor;
		internal bool clean, ready;
		internal readonly List<Evidence> records = new List<Evidence>();
		internal readonly List<string> intents = new List<string>();
	}
	/// <summary>
	/// Keeps each file that matched its entry open for reading, which blocks other writers, until
	/// the install finishes. Streams of files that did not match are closed at once.
	/// </summary>
	sealed class ReadLocks : IDisposable {
		readonly List<FileStream> streams = new List<FileStream>();
		internal bool Match(string path, Entry f, Action<int> progress, CancellationToken cancel) {
			FileStream stream = null;
			try {
				stream = File.OpenRead(path);
				if (stream.Length != f.size || HashFile(stream, progress, cancel) != f.sha256) return false;
				streams.Add(stream); stream = null; return true;
			} catch (FileNotFoundException) { return false; }
			catch (DirectoryNotFoundException) { return false; }
			finally { if (stream != null) stream.Dispose(); }
		}
		public void Dispose() { foreach (FileStream stream in streams) stream.Dispose(); }
	}
	/// <summary>
	/// parallel is clamped to 1–8 workers. onlyNewRelease returns early when nothing changed and
	/// forbids falling back to the floor record. allowOffline enables replay of a local record when
	/// the server is unreachable.
	/// </summary>
	public static Release Sync(string home, string key, Download get, CancellationToken cancel,
			Action<string,int> status, Action<int> fileProgress = null, Func<long> availableSpace = null, bool onlyNewRelease = false, Action<long,long> transfer = null, bool allowOffline = true,
			string config = "config.exe", int parallel = 1) {
		home = Path.GetFullPath(home);
		string root = Path.Combine(home, "Client"), state = Path.Combine(home, ".patch");
		if (availableSpace == null) {
			DriveInfo drive = new DriveInfo(Path.GetPathRoot(home));
			availableSpace = () => drive.AvailableFreeSpace;
		}
		// Plain runs before CreateDirectory, so a link planted at .patch is refused instead of
		// being followed.
		Plain(state);
		Directory.CreateDirectory(state);
		using (DirectoryLease stateLease = new DirectoryLease(home, state, false))
		using (FileStream installLock = File.Open(Target(state, "install.lock"), FileMode.OpenOrCreate, FileAccess.Write, FileShare.None)) {
		using (MemoryStream remote = new MemoryStream()) {
		{
			// History is loaded before any network access, both to enable offline replay and to
			// stop early on contradictory or unreadable state.
			History history = LoadHistory(state, key);
			try {
				get(FilePolicy.Manifest, remote, ManifestLimit, cancel, null);
			} catch (Exception ex) {
				// Falls back only when offline replay is allowed, the caller did not cancel, and
				// Unavailable classifies the error as unreachability. An interrupted install's
				// journal is preferred; otherwise, unless onlyNewRelease is set, the non-legacy
				// record at the floor version is used.
				if (!allowOffline || cancel.IsCancellationRequested || !Unavailable(ex)) throw;
				Evidence offline = history.offline;
				if (offline == null && !onlyNewRelease) offline = history.records.FirstOrDefault(e => !e.release.legacy && e.release.version == history.floor);
				if (offline == null) throw;
				remote.SetLength(0); remote.Write(offline.wire, 0, offline.wire.Length);
				status("Reluare din jurnalul semnat local", 0);
			}
			byte[] remoteBytes = remote.ToArray();
			// Replayed bytes pass the same signature check. history=false rejects legacy lists and
			// applies FilePolicy.
			Release release = Decode(remoteBytes, key);
			string installed = Target(state, "installed.bin"), versionPath = Target(state, "version");
			// Versions never go below the highest ever recorded: with floor 12, a list for version
			// 11 throws.
			Require(release.version >= history.floor, "Serverul oferă o versiune anterioară.");
			// Besides the new game and config executables, every game executable named by a
			// recorded release and classed Managed is checked, so an older build still running
			// from Client also blocks the update.
			string[] managed = (new[] { release.game, config })
					.Where(x => !string.IsNullOrEmpty(x))
					.Concat(history.records.Select(e => e.release.game)
						.Where(path => FilePolicy.Classify(path) == FileRole.Managed)).ToArray();
			CheckRunning(root, managed);
			// Nothing changed only if the state is clean and every record holds exactly the
			// fetched bytes; then the file scan is skipped and only the caches are emptied.
			if (onlyNewRelease && history.clean && history.records.All(e =>
					e.wire.SequenceEqual(remoteBytes))) {
				CleanCache(home, state, "displaced", null);
				CleanCache(home, state, "incoming", null);
				return release;
			}
			HashSet<string> live = new HashSet<string>(release.files.Select(f => f.path), StringComparer.OrdinalIgnoreCase);
			HashSet<string> retire = new HashSet<string>(StringComparer.OrdinalIgnoreCase), oldSeeds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
			foreach (Evidence record in history.records) {
				Release r = record.release;
				// One version number signed twice with different bytes is refused rather than
				// installed over the other.
				Require(release.version != r.version || record.wire.SequenceEqual(remoteBytes), "Versiune republicată cu alt conținut.");
				foreach (Entry f in r.files) {
					// Files of earlier releases that policy allows to retire and that the new
					// release no longer lists are deleted after the install. InitializeOnce files
					// from legacy releases count as already seeded.
					if (FilePolicy.CanRetire(r, f) && !live.Contains(f.path)) retire.Add(Target(root, f.path));
					if (r.legacy && FilePolicy.Classify(f.path) == FileRole.InitializeOnce) oldSeeds.Add(f.path);
				}
			}
			string[] paths = release.files.Select(f => Target(root, f.path)).ToArray();
			// The layout is inspected before any download, so a protected local file in the way
			// fails fast.
			LayoutPlan layout = new LayoutPlan(retire);
			foreach (string path in paths) layout.Inspect(root, path);
			string stage = Target(state, "incoming");
			// The stage lease creates .patch\incoming and pins it through both download and
			// install; localFiles locks verified files for the same span.
			using (DirectoryLease stageLease = new DirectoryLease(home, stage, true))
			using (ReadLocks localFiles = new ReadLocks()) {
			List<int> todo = new List<int>();
			for (int i = 0; i < paths.Length; i++) {
				cancel.ThrowIfCancellationRequested();
				Entry f = release.files[i];
				// The scan spreads 0–89 percent over the files: with 10 files, index 5 reports 45.
				int scanBase = i * 90 / paths.Length;
				// A seed file is written at most once. It is skipped when seeded by a legacy
				// release, or when its marker directory exists without a pending default.tmp. A
				// local copy already present is adopted and marked rather than overwritten.
				if (f.seed) {
					if (oldSeeds.Contains(f.path)) continue;
					string markerParent = Target(state, "initialized/" + f.path);
					if (Directory.Exists(markerParent) &&
							!File.Exists(Target(markerParent, "default.tmp"))) continue;
					if (File.Exists(paths[i])) { MarkInitialized(state, f.path); continue; }
				}
				if (fileProgress != null) fileProgress(-1);
				status("Verificare · " + f.path, scanBase);
				if (!File.Exists(paths[i]) || !localFiles.Match(paths[i], f, fileProgress, cancel)) todo.Add(i);
			}
			long install = 0, maximum = 0, unique = 0;
			// commit.tmp is the one scratch file every install copy passes through; a stale one
			// from a crash is removed first.
			string commit = Target(state, "commit.tmp");
			File.Delete(commit);
			// Staged objects survive cleanup if the new release needs them or, while a journal is
			// pending, if any recorded release needs them, so an interrupted install keeps its
			// downloads.
			HashSet<string> reachable = new HashSet<string>(release.files.Select(f => f.sha256), StringComparer.Ordinal);
			if (history.intents.Count > 0) foreach (Evidence kept in history.records) reachable.UnionWith(kept.release.files.Select(f => f.sha256));
			CleanCache(home, state, "incoming", reachable);
			HashSet<string> unique_names = new HashSet<string>(StringComparer.Ordinal);
			foreach (int i in todo) {
				Entry f = release.files[i];
				// maximum tracks the peak during install, when a file's new copy coexists with its
				// old one. install tracks the net growth. Example: A of 100 bytes (absent), then B
				// of 50 bytes (30 on disk): maximum 100 then 150, install 100 then 120.
				maximum = Math.Max(maximum, checked(install + f.size));
				install = checked(install + f.size - (File.Exists(paths[i]) ? new FileInfo(paths[i]).Length : 0));
				// unique counts only bytes still to download per distinct hash, minus any partial
				// file already staged.
				if (unique_names.Add(f.sha256)) {
					FileInfo part = new FileInfo(Target(stage, f.sha256));
					unique = checked(unique + Math.Max(0, f.size - (part.Exists ? part.Length : 0)));
				}
			}
			// previous.bin will hold the old installed record when the version changes, so its
			// size counts toward the peak.
			long previous = (history.installed != null && history.installed.release.version != release.version) ? history.installed.wire.Length : 0;
			// The peak also counts four copies of the list (pending pair and installed pair) plus
			// 64 KiB of slack; the first check covers downloads and install together.
			long peak = checked(maximum + previous + (4L * remoteBytes.Length) + 64L * 1024);
			Space(availableSpace, checked(unique + peak));
			// One download per distinct hash; entries sharing a hash install from the same staged
			// object.
			unique_names.Clear(); List<int> download = new List<int>();
			foreach (int i in todo) if (unique_names.Add(release.files[i].sha256)) download.Add(i);
			ProgressTally tally = new ProgressTally(unique, transfer);
			Action<int> fetchOne = delegate (int i) {
				Entry f = release.files[i];
				int scanBase = i * 90 / paths.Length;
				// Each download gets its own credit. Positions are reported before, during and
				// after get, so bytes skipped by resuming and bytes lost when a transfer restarts
				// are both reflected.
				ProgressTally.Credit credit = tally.Object();
				Download counted = delegate (string item, Stream output, long limit, CancellationToken ct, Action<long> report) {
					credit.At(output.Position);
					try { get(item, output, limit, ct, n => { credit.At(n); if (report != null) report(n); }); }
					finally { credit.At(output.Position); }
				};
				EnsureObject(stage, f, transfer == null ? get : counted, availableSpace, cancel, status, scanBase, fileProgress); };
			// Cancellation is checked again afterwards, because the sequential path in
			// RunDownloads returns normally after its last item.
			RunDownloads(download, Math.Max(1, Math.Min(parallel, 8)), fetchOne, cancel);
			cancel.ThrowIfCancellationRequested();
			// Space and running executables are checked again, since downloads took time and
			// consumed disk.
			Space(availableSpace, peak); CheckRunning(root, managed);
			// Canonical copies are written before intent.
			string mark = Target(state, "pending-" + release.version + ".bin");
			status("Începere commit", 90);
			// The pending journal pair comes first, so a crash past this point leaves a record
			// that LoadHistory reports as an intent and offline replay can resume. The version
			// floor is written after the journal, which keeps LoadHistory's rule that the version
			// file never exceeds the recorded floor.
			SavePair(mark, remoteBytes, status, 90); status("Jurnal de instalare confirmat", 90);
			SaveDurable(versionPath, Encoding.ASCII.GetBytes(release.version.ToString(CultureInfo.InvariantCulture)));
			status("Prag de versiune confirmat", 90);
			foreach (string seed in oldSeeds) MarkInitialized(state, seed);
			// Blocking files are moved aside only now, after the journal, while the staged objects
			// are complete.
			layout.Apply(home, root, state, status);
			for (int turn = 0; turn < todo.Count; turn++) {
				int i = todo[turn];
				Entry f = release.files[i];
				if (fileProgress != null) fileProgress(0);
				// Install spreads 90–99 percent: with 4 files, turn 1 starts at 92.
				status("Instalare · " + f.path, 90 + 9 * turn / todo.Count);
				string dest = Target(root, f.path);
				// Each install needs room for the file copy plus journal rewrites, checked per
				// file because earlier files already used space.
				Space(availableSpace, checked(f.size + 2L * remoteBytes.Length + 4096));
				using (DirectoryLease destination = new DirectoryLease(home, Path.GetDirectoryName(dest), true)) {
					string source = Target(stage, f.sha256);
					// A staged object that fails verification is deleted so the next run downloads
					// it again instead of failing on it forever.
					try { VerifiedCopy(source, commit, f, cancel, fileProgress); }
					catch (InvalidDataException) { Plain(source); File.Delete(source); throw; }
					Plain(dest);
					// Seed files go through InitializeOnce. Other files replace dest and are then
					// re-hashed and locked, which catches any change made between the replace and
					// the check.
					if (f.seed) InitializeOnce(state, f.path, commit, dest);
					else { Install(commit, dest); Require(localFiles.Match(dest, f, null, cancel), "Fișierul instalat s-a schimbat: " + f.path); }
				}
				status("Fișier instalat · " + f.path, 90 + 9 * (turn + 1) / todo.Count);
				if (fileProgress != null) fileProgress(100);
			}
			foreach (string path in retire) {
				Plain(path); if (File.Exists(path)) {
					using (new DirectoryLease(home, Path.GetDirectoryName(path), false)) { Plain(path); File.Delete(path); }
					status("Fișier retras · " + Path.GetFileName(path), 99);
				}
			}
			// The old installed record is preserved as previous.bin only when the version actually
			// changed.
			if (previous != 0) { SaveDurable(Target(state, "previous.bin"), history.installed.wire); status("Istoric precedent confirmat", 99); }
			// installed.bin is written before the journals are deleted, so a crash in between
			// still leaves a signed record for this version.
			SavePair(installed, remoteBytes, status, 99); status("Instalare confirmată", 99);
			foreach (string path in history.intents.Concat(new[] { mark }).Distinct(StringComparer.OrdinalIgnoreCase)) {
				// The main journal file is deleted before its copy; LoadHistory treats either file
				// alone as a pending intent.
				File.Delete(path); status("Finalizare jurnal · " + Path.GetFileName(path), 99); File.Delete(path + ".copy");
			}
			status("Jurnal închis", 99);
			CleanCache(home, state, "displaced", null); CleanCache(home, state, "incoming", null);
			status("Client verificat", 100);
			return release;
		}}}}
	}
	/// <summary>
	/// One worker, or at most one item, runs inline in order. Otherwise up to workers long-running
	/// tasks pull indexes from a shared queue. The first failure cancels the linked source so the
	/// others take no new items; items already running finish.
	/// </summary>
	internal static void RunDownloads(List<int> todo, int workers, Action<int> fetchOne, CancellationToken cancel) {
		if (workers <= 1 || todo.Count <= 1) {
			foreach (int i in todo) { cancel.ThrowIfCancellationRequested(); fetchOne(i); }
			return;
		}
		ConcurrentQueue<int> queue = new ConcurrentQueue<int>(todo);
		List<Exception> errors = new List<Exception>();
		using (CancellationTokenSource stop = CancellationTokenSource.CreateLinkedTokenSource(cancel)) {
			Task[] tasks = new Task[Math.Min(workers, todo.Count)];
			for (int turn = 0; turn < tasks.Length; turn++)
				tasks[turn] = Task.Factory.StartNew(delegate () {
					int index;
					while (!stop.IsCancellationRequested && queue.TryDequeue(out index))
						try { fetchOne(index); } catch (Exception ex) { lock (errors) errors.Add(ex); stop.Cancel(); break; }
				}, TaskCreationOptions.LongRunning);
			Task.WaitAll(tasks);
		}
		// The caller's own cancellation is reported ahead of any worker error.
		cancel.ThrowIfCancellationRequested();
		if (errors.Count > 0) {
			// Cancellation errors caused by the internal stop are passed over in favour of the
			// first real failure, which is rethrown with its original stack.
			Exception error = errors.FirstOrDefault(e => !(e is OperationCanceledException)) ?? errors[0];
			ExceptionDispatchInfo.Capture(error).Throw();
		}
	}
	/// <summary>
	/// The staged object is named by its hash and opened without sharing. A complete, matching file
	/// returns at once; a file as long as or longer than the expected size is discarded before
	/// downloading.
	/// </summary>
	static void EnsureObject(string stage, Entry f, Download get, Func<long> availableSpace, CancellationToken cancel, Action<string,int> status, int percent, Action<int> progress) {
		string path = Target(stage, f.sha256);
		using (FileStream part = new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None)) {
			if (part.Length == f.size && HashFile(part, progress, cancel) == f.sha256) return;
			if (part.Length >= f.size) part.SetLength(0);
			while (true) {
				long offset = part.Length;
				long reported = -1; part.Position = offset;
				// Each attempt resumes from the current length and needs room only for the bytes
				// still missing.
				Space(availableSpace, f.size - offset);
				if (progress != null) progress(f.size == 0 ? 100 : (int)(100.0 * offset / f.size));
				status("Descărcare · " + f.path, percent);
				get("objects/" + f.sha256, part, f.size, cancel, n => {
					// Updates are throttled to one per whole MiB, plus the final byte.
					long mb = n / 1048576;
					if (mb == reported && n != f.size) return;
					reported = mb;
					if (progress != null) progress((int)(100.0 * n / Math.Max(1, f.size)));
					status("Descărcare · " + f.path + " · " + mb + " MB", percent);
				});
				part.Position = 0; status("Verificare descărcare · " + f.path, percent);
				// A verified object is forced to disk before returning, since the install will
				// read it after a possible crash.
				if (part.Length == f.size && HashFile(part, progress, cancel) == f.sha256) { part.Flush(true); return; }
				part.SetLength(0);            // Never trust versions of one object path.
				// A failed attempt that started from zero is a hard integrity error. A failed
				// resumed attempt restarts from zero once: a 100 MB object with 40 MB staged that
				// fails the hash is fetched again from 0, and a second failure throws.
				Require(offset > 0, "Integritate invalidă: " + f.path);
				status("Reluare de la zero · " + f.path, percent);
			}
		}
	}
	static void Space(Func<long> availableSpace, long bytes) {
		Require(availableSpace() >= bytes, "Spațiu insuficient. Sunt necesari " + bytes + " octeți liberi.");
	}
	/// <summary>
	/// A marker directory with no default.tmp inside records that a seed file was placed or
	/// adopted.
	/// </summary>
	static void MarkInitialized(string state, string path) {
		string marker = Target(state, "initialized/" + path); Directory.CreateDirectory(marker);
		File.Delete(Target(marker, "default.tmp"));
	}
	/// <summary>
	/// Places a seed file only if dest does not yet exist. The first time, the reserve is built in
	/// seed-preparing and the whole directory is renamed to the marker. A marker without a reserve
	/// means seeding already finished; a marker with one refreshes it and retries.
	/// </summary>
	static void InitializeOnce(string state, string path, string tmp, string dest) {
		string marker = Target(state, "initialized/" + path), reserve = Target(marker, "default.tmp");
		if (!Directory.Exists(marker)) {
			Directory.CreateDirectory(Path.GetDirectoryName(marker));
			string seedRoot = Target(state, "seed-preparing"); Directory.CreateDirectory(seedRoot);
			Install(tmp, Target(seedRoot, "default.tmp"));  // Marker directory appears complete or not at all.
			Directory.Move(seedRoot, marker);
		} else {
			if (!File.Exists(reserve)) return;
			Install(tmp, reserve);
		}
		// File.Move fails when dest exists; a file that appeared meanwhile is kept, and the
		// reserve is deleted so the marker reads as finished.
		try { File.Move(reserve, dest); }
		catch (IOException) {
			if (!File.Exists(dest)) throw;   // A file created by owner/antivirus wins.
			File.Delete(reserve);
		}
	}
	/// <summary>
	/// Uses File.Replace, with no backup, when dest exists and a plain move otherwise; either way
	/// temp is consumed.
	/// </summary>
	static void Install(string temp, string dest) {
		if (File.Exists(dest)) File.Replace(temp, dest, null);
		else File.Move(temp, dest);
	}
	/// <summary>
	/// The length check rejects oversized files up front, and Copy enforces the same limit in case
	/// the file grows while being read.
	/// </summary>
	static byte[] LimitedRead(string path, int limit) {
		Plain(path);
		using (FileStream stream = File.OpenRead(path)) {
			Require(stream.Length <= limit, "Metadate prea mari: " + Path.GetFileName(path));
			using (MemoryStream buffer = new MemoryStream()) {
				Copy(stream, buffer, limit, CancellationToken.None, null);
				return buffer.ToArray();
			}
		}
	}
	/// <summary>
	/// Parsing, signature or format failures return null, so a damaged copy counts as absent. I/O
	/// errors still propagate. requiredVersion 0 accepts any version.
	/// </summary>
	static Evidence ReadEvidence(string path, string key, long requiredVersion) {
		try {
			byte[] wire = LimitedRead(path, ManifestLimit);
			Release release = Decode(wire, key, true);
			Require(requiredVersion == 0 || release.version == requiredVersion, "Versiunea jurnalului este inconsistentă.");
			return new Evidence { wire = wire, release = release };
		} catch (InvalidDataException) { }
		catch (FormatException) { }
		catch (CryptographicException) { }
		catch (ArgumentException) { }
		catch (InvalidOperationException) { }
		return null;
	}
	internal static History LoadHistory(string state, string key) {
		History history = new History();
		string installed = Target(state, "installed.bin");
		HashSet<string> intentPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
		// Both pending-N.bin and pending-N.bin.copy name the same intent, so a journal whose main
		// file was already deleted is still found.
		foreach (string item in Directory.GetFiles(state, "pending-*"))
			if (item.EndsWith(".bin", StringComparison.OrdinalIgnoreCase) || item.EndsWith(".bin.copy", StringComparison.OrdinalIgnoreCase))
				intentPaths.Add(item.EndsWith(".copy", StringComparison.OrdinalIgnoreCase) ? item.Substring(0, item.Length - 5) : item);
		if (File.Exists(installed) || File.Exists(installed + ".copy")) intentPaths.Add(installed);
		bool clean = false, ready = false;
		foreach (string path in intentPaths) {
			bool pending = !string.Equals(path, installed, StringComparison.OrdinalIgnoreCase);
			long version = 0;
			if (pending) {
				// Example: pending-42.bin gives "42". A name that is not a positive decimal stops
				// the update rather than being ignored.
				string name = Path.GetFileNameWithoutExtension(path).Substring("pending-".Length);
				Require(long.TryParse(name, NumberStyles.None, CultureInfo.InvariantCulture, out version) && version > 0,
					"Numele jurnalului este invalid. Restaurați starea instalării din copia de siguranță.");
				history.intents.Add(path);
			}
			Evidence first = File.Exists(path) ? ReadEvidence(path, key, version) : null;
			Evidence second = File.Exists(path + ".copy") ? ReadEvidence(path + ".copy", key, version) : null;
			// At least one authentic copy must exist. If both exist and differ, both are kept as
			// records, and the per-version check below rejects them when their versions are equal.
			Require(first != null || second != null, "Nicio copie autentică pentru " + Path.GetFileName(path) + ". Restaurați bonul original semnat din backup.");
			bool paired = first != null && second != null && first.wire.SequenceEqual(second.wire);
			foreach (Evidence evidence in new[] { first, paired ? null : second }) if (evidence != null) {
				history.records.Add(evidence); history.floor = Math.Max(history.floor, evidence.release.version);
				if (!pending && (history.installed == null || evidence.release.version > history.installed.release.version))
					history.installed = evidence;
				if (pending && !evidence.release.legacy && (history.offline == null || evidence.release.version > history.offline.release.version))
					history.offline = evidence;
			}
			// Only installed.bin sets clean (copies identical) and ready (main copy valid, and the
			// copy absent or identical).
			if (!pending) { clean = paired; ready = first != null && (second == null || paired); }
		}
		// Two authenticated records with one version and different wire bytes are contradictory.
		foreach (IGrouping<long, Evidence> version in history.records.GroupBy(e => e.release.version)) {
			Evidence first = version.First();
			Require(version.All(e => e.wire.SequenceEqual(first.wire)), "Istoric semnat contradictoriu pentru aceeași versiune.");
		}
		// Missing or malformed current evidence must not become a clean latest
		// release.
		string versionPath = Target(state, "version");
		long committed = 0;
		bool invalid = false;
		if (File.Exists(versionPath)) {
			// An unreadable or non-positive version file is marked invalid, which blocks clean and
			// ready but does not stop the load.
			try { invalid = !long.TryParse(Encoding.UTF8.GetString(LimitedRead(versionPath, 64)), NumberStyles.None, CultureInfo.InvariantCulture, out committed) || committed <= 0; }
			catch (InvalidDataException) { invalid = true; }
			Require(history.records.Count > 0,
				"Lipsește istoricul semnat. Restaurați installed.bin din backup.");
			// A version file above every recorded version means the signed record of the latest
			// install is missing. Example: floor 12 with version 13 throws; version 12 allows
			// clean.
			Require(invalid || committed <= history.floor, "Lipsește bonul semnat pentru ultima versiune. Restaurați istoricul din backup.");
		}
		// A missing version file leaves committed at 0, which never equals a positive floor, so
		// such a state is neither clean nor ready.
		history.clean = clean && history.intents.Count == 0 && history.records.Count > 0 && !invalid && committed == history.floor;
		history.ready = ready && history.intents.Count == 0 && history.records.Count > 0 && !invalid && committed == history.floor;
		return history;
	}
	/// <summary>
	/// Returns the newest recorded release only when no journal is pending and installed.bin is
	/// ready, and only for a non-legacy release that passes FilePolicy.
	/// </summary>
	internal static Release Ready(string state, string key) {
		History history = LoadHistory(state, key);
		Require(history.intents.Count == 0 && history.records.Count > 0, "Instalare incompletă. Apăsați Repară.");
		Require(history.ready, "Metadatele instalării necesită verificare. Apăsați Repară.");
		Evidence selected = history.records.OrderByDescending(e => e.release.version).First();
		Require(!selected.release.legacy, "Migrați la canalul v2.");
		FilePolicy.Validate(selected.release);
		return selected.release;
	}
	/// <summary>
	/// Counts missing local files and connection, timeout, name and receive failures as
	/// unavailability. An HTTP error status is not listed, so a server that answers with an error
	/// does not trigger the offline fallback.
	/// </summary>
	static bool Unavailable(Exception error) {
		if (error is FileNotFoundException || error is DirectoryNotFoundException) return true;
		WebException web = error as WebException;
		return web != null && (web.Status == WebExceptionStatus.ConnectFailure || web.Status == WebExceptionStatus.Timeout
			|| web.Status == WebExceptionStatus.NameResolutionFailure || web.Status == WebExceptionStatus.ReceiveFailure
			|| web.Status == WebExceptionStatus.ConnectionClosed || web.Status == WebExceptionStatus.ProxyNameResolutionFailure);
	}
	/// <summary>
	/// The bytes reach disk in path.writing first and then replace path, so a crash leaves the old
	/// or the new content. The next call deletes a leftover .writing file.
	/// </summary>
	static void SaveDurable(string path, byte[] bytes) {
		string tmp = path + ".writing"; Plain(path); Plain(tmp); File.Delete(tmp);
		using (FileStream output = new FileStream(tmp, FileMode.CreateNew, FileAccess.Write, FileShare.None)) {
			output.Write(bytes, 0, bytes.Length); output.Flush(true);
		}
		Install(tmp, path);
	}
	static void CleanCache(string home, string state, string folder, HashSet<string> retain) {
		string f = Target(state, folder);
		if (!Directory.Exists(f)) return;
		// Only names of the form each folder uses are deleted: 64 hex digits in incoming,
		// hash-dash-32 hex digits in displaced; names in retain and any other file stay.
		string pattern = folder == "incoming" ? @"\A[a-f0-9]{64}\z" : @"\A[a-f0-9]{64}-[a-f0-9]{32}\z";
		using (DirectoryLease cache = new DirectoryLease(home, f, false))
		foreach (string file in Directory.EnumerateFiles(f)) {
			string name = Path.GetFileName(file);
			if (retain != null && retain.Contains(name)) continue;
			if (Regex.IsMatch(name, pattern)) { Plain(file); File.Delete(file); }
		}
	}
	/// <summary>
	/// The copy is written before the main file, so a crash in between leaves two different copies
	/// that LoadHistory keeps as separate records.
	/// </summary>
	static void SavePair(string path, byte[] bytes, Action<string,int> status, int progress) {
		SaveDurable(path + ".copy", bytes); status("Copie de siguranță · " + Path.GetFileName(path), progress);
		SaveDurable(path, bytes);
	}
	/// <summary>
	/// Finds processes by file name and compares the full module path with the path under root, so
	/// the same name running from elsewhere does not block. An unreadable module path of a live
	/// process is refused rather than assumed elsewhere.
	/// </summary>
	internal static void CheckRunning(string root, IEnumerable<string> executables) {
		foreach (string executable in executables.Distinct(StringComparer.OrdinalIgnoreCase)) {
			string path = Target(root, executable);
			foreach (Process process in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(path))) {
				using (process) {
				string actual;
				try { actual = process.MainModule.FileName; }
				catch (InvalidOperationException) { continue; }
				catch (Win32Exception) {
					if (process.HasExited) continue;
					throw new IOException("Închideți procesul " + process.ProcessName + " pentru a verifica localizarea jocului.");
				}
				Require(!string.Equals(actual, path, StringComparison.OrdinalIgnoreCase), "Închideți jocul sau configuratorul înainte de actualizare: " + executable);
				}
			}
		}
	}
	static void VerifiedCopy(string source, string tmp, Entry f, CancellationToken cancel, Action<int> progress) {
		Plain(source); Plain(tmp); File.Delete(tmp);
		using (FileStream input = File.OpenRead(source))
		using (FileStream output = new FileStream(tmp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
		using (SHA256 digest = SHA256.Create()) {
			// The size is checked first, so a staged file of the wrong length fails before any
			// copying.
			Require(input.Length == f.size, "Dimensiune schimbată în staging: " + f.path);
			byte[] buffer = new byte[128 * 1024]; int read, reported = -1; long total = 0;
			while ((read = input.Read(buffer, 0, buffer.Length)) != 0) {
				cancel.ThrowIfCancellationRequested();
				// The hash is computed over the same buffers written to tmp, so it covers exactly
				// what will be installed, not a second read of the source.
				output.Write(buffer, 0, read); digest.TransformBlock(buffer, 0, read, null, 0); total += read;
				int percent = (int)(100.0 * total / Math.Max(1, f.size));
				if (progress != null && percent != reported) { progress(percent); reported = percent; }
			}
			digest.TransformFinalBlock(buffer, 0, 0);
			Require(total == f.size && BitConverter.ToString(digest.Hash).Replace("-", "").ToLowerInvariant() == f.sha256, "Integritate invalidă la instalare: " + f.path);
			output.Flush(true);
		}
	}
	internal static void Store(string path, byte[] data) {
		Directory.CreateDirectory(Path.GetDirectoryName(path));
		SaveDurable(path, data);
	}
	/// <summary>
	/// Each line of the embedded languages.txt is "code page" separated by one space; the first
	/// matching code wins, and an unknown code throws.
	/// </summary>
	internal static string LanguagePage(string code) {
		using (StreamReader page = new StreamReader(Assembly.GetExecutingAssembly().GetManifestResourceStream("languages.txt"))) {
			string line;
			while ((line = page.ReadLine()) != null) {
				string[] parts = line.Split(' ');
				if (parts[0] == code) return parts[1];
			}
		}
		throw new InvalidDataException("Limbă necunoscută.");
	}
	/// <summary>
	/// Creates .patch if needed, holds session.lock and the update's install.lock exclusively, and
	/// refuses to write while either listed executable runs from Client.
	/// </summary>
	internal static void SelectLanguage(string home, string code) {
		string page = LanguagePage(code);
		string state = Target(home, ".patch");
		using (DirectoryLease stateLease = new DirectoryLease(home, state, true))
		using (FileStream install = File.Open(Target(state, "session.lock"),
				FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
		using (FileStream update = File.Open(Target(state, "install.lock"), FileMode.OpenOrCreate, FileAccess.Write, FileShare.None)) {
			CheckRunning(Path.Combine(home, "Client"), new[] { "bin_metin2_dev.exe", "config.exe" });
			WriteLanguage(home, code, page, false);
		}
	}
	internal static void WriteLanguage(string home, string code, string page, bool onlyIfMissing) {
		string data = Target(home, "Client/data");
		using (DirectoryLease dataLease = new DirectoryLease(home, data, true)) {
		string locale = Target(data, "locale.cfg");
		// This number is kept unless an existing locale.cfg starts with 1–10 digits: if it starts
		// with 12345, selecting X writes "12345 <page> X".
		string country = "10002";
		if (File.Exists(locale)) {
			if (onlyIfMissing) return;
			using (FileStream stream = File.OpenRead(locale)) {
				Require(stream.Length <= 4096, "Configurarea limbii este prea mare.");
				using (StreamReader input = new StreamReader(stream)) {
					string[] words = input.ReadToEnd().Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
					if (words.Length > 0 && Regex.IsMatch(words[0], @"\A[0-9]{1,10}\z")) country = words[0];
				}
			}
		}
		string tmp = Target(data, Guid.NewGuid().ToString("N") + ".tmp");
		try {
			byte[] value = Encoding.ASCII.GetBytes(country + " " + page + " " + code + "\r\n");
			using (FileStream output = File.Open(tmp, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { output.Write(value, 0, value.Length); output.Flush(true); }
			// With onlyIfMissing, File.Move fails if locale.cfg appeared after the check, and that
			// file is kept; otherwise locale.cfg is replaced. The finally deletes tmp whenever it
			// was not consumed.
			if (onlyIfMissing) {
				// Race-safe authored default.
				try { File.Move(tmp, locale); }
				catch (IOException) { if (!File.Exists(locale)) throw; }   // A concurrent/manual file wins.
			} else Install(tmp, locale);
		} finally { File.Delete(tmp); }
		}
	}
	/// <summary>
	/// Copies only allowlisted keys with integer values from Client's cfg into the one under
	/// Client/data, keeping every other line there.
	/// </summary>
	internal static void ApplyClientSettings(string home) {
		string dataDirectory = Target(home, "Client/data");
		using (DirectoryLease dataLease = new DirectoryLease(home, dataDirectory, true)) {
		string source = Target(home, "Client/metin2.cfg"), data = Target(dataDirectory, "metin2.cfg");
		const string allow = "WIDTH HEIGHT BPP FREQUENCY WINDOWED GAMMA SHADOW_LEVEL SOFTWARE_CURSOR SOFTWARE_TILING USE_DEFAULT_IME VISIBILITY MUSIC_VOLUME VOICE_VOLUME";
		HashSet<string> keys = new HashSet<string>(allow.Split(' '));
		Dictionary<string, string> trusted = new Dictionary<string, string>();
		foreach (string line in File.ReadAllLines(source)) {
			string[] parts = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
			int ignored;
			// A line counts only with exactly two tokens and an integer value: "WIDTH 1024" is
			// taken, while "GAMMA x" or "WIDTH 1024 1" is dropped.
			if (parts.Length == 2 && keys.Contains(parts[0]) && int.TryParse(parts[1], out ignored)) trusted[parts[0]] = parts[1];
		}
		Require(trusted.ContainsKey("WIDTH") && trusted.ContainsKey("HEIGHT"), "Configurarea rezoluției este incompletă.");
		// WIDTH and HEIGHT are required, and WINDOWED defaults to 0 when the source lacks it.
		if (!trusted.ContainsKey("WINDOWED")) trusted["WINDOWED"] = "0";
		Encoding latin = Encoding.GetEncoding(28591);
		List<string> output = new List<string>();
		if (File.Exists(data)) {
			// Latin-1 decoding maps each byte to one character, so lines kept from the existing
			// file are written back byte for byte.
			string[] lines = latin.GetString(File.ReadAllBytes(data)).Split(new[] { "\r\n", "\n" }, StringSplitOptions.None);
			foreach (string line in lines) {
				string[] parts = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
				// Existing lines for keys being set are removed, so each key appears once after
				// the merge.
				if (parts.Length == 0 || !trusted.ContainsKey(parts[0])) output.Add(line);
			}
		}
		int end = output.Count;
		while (end > 0 && output[end - 1].Length == 0) end--;
		// New values are tab-separated and inserted before trailing blank lines; the text always
		// ends with CRLF.
		output.InsertRange(end, trusted.Select(pair => pair.Key + "\t" + pair.Value));
		string text = string.Join("\r\n", output);
		if (!text.EndsWith("\r\n", StringComparison.Ordinal)) text += "\r\n";
		SaveDurable(data, latin.GetBytes(text));
		}
	}
	/// <summary>
	/// Checks size first and then the hash; unlike ReadLocks, the file is not kept open afterwards.
	/// </summary>
	internal static bool Matches(string path, Entry f, CancellationToken ct, Action<int> progress) {
		using (FileStream stream = File.OpenRead(path)) return stream.Length == f.size && HashFile(stream, progress, ct) == f.sha256;
	}
	/// <summary>
	/// Deletes one file while its parent directory is leased, after checking that no part of its
	/// path is a link.
	/// </summary>
	internal static void Retire(string home, string path) {
		using (new DirectoryLease(home, Path.GetDirectoryName(path), false)) {
			Plain(path);
			File.Delete(path);
		}
	}
}
