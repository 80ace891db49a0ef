/*
 * Sums the bytes of several restartable downloads into one received and total pair, and writes and
 * reads the record of installed, previous and candidate builds. Each download gets its own Credit
 * from ProgressTally.Object and feeds it positions through At. Every Credit updates the shared
 * counters under the tally's single lock, then passes received and the larger of total and
 * received to the report callback. BootState.Serialize writes key lines in a fixed order, closed
 * by a check line. BootState.Parse accepts only text whose check line matches a fresh hash of the
 * body and whose fields pass the format rules.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using SolroMex;

// progress across several downloads that may restart: each download credits its
// own bytes, a restart from a lower position debits what it had credited, and a
// restart below its first position grows the total rather than clipping it
internal sealed class ProgressTally
{
	internal sealed class Credit
	{
		private readonly ProgressTally owner;
		/// <summary>
		/// Bytes this Credit has added to owner.received, kept so that a retry takes back exactly
		/// its own share.
		/// </summary>
		private long credited;
		/// <summary>
		/// -1 marks a Credit that has seen no position yet; the first At call sets it, so progress
		/// is measured from where this download began.
		/// </summary>
		private long initial = -1;

		internal Credit(ProgressTally o) { owner = o; }

		internal void At(long position)
		{
			lock (owner.sync) {
				if (initial < 0) initial = position;
				// a response at a lower position is a retry: the bytes credited so far
				// come off, or the bar would count one stretch of transfer twice
				if (position < initial + credited) {
					owner.received -= credited;
					credited = 0;
					if (position < initial) {
						// a restart below this object's start means there is more to
						// transfer than the total said, so the total grows
						owner.total += initial - position;
						initial = position;
					}
				}
				// Example from initial 100: At(300) credits 200; At(150) takes back 200 and
				// credits 50; At(50) takes back 50, raises total by 50 and moves initial to 50,
				// leaving 0 credited.
				long now = Math.Max(0, position - initial);
				owner.received += now - credited;
				credited = now;
				// The callback runs inside the lock, so reports arrive one at a time, and a slow
				// callback holds up every download.
				if (owner.report != null) owner.report(owner.received, Math.Max(owner.total, owner.received));
			}
		}
	}

	private readonly object sync = new object();
	private readonly Action<long, long> report;
	private long received, total;

	internal ProgressTally(long totalBytes, Action<long, long> report)
	{
		total = totalBytes;
		this.report = report;
		// Reports zero of the starting total at once, before any Credit exists.
		if (report != null) report(0, total);
	}

	// read under the lock the writers take: on a 32-bit process a long cannot be read atomically
	internal long Received { get { lock (sync) return received; } }
	/// <summary>
	/// Kept at least Received, matching what report is given, since positions can carry received
	/// past the starting total.
	/// </summary>
	internal long Total { get { lock (sync) return Math.Max(total, received); } }

	/// <summary>
	/// Each concurrent download needs its own Credit; sharing one would make their positions look
	/// like retries of each other.
	/// </summary>
	internal Credit Object() { return new Credit(this); }
}

internal sealed class BootException : Exception
{
	internal BootException(string message) : base(message) { }
}

// thrown where a real failure would be, to test that the process can stop mid-step
internal sealed class SimulatedCrash : Exception
{
	internal SimulatedCrash(string point) : base("crash@" + point) { }
}

/// <summary>
/// Derives from IOException, so handlers that catch IOException also catch it.
/// </summary>
internal sealed class RangeException : IOException
{
	internal RangeException(string message) : base(message) { }
}

internal sealed class BootState
{
	internal int Seq, Active, Previous, Candidate, Attempts, Crashes, Floor;
	internal string ActiveSha = "", PreviousSha = "", CandidateSha = "";
	internal string Phase = "IDLE";
	internal string Nonce = "";
	internal List<int> Bad = new List<int>();
	internal long CandidateSize;

	internal BootState Clone()
	{
		// Only Bad needs a new list, since the other fields are values or immutable strings, so
		// changes to the clone's list leave this one untouched.
		var c = (BootState)MemberwiseClone();
		c.Bad = new List<int>(Bad);
		return c;
	}

	// deterministic KEY=VALUE text ending in a hash of everything before it, so a
	// torn write or a damaged file is not acted on
	internal string Serialize()
	{
		var sb = new StringBuilder();
		Action<string, object> kv = (k, v) => sb.Append(k).Append('=').Append(Convert.ToString(v, CultureInfo.InvariantCulture)).Append('\n');
		kv("format", 1);
		kv("seq", Seq);
		kv("phase", Phase);
		kv("active", Active);
		kv("active.sha", ActiveSha);
		kv("previous", Previous);
		kv("previous.sha", PreviousSha);
		kv("candidate", Candidate);
		kv("candidate.sha", CandidateSha);
		kv("candidate.size", CandidateSize);
		kv("attempts", Attempts);
		kv("crashes", Crashes);
		kv("floor", Floor);
		kv("nonce", Nonce);
		// Sorting makes the same set of bad builds give the same text and hash whatever order they
		// were added in.
		kv("bad", string.Join(",", Bad.OrderBy(x => x).Select(x => x.ToString(CultureInfo.InvariantCulture)).ToArray()));
		var body = sb.ToString();
		return body + "check=" + Boot.HashText(body) + "\n";
	}

	private static readonly Regex Hex = new Regex("^[0-9a-f]{64}$");
	private static readonly Regex Phases = new Regex("^(IDLE|STAGED|STARTING|ROLLBACK)$");

	// null unless every line checks out: a missing key, a bogus sha or a mismatched
	// check line means the file cannot be trusted
	internal static BootState Parse(string text)
	{
		if (text == null || text.Length > 8192) return null;
		var at = text.LastIndexOf("check=", StringComparison.Ordinal);
		// at <= 0 rejects text that starts with check= or lacks it, and the newline test requires
		// check= to begin a line.
		if (at <= 0 || text[at - 1] != '\n') return null;
		// TrimEnd lets trailing newlines pass; anything else after the hash fails the comparison.
		if (text.Substring(at).TrimEnd('\n') != "check=" + Boot.HashText(text.Substring(0, at))) return null;
		var kv = new Dictionary<string, string>();
		foreach (var line in text.Substring(0, at).Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries)) {
			var eq = line.IndexOf('=');
			// A line without a key, or a repeated key, rejects the whole text rather than letting
			// one copy win.
			if (eq <= 0 || kv.ContainsKey(line.Substring(0, eq))) return null;
			kv[line.Substring(0, eq)] = line.Substring(eq + 1);
		}
		try {
			// A missing key here or below throws KeyNotFoundException, which is caught and turned
			// into null.
			if (kv["format"] != "1") return null;
			// numbers are plain digits only: no sign, spaces or separators
			var n = new BootState {
				Seq = int.Parse(kv["seq"], NumberStyles.None, CultureInfo.InvariantCulture),
				Phase = kv["phase"],
				Active = int.Parse(kv["active"], NumberStyles.None, CultureInfo.InvariantCulture),
				Previous = int.Parse(kv["previous"], NumberStyles.None, CultureInfo.InvariantCulture),
				Candidate = int.Parse(kv["candidate"], NumberStyles.None, CultureInfo.InvariantCulture),
				CandidateSize = long.Parse(kv["candidate.size"], NumberStyles.None, CultureInfo.InvariantCulture),
				Attempts = int.Parse(kv["attempts"], NumberStyles.None, CultureInfo.InvariantCulture),
				Crashes = int.Parse(kv["crashes"], NumberStyles.None, CultureInfo.InvariantCulture),
				Floor = int.Parse(kv["floor"], NumberStyles.None, CultureInfo.InvariantCulture),
				ActiveSha = kv["active.sha"], PreviousSha = kv["previous.sha"], CandidateSha = kv["candidate.sha"],
				Nonce = kv["nonce"]
			};
			var bad = kv["bad"];
			// An empty bad value gives an empty list, since empty entries are dropped.
			foreach (var x in bad.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)) n.Bad.Add(int.Parse(x, NumberStyles.None, CultureInfo.InvariantCulture));
			if (!Phases.IsMatch(n.Phase) || n.Active < 1 || !Hex.IsMatch(n.ActiveSha)) return null;
			// Previous 0 skips the sha test, so PreviousSha is checked only when a previous build
			// is named.
			if (n.Previous != 0 && !Hex.IsMatch(n.PreviousSha)) return null;
			// Any phase other than IDLE must name a candidate of at least 1 with a valid sha.
			if (n.Phase != "IDLE" && (n.Candidate < 1 || !Hex.IsMatch(n.CandidateSha))) return null;
			if (n.Nonce.Length != 0 && !Regex.IsMatch(n.Nonce, "^[0-9a-f]{32}$")) return null;
			return n;
		} catch (KeyNotFoundException) {
			return null;
		} catch (FormatException) {
			return null;
		} catch (OverflowException) {
			return null;
		}
	}
}
