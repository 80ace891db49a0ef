/*
 * Tracks one channel's client (a game, or the hub when the id is "hub"): where it lives, which
 * language it uses, and the state and progress figures the UI reads. Run puts Execute on a worker
 * thread, and Execute sends each operation to one of four paths: probe/verify reads the signed
 * history and the manifest and hashes files, poll checks the manifest only, play/config goes to
 * Launch, and any other operation runs Patch.Sync with downloads that can pause, slow down and
 * cancel. Disk verification is shared between installations through a static lock, and a Preferred
 * installation can take its turn first. Busy, set and cleared by Run, keeps a second operation
 * from starting.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Net;
using System.Text;
using System.Security.Cryptography;
using System.Collections.Generic;
using System.Diagnostics;
using SolroMex;

internal class Installation
{
	/// <summary>
	/// Stored in Active when the game processes cannot be counted, so ClientsKnown turns false.
	/// </summary>
	internal const int Unknown = -1;
	internal readonly Channel Channel;
	internal readonly long HubVersion;
	internal volatile Phase State;
	internal volatile bool Busy;
	internal string Home;
	internal string Language;
	/// <summary>
	/// Installed and Available hold release versions (0 means none). Size and Occupied are byte
	/// totals of a release's files. Done, Total and Speed describe the current transfer.
	/// </summary>
	internal long Installed, Available, Size, Done, Total, Speed, Occupied;
	/// <summary>
	/// Returns true only when nothing is installed, there is no removed marker, and the incoming
	/// folder holds files; an IO or access error counts as no partial download.
	/// </summary>
	bool HasPartial()
	{
		try
		{
			string incoming = Patch.Target(Meta, "incoming");
			return Installed == 0 && !File.Exists(Removed) && Directory.Exists(incoming) && Directory.EnumerateFiles(incoming).Any();
		}
		catch(IOException) { return false; }
		catch(UnauthorizedAccessException) { return false; }
	}
	internal int Percent, FilePercent;
	internal string Detail = "", Info = "", FeedError = "", Op = "";
	/// <summary>
	/// Set means running. Toggle resets it to pause, and download progress callbacks block on it;
	/// Cancel sets it so a paused worker wakes and sees the cancelled token.
	/// </summary>
	readonly ManualResetEventSlim gate = new ManualResetEventSlim(true);
	static readonly Random backoff = new Random();
	/// <summary>
	/// Used by Sync only when the channel has no local source; otherwise downloads run one at a
	/// time.
	/// </summary>
	internal static int ParallelDownloads = 3;
	/// <summary>
	/// Forwards to the static RateLimiter, so the limit is shared by every installation.
	/// </summary>
	internal static int Limit { get { return RateLimiter.LimitKiB; } set { RateLimiter.LimitKiB = value; } }
	internal bool HasConfig, Partial;
	internal string LastIntegrity = "";
	/// <summary>
	/// Created at the start of each Run and disposed and nulled in its finally; Cancellable relies
	/// on it being null while idle.
	/// </summary>
	CancellationTokenSource cancel;
	/// <summary>
	/// Number of running game processes, or Unknown when counting failed.
	/// </summary>
	internal volatile int Active;
	internal string Root { get { return Patch.Target(Home, "Client"); } }
	internal string Meta { get { return Patch.Target(Home, ".patch"); } }
	/// <summary>
	/// The hub lives in the updater data folder and ignores saved locations; a game starts at
	/// Games/&lt;id&gt; under the registry root, and LoadLocation may replace that.
	/// </summary>
	internal Installation(Channel c, long version)
	{
		Channel = c;
		HubVersion = version;
		Home = c.id == "hub" ? Registry.Data("Updater") : Patch.Target(Registry.Root, "Games/" + c.id);
		if(c.id != "hub") LoadLocation();
		LoadLanguage();
	}
	string LanguageFile { get { return Registry.Data(Channel.id + ".lang"); } }
	internal string LanguageConfig { get { return Patch.Target(Root, "data/locale.cfg"); } }
	/// <summary>
	/// Order of choice: the saved code if it is still offered, then the system locale, then "en",
	/// then the first offered. Example: offered {ro, de}, no saved file, locale "fr" gives "ro".
	/// </summary>
	void LoadLanguage()
	{
		if(Channel.languages == null || Channel.languages.Length == 0) return;
		string saved = File.Exists(LanguageFile) ? File.ReadAllText(LanguageFile).Trim() : null;
		Language = saved != null && Channel.languages.Contains(saved) ? saved : Channel.languages.Contains(Locale.Code) ? Locale.Code : Channel.languages.Contains("en") ? "en" : Channel.languages[0];
	}
	/// <summary>
	/// Codes the channel does not offer are ignored; the choice is written as ASCII to the hub's
	/// per-channel file.
	/// </summary>
	internal void ChooseLanguage(string code)
	{
		if(Channel.languages == null || !Channel.languages.Contains(code)) return;
		Language = code;
		Patch.Store(LanguageFile, Encoding.ASCII.GetBytes(code));
	}
	/// <summary>
	/// Reads the client's locale.cfg (refused above 4096 bytes), splits it on whitespace and
	/// returns the third token if it is offered, e.g. "x y de" gives "de"; null if absent, short or
	/// unreadable.
	/// </summary>
	internal string ClientLanguage()
	{
		try
		{
			FileInfo f=new FileInfo(LanguageConfig);
			if(!f.Exists || f.Length>4096 || Channel.languages == null) return null;
			string[] parts = File.ReadAllText(LanguageConfig).Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
			return parts.Length >= 3 && Channel.languages.Contains(parts[2]) ? parts[2] : null;
		}
		catch(IOException) { return null; }
		catch(UnauthorizedAccessException) { return null; }
	}
	/// <summary>
	/// The client's language wins only when the hub already saved a choice, the two differ, and the
	/// client config was written after the hub's file; it then becomes the saved choice.
	/// </summary>
	internal bool AdoptClientLanguage()
	{
		if(Language == null || !File.Exists(LanguageFile)) return false;
		string installed = ClientLanguage();
		if(installed == null || installed == Language || File.GetLastWriteTimeUtc(LanguageConfig)<=File.GetLastWriteTimeUtc(LanguageFile)) return false;
		Log("language client " + installed);
		ChooseLanguage(installed);
		return true;
	}
	/// <summary>
	/// When the client's setting was just adopted it is left alone; otherwise the hub's choice is
	/// saved if needed and written into the client when they differ.
	/// </summary>
	internal void ApplyLanguage()
	{
		if(Language == null || AdoptClientLanguage()) return;
		if(!File.Exists(LanguageFile)) ChooseLanguage(Language);
		if(ClientLanguage() != Language) Patch.WriteLanguage(Home, Language, Patch.LanguagePage(Language), false);
	}
	/// <summary>
	/// Both paths get a trailing backslash, so C:\Games\ab is not below C:\Games\a; the test
	/// ignores case and treats equal paths as below.
	/// </summary>
	internal static bool Below(string a, string b)
	{
		string x = Path.GetFullPath(a).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
		return x.StartsWith(Path.GetFullPath(b).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
	}
	/// <summary>
	/// The parent must be rooted, not a UNC share, and on a fixed drive; the result is
	/// parent\&lt;id&gt;. It may not contain the registry root or lie inside the updater data or
	/// Launcher folders.
	/// </summary>
	string Destination(string parent)
	{
		Patch.Require(Path.IsPathRooted(parent) && !parent.StartsWith("\\\\") && new DriveInfo(Path.GetPathRoot(parent)).DriveType == DriveType.Fixed, "Alege un disc local fix.");
		string dest = Patch.Target(Path.GetFullPath(parent), Channel.id);
		Patch.Require(!Below(Registry.Root, dest) && !Below(dest, Registry.Data("Updater")) && !Below(dest, Path.Combine(Registry.Root, "Launcher")), "Director rezervat.");
		return dest;
	}
	/// <summary>
	/// The process check comes before the move so files of a running client are not moved;
	/// Directory.Move only works on one volume, hence the root check. If saving the new location
	/// fails, the folder is moved back and the error rethrown.
	/// </summary>
	internal void Relocate(string parent, Installation[] games)
	{
		string dest = Destination(parent);
		if(string.Equals(dest, Home, StringComparison.OrdinalIgnoreCase)) return;
		foreach(Installation g in games) Patch.Require(!Below(dest, g.Home) && !Below(g.Home, dest), "Directoare suprapuse.");
		Patch.Require(!Busy && !Directory.Exists(dest) && !File.Exists(dest), "Alege un director nou.");
		if(Directory.Exists(Home))
		{
			Patch.Require(Directory.Exists(Meta), "Directorul nu este administrat de Hub.");
			CheckProcess();
			Patch.Require(Path.GetPathRoot(dest) == Path.GetPathRoot(Home), "Mutarea instalării necesită același volum.");
			Directory.Move(Home, dest);
		}
		try { SaveLocation(dest); } catch { if(Directory.Exists(dest)) Directory.Move(dest, Home); throw; }
		Home = dest;
	}
	internal bool ClientsKnown { get { return Active >= 0; } }
	/// <summary>
	/// Counts processes with the game's file name whose main module path is exactly Root\game.
	/// Access errors from processes that have already exited are ignored; for live ones they are
	/// rethrown, Win32 errors as IOException. Every Process object is disposed.
	/// </summary>
	internal int CountGames()
	{
		string path = Patch.Target(Root, Channel.game);
		int count = 0;
		Process[] candidates = Process.GetProcessesByName(Path.GetFileNameWithoutExtension(path));
		try
		{
			foreach(Process p in candidates) try
			{
				ProcessModule m = p.MainModule;
				if (m!=null && string.Equals(m.FileName, path, StringComparison.OrdinalIgnoreCase)) count++;
			}
			catch(InvalidOperationException) { if(!p.HasExited) throw; }
			catch(System.ComponentModel.Win32Exception) { if(!p.HasExited) throw new IOException("Nu pot verifica locația jocului."); }
		}
		finally { foreach(Process p in candidates) p.Dispose(); }
		return count;
	}
	internal void CheckProcess()
	{
		string[] executables = new[]{Channel.game,Channel.config}.Where(x=>!string.IsNullOrEmpty(x)).ToArray();
		Patch.CheckRunning(Root, executables);
	}
	/// <summary>
	/// Example: 1536 gives "1.5 KB", 1048576 gives "1.0 MB", 1073741824 gives "1.00 GB".
	/// </summary>
	internal static string Bytes(long b)
	{
		if(b<1073741824)return b<1048576?(b/1024.0).ToString("0.#")+" KB":(b/1048576.0).ToString("0.0")+" MB";
		return (b/1073741824.0).ToString("0.00")+" GB";
	}
	/// <summary>
	/// The time left is (Total-Done)/Speed seconds, kept between 1 and 86399 so it fits hh:mm:ss;
	/// 10 MB left at 1 MB/s shows 00:00:10. It is shown only during Transfer.
	/// </summary>
	internal string Metrics
	{
		get
		{
			if(Total == 0) return Size > 0 ? "Pachet  " + Bytes(Size) : "";
			return Bytes(Done) + " / " + Bytes(Total) + (Speed > 0 && State == Phase.Transfer ? "   •   " + Bytes(Speed) + "/s" +
				"   •   ≈ " + TimeSpan.FromSeconds(Math.Min(86399, Math.Max(1, (Total - Done) / Speed))).ToString(@"hh\:mm\:ss") : "");
		}
	}
	/// <summary>
	/// Only allowed with nothing installed. A new folder must be absent or empty; a folder that is
	/// already Home may be reused only if it has no .patch, or if it is entirely empty. The cached
	/// verification snapshot is dropped because it belongs to the old Root.
	/// </summary>
	internal void ChooseNew(string parent,Installation[] games)
	{
		Patch.Require(!Busy && Installed==0,"Client deja instalat sau ocupat.");
		string dest=PreviewLocation(parent,games);
		if(!string.Equals(dest,Home,StringComparison.OrdinalIgnoreCase))
			Patch.Require(!File.Exists(dest)&&(!Directory.Exists(dest)||!Directory.EnumerateFileSystemEntries(dest).Any()),"Folder ocupat. Folosește «Găsește jocul» pentru o instalare existentă.");
		if(Directory.Exists(dest))
			Patch.Require(!Directory.Exists(Patch.Target(dest,".patch"))||!Directory.EnumerateFileSystemEntries(dest).Any(),"Folder ocupat. Alege altă locație.");
		SaveLocation(dest);
		Home=dest;
		LocationWarning=null;
		Forget();
	}
	string VerifiedFile { get { return Registry.Data(Channel.id+".verified"); } }
	internal string DefaultHome { get { return Patch.Target(Registry.Root,"Games/"+Channel.id); } }
	internal bool IsDefault { get { return string.Equals(Home,DefaultHome,StringComparison.OrdinalIgnoreCase); } }
	/// <summary>
	/// Accepts the Client folder, the &lt;id&gt; folder itself, or a parent holding
	/// Games/&lt;id&gt; or &lt;id&gt;. The result must have .patch without a removed marker, and at
	/// least one signed history record, every one of them naming this channel's game executable.
	/// </summary>
	internal string FindHome(string selection,Installation[] games)
	{
		Patch.Require(!Busy && Channel.Connected && Installed==0,"Reconectarea este disponibilă pentru un client neinstalat.");
		string path=Path.GetFullPath(selection);
		Patch.Plain(path);
		Channel.Select();
		DirectoryInfo chosen=new DirectoryInfo(path);
		if(chosen.Name.Equals("Client",StringComparison.OrdinalIgnoreCase))chosen=chosen.Parent;
		if(!chosen.Name.Equals(Channel.id,StringComparison.OrdinalIgnoreCase))
		{
			string namespaced = Patch.Target(chosen.FullName, "Games/" + Channel.id);
			chosen = new DirectoryInfo(Directory.Exists(namespaced) ? namespaced : Patch.Target(chosen.FullName, Channel.id));
		}
		Patch.Require(chosen.Parent!=null && chosen.Name.Equals(Channel.id,StringComparison.OrdinalIgnoreCase),"Alege directorul "+Channel.id+" al ediției selectate.");
		string dest=PreviewLocation(chosen.Parent.FullName,games);
		string meta=Patch.Target(dest,".patch");
		Patch.Require(Directory.Exists(meta)&&!File.Exists(Patch.Target(meta,"removed")),"Alege instalarea "+Channel.id+" cu directoarele Client și .patch.");
		Patch.History evidence=Patch.LoadHistory(meta,Channel.key);
		Patch.Require(evidence.records.Count>0&&evidence.records.All(e=>e.release.game==Channel.game),"Lipsește dovada semnată a instalării pentru această ediție.");
		return dest;
	}
	internal void Attach(string selected,Installation[] games)
	{
		string dest=FindHome(selected,games);
		SaveLocation(dest);
		Home=dest;
		LocationWarning=null;
		Forget();
	}
	/// <summary>
	/// The snapshot is encrypted with DPAPI for the current user; any failure is only logged, so
	/// verification falls back to full hashing later.
	/// </summary>
	void SaveVerified()
	{
		if (Channel.id=="hub"||verified==null) return;
		try{Patch.Store(VerifiedFile,ProtectedData.Protect(Integrity.Save(verified,Root),null,DataProtectionScope.CurrentUser));}
		catch(Exception e){Log(HubLog.Level.Warn,"verified not saved "+e.GetType().Name);}
	}
	/// <summary>
	/// Reads from disk only when no snapshot is in memory; an unreadable file is logged and
	/// ignored.
	/// </summary>
	void LoadVerified()
	{
		if (verified!=null||!File.Exists(VerifiedFile)) return;
		try{verified=Integrity.Load(ProtectedData.Unprotect(File.ReadAllBytes(VerifiedFile),null,DataProtectionScope.CurrentUser),Root);}
		catch(Exception e){Log(HubLog.Level.Warn,"verified not read "+e.GetType().Name);}
	}
	void Forget(){verified=null;File.Delete(VerifiedFile);}
	/// <summary>
	/// Static lock guarding reader, so only one installation reads files for verification at a
	/// time.
	/// </summary>
	static readonly object disk=new object();
	Integrity.Snapshot verified;
	/// <summary>
	/// Installation that may take the disk ahead of others while it is waiting.
	/// </summary>
	internal static volatile Installation Preferred;
	static Installation reader;
	bool waiting;
	/// <summary>
	/// Called before each file read during a probe. The current reader keeps the disk unless a
	/// different Preferred installation is waiting, in which case it gives it up and wakes the
	/// others. A waiter polls every 100 ms, throwing on cancellation, until no reader holds the
	/// disk and no other Preferred is waiting, then claims it. waiting lets others see this
	/// instance as a Preferred waiter.
	/// </summary>
	void Turn(CancellationToken token)
	{
		lock(disk)
		{
			Func<bool> lighter = () => Preferred!=null && !ReferenceEquals(Preferred,this) && Preferred.waiting;
			if(ReferenceEquals(reader,this))
			{
				if(!lighter()) return;
				reader=null;
				Monitor.PulseAll(disk);
			}
			waiting=true;
			try
			{
				while(reader!=null||lighter())
				{
					Detail="În coadă";
					token.ThrowIfCancellationRequested();
					Monitor.Wait(disk,100);
				}
				reader=this;
			}
			finally{waiting=false;}
		}
	}
	/// <summary>
	/// Releases the disk only if this instance holds it; the probe's finally calls it even on
	/// errors.
	/// </summary>
	void Leave()
	{
		lock(disk)if(ReferenceEquals(reader,this))
		{
			reader=null;
			Monitor.PulseAll(disk);
		}
	}
	void Remember(Release release)
	{
		verified=Integrity.Remember(Root,release,DateTime.UtcNow);
		SaveVerified();
	}
	/// <summary>
	/// Runs the snapshot-aware check and passes whether the game is running. On failure the first
	/// bad path goes to Broken and the snapshot is dropped; on success it is saved again unless the
	/// mode was "session".
	/// </summary>
	bool Unchanged(Release release,CancellationToken token,Action<string,int> reading=null)
	{
		var r=Integrity.Verify(Root,release,verified,Active>0,DateTime.UtcNow,token,reading);
		Rehashed=r.Hashed;LastIntegrity=r.ToString();Log("integrity "+LastIntegrity);
		if(!r.Ok){Broken=r.Failed;Forget();}
		else if(r.Mode!="session")SaveVerified();
		return r.Ok;
	}
	/// <summary>
	/// A saved "./" path is relative to the registry root. It is used only if it passes Destination
	/// and still has a .patch folder; otherwise, or on any listed error, the default Home stays and
	/// a warning is set. A missing setting file gives no warning.
	/// </summary>
	void LoadLocation()
	{
		if(!File.Exists(Setting))return;
		try
		{
			string saved=File.ReadAllText(Setting).Trim();
			string dest=saved.StartsWith("./",StringComparison.Ordinal)?Patch.Target(Registry.Root,saved.Substring(2)):saved;
			string destination=Destination(dest);
			if(Directory.Exists(Patch.Target(destination,".patch")))
			{
				Home=destination;
				return;
			}
		}
		catch(IOException){}
		catch(ArgumentException){}
		catch(UnauthorizedAccessException){}
		catch(InvalidDataException){}
		catch(NotSupportedException){}
		LocationWarning="Locația veche lipsește. Poți reconecta jocul din meniul Client.";
	}
	/// <summary>
	/// Same checks as Relocate, except this installation is skipped so its own Home does not count
	/// as an overlap.
	/// </summary>
	internal string PreviewLocation(string parent,Installation[] games)
	{
		string dest=Destination(parent);
		foreach(Installation g in games) if(!ReferenceEquals(g,this)) Patch.Require(!Below(dest,g.Home)&&!Below(g.Home,dest),"Locația se suprapune peste alt client.");
		return dest;
	}
	/// <summary>
	/// The default location is stored as no file. Otherwise the parent folder is written, relative
	/// when it is under the registry root: root C:\R and dest C:\R\X\game store "./X".
	/// </summary>
	void SaveLocation(string dest)
	{
		string file=Setting;
		Patch.Plain(file);
		if(string.Equals(dest,DefaultHome,StringComparison.OrdinalIgnoreCase))
		{
			File.Delete(file);
			return;
		}
		string parent=Path.GetDirectoryName(dest);
		if(Below(parent,Registry.Root)&&parent.Length>Registry.Root.Length)
			parent="./"+parent.Substring(Registry.Root.Length+1).Replace('\\','/');
		Patch.Store(file,Encoding.UTF8.GetBytes(parent));
	}
	string Setting{get{return Registry.Data(Channel.id+".path");}}
	internal int Rehashed;
	internal string Broken;
	internal bool Launched;
	string Removed { get { return Patch.Target(Meta, "removed"); } }
	/// <summary>
	/// False while the feed is coming_soon or in development, distribution is paused, or the hub is
	/// older than the feed's minimum version.
	/// </summary>
	internal bool DistributionEnabled { get { return Channel.Connected && Channel.content != null && Channel.content.enabled && Channel.content.minimumHub<=HubVersion && !new[]{"coming_soon","development"}.Contains(Channel.content.status) && !Channel.content.DistributionPaused; } }
	internal bool CanInstall { get { return DistributionEnabled; } }
	internal bool CanPlay
	{
		get
		{
			string s = Channel.CurrentStatus;
			return s != "maintenance" && s != "offline" && !Channel.content.LaunchBlocked;
		}
	}
	internal string LocationWarning;
	internal long RequiredSpace;
	/// <summary>
	/// Button label. Transfer shows Pause and Paused shows Continue, because the button toggles;
	/// without a state, Partial turns Install into Continue.
	/// </summary>
	internal string ActionText
	{
		get
		{
			if (!Busy && !CanInstall) return Channel.content.status=="coming_soon"?"În curând":"Indisponibil";
			switch(State)
			{
				case Phase.Starting: return "Se deschide…";
				case Phase.Checking: return "Se verifică…";
				case Phase.Commit: return "Se instalează…";
				case Phase.Transfer: return "Pauză";
				case Phase.Paused: return "Continuă";
				case Phase.Queued: return "În coadă";
				case Phase.Ready: return "Joacă";
				case Phase.Running: return "Joc pornit";
				case Phase.Configuring: return "Configurare";
				case Phase.Update: return "Actualizează";
				case Phase.Error: return "Reîncearcă";
				case Phase.Repair: return "Repară";
				case Phase.Stopping: return "Se oprește…";
				default: return Partial ? "Continuă" : "Instalează";
			}
		}
	}
	internal string Badge
	{
		get
		{
			switch(State)
			{
				case Phase.Transfer: return "Se descarcă";
				case Phase.Repair: return "Necesită reparare";
				case Phase.Update: return "Necesită actualizare";
				case Phase.Paused: return "În pauză";
				case Phase.Queued: return "În coadă";
				case Phase.Commit: return "Se instalează";
				default: return Installed > 0 ? "Instalat" : "Neinstalat";
			}
		}
	}
	/// <summary>
	/// Joins up to four exceptions from the inner chain (first message line each, plus the object
	/// name for disposal errors) with the first five "at" stack frames, with file and line suffixes
	/// cut off.
	/// </summary>
	internal static string Describe(Exception e)
	{
		var parts=new List<string>();
		for(var x=e;x!=null&&parts.Count<4;x=x.InnerException)
		{
			var d=x as ObjectDisposedException;
			parts.Add(x.GetType().Name+(d!=null&&d.ObjectName!=null?"("+d.ObjectName+")":"")
				+": "+((x.Message??"").Split('\n')[0].Trim()));
		}
		var frames=(e.StackTrace??"").Split('\n').Select(l=>l.Trim()).Where(l=>l.StartsWith("at ")).Take(5)
			.Select(l=>{int i=l.IndexOf(" in ",StringComparison.Ordinal);return i>0?l.Substring(0,i):l;});
		return string.Join(" <- ",parts)+" | "+string.Join(" | ",frames);
	}
	internal void Log(string msg){Log(HubLog.Level.Info,msg);}
	internal void Log(HubLog.Level level,string msg){HubLog.Write(Registry.Data("Logs/"+Channel.id+".log"),level,Channel.id,msg);}
	/// <summary>
	/// The state changes before the token is cancelled, so the UI shows Stopping at once; setting
	/// the gate wakes a worker that is blocked while paused.
	/// </summary>
	internal void Cancel()
	{
		if(!Cancellable)return;
		State=Phase.Stopping;
		cancel.Cancel();
		gate.Set();
	}
	/// <summary>
	/// Commit, Starting and other phases cannot be cancelled, so file replacement is never cut off
	/// through this path.
	/// </summary>
	internal bool Cancellable { get { return Busy && cancel!=null && (State == Phase.Queued || State==Phase.Paused || State==Phase.Checking || State==Phase.Transfer); } }
	/// <summary>
	/// The gate is reset before the state becomes Paused, so the worker stops before the UI reports
	/// the pause.
	/// </summary>
	internal void Toggle()
	{
		if(State==Phase.Paused){State=Phase.Transfer;gate.Set();return;}
		if(State==Phase.Transfer){gate.Reset();State=Phase.Paused;}
	}
	/// <summary>
	/// Returns at once while another operation runs. Poll leaves state and progress alone so a
	/// background check does not wipe what is shown; play/config and other operations reset them
	/// first. The work runs on the thread pool, and finally recomputes Partial and releases Busy
	/// and the token.
	/// </summary>
	internal async Task Run(string op)
	{
		if(Busy)return;Launched=false;
		Busy=true;Op=op;cancel=new CancellationTokenSource();gate.Set();
		if(op == "play" || op == "config") { State = Phase.Starting; Detail = op == "play" ? "Se deschide jocul…" : "Se deschide configuratorul…"; }
		else if(op != "poll") { Percent=FilePercent=0;Total=Done=Speed=0;Detail="Verificare fișiere";State=Phase.Checking; }
		try
		{
			await Task.Run(() => Execute(op, cancel.Token));
		}
		catch(Exception e)
		{
			// After a cancel the state falls back to Ready or Empty depending on Installed; any
			// other error gives Error plus a detailed warning log line.
			bool cancelled = cancel.IsCancellationRequested;
			Detail = cancelled ? "Operațiune anulată. Fișierele validate au fost păstrate." :
				e is WebException ? "Conexiune indisponibilă. Verifică rețeaua și canalul." :
				e is UnauthorizedAccessException ? "Nu ai drepturi de scriere în director." :
				e is FileNotFoundException || e is DirectoryNotFoundException ? "Fișier sau canal local indisponibil." :
				e is InvalidDataException ? e.Message :
				(e is IOException && e.HResult == unchecked((int)0x80070020) && e.Message.Contains("install.lock")) ? "Un alt Hub lucrează deja la acest joc. Închide-l pe celălalt, apoi încearcă din nou." : "Operațiune nereușită. " + e.Message;
			State=cancelled?Installed>0?Phase.Ready:Phase.Empty:Phase.Error;
			Log(op+" "+(cancelled?"cancel":e.GetType().Name+" "+e.HResult));
			if(!cancelled)Log(HubLog.Level.Warn,"detail "+Describe(e));
		}
		finally{Partial=HasPartial();Busy=false;cancel.Dispose();cancel=null;}
	}
	/// <summary>
	/// Verify drops the saved snapshot and then runs as probe, forcing a full hash of every file.
	/// </summary>
	internal void Execute(string op, CancellationToken token)
	{
		Channel.Select();
		if(op=="verify"){Forget();op="probe";}
		if(op=="probe" || op=="poll")
		{
			// A 404 means the feed is not yet published and is not an error; other failures change
			// an "online" status to "unknown" and record FeedError. The HTTP response is disposed
			// either way.
			if (Channel.content!=null)
			{
				try { Channel.content=Channel.Refresh();FeedError=""; }
				catch(Exception e)
				{
					var we = e as WebException;var hr = we==null?null:we.Response as HttpWebResponse;
					if(hr!=null && hr.StatusCode==HttpStatusCode.NotFound){FeedError="";Log("feed not published yet");}
					else
					{
						if(Channel.content.status=="online")Channel.content.status="unknown";
						FeedError="Conținut online indisponibil";Log("feed "+e.GetType().Name);
					}
					if(hr!=null)hr.Dispose();
				}
			}
		}
		if (!Channel.Connected)
		{
			Detail = Channel.content.status == "coming_soon" ? "Lansarea nu a fost anunțată." : "Canalul de distribuție nu este configurat.";
			State = Phase.Empty;return;
		}
		if(op == "remove") { Uninstall(); return; }
		if(op == "play" || op == "config") { Launch(op, token); return; }
		// Checks the signed manifest only. A version lower than the installed one is rejected; a
		// higher one with a client installed becomes Update; from Error or Empty a full probe
		// follows.
		if(op == "poll")
		{
			if(Channel.content!=null && !DistributionEnabled) { Detail = Channel.content.Status; State = Phase.Empty; return; }
			var mf = Channel.Manifest(token);
			Release pr = Channel.Check(mf);
			Available = pr.version;Size = pr.files.Sum(f=>f.size);RequiredSpace = Estimate(pr);
			Patch.Require(Available >= Installed,"Versiune anterioară respinsă.");
			if(Installed > 0 && Available > Installed) { State = Phase.Update; Detail = "Este disponibilă o versiune nouă"; }
			else if(State==Phase.Error||State==Phase.Empty)Execute("probe",token);
			return;
		}
		// Rebuilds the state from disk. Pending intents in the signed history mean an interrupted
		// install and give Repair before any network access. With versions equal, the history must
		// be ready and its stored manifest bytes identical to the fresh ones, else Repair.
		if(op == "probe")
		{
			Installed=Available=Size=Occupied=0;HasConfig=false;
			if(Directory.Exists(Meta) && !File.Exists(Removed))
			{
				Patch.History evidence=Patch.LoadHistory(Meta,Channel.key);
				if(evidence.installed!=null)
				{
					Installed=evidence.installed.release.version;
					Occupied=evidence.installed.release.files.Sum(x=>x.size);
				}
				if(evidence.intents.Count>0){State=Phase.Repair;Detail="Instalare întreruptă. Reia verificarea.";return;}
			}
			if(Channel.content!=null && !DistributionEnabled)
			{
				Detail=Channel.content.minimumHub>HubVersion?"Actualizează Hub-ul.":Channel.content.Status;
				State=Phase.Empty;return;
			}
			byte[] wire=Channel.Manifest(token);
			Release check = Channel.Check(wire);
			Available=check.version;Size=check.files.Sum(x=>x.size);RequiredSpace=Estimate(check);
			if(Installed==0){State=Phase.Empty;Partial=HasPartial();Detail=LocationWarning??(Partial?"Descărcare întreruptă. Continuă de unde a rămas.":"Pregătit pentru instalare");return;}
			Patch.Require(Available>=Installed,"Versiune anterioară respinsă.");
			if(Installed<Available){State=Phase.Update;Detail="Este disponibilă o versiune nouă";return;}
			Patch.History history=Patch.LoadHistory(Meta,Channel.key);
			if(!history.ready||!history.installed.wire.SequenceEqual(wire)){State=Phase.Repair;Detail="Verifică instalarea";return;}
			try
			{
				Action<string,int> reading=(path,n)=>{
					Turn(token);
					Detail="Verificare · "+path;Percent=n;};
				LoadVerified();
				// A snapshot made for this exact manifest allows the faster snapshot-aware check
				// instead of hashing every file below.
				if(verified!=null && verified.ManifestSha==Integrity.Id(check))
				{
					if(Unchanged(check,token,reading)) Ready(check);
					else{State=Phase.Repair;Detail="Lipsește sau este deteriorat · "+Broken;}
					return;
				}
				int i=0;
				foreach(Entry entry in check.files.Where(f=>!f.seed))
				{
					token.ThrowIfCancellationRequested();
					string path=Patch.Target(Root,entry.path);
					// Progress counts seed files in the denominator: the 4th checked file of 10
					// entries shows 100*3/10 = 30.
					reading(entry.path,100*i++/check.files.Length);
					if(File.Exists(path)&&Patch.Matches(path,entry,token,n=>FilePercent=n))continue;
					State=Phase.Repair;
					Detail="Lipsește sau este deteriorat · "+entry.path;
					return;
				}
				Finish(check);
			}
			finally{Leave();}
			return;
		}
		// Installing, updating and repairing go through here. They stop while any game window
		// runs, and a failed count stores Unknown before throwing.
		Patch.Require(Channel.content==null||CanInstall,"Canal indisponibil.");
		if(Channel.id != "hub")
		{
			int active;
			try { active = CountGames(); } catch(Exception e) { Active = Unknown; throw new IOException("Nu pot verifica dacă jocul rulează. Operațiunea a fost oprită.", e); }
			Active = active;
			Patch.Require(active == 0, "Închide toate ferestrele jocului înainte de actualizare sau reparare.");
		}
		State=Phase.Queued;Detail="În așteptare";
		// Hub work gets priority 100 and games 50 in the shared scheduler; the lease is held for
		// the whole sync.
		using(var lease=Scheduler.Default.Begin(Home,Channel.id=="hub"?Scheduler.Hub:Scheduler.User,token))
		{
		State=Phase.Checking;Detail="Verificare manifest";
		Stopwatch clock=Stopwatch.StartNew();long last=0;
		var policy=new RetryPolicy();
		// One download attempt. Each progress report waits for the pause gate, checks cancellation
		// and charges only the newly received bytes to the shared rate limit.
		Patch.Download attempt=(item,dest,max,ct,p)=>
		{
			long prev=dest.Position;
			Channel.Get(item,dest,max,ct,p==null?null:new Action<long>(
				delegate(long n){gate.Wait(ct);ct.ThrowIfCancellationRequested();if(n>prev)RateLimiter.Wait(n-prev,ct);prev=n;p(n);}));
		};
		// Holds a transfer slot around the retrying download; after a retry the slot is taken
		// again at priority 50 and the speed clock restarts. A downloaded manifest is checked at
		// once; for the hub (no content feed) it must be newer than the running hub.
		Patch.Download fetch=(item,dest,max,ct,p)=>
		{
			var slot=Scheduler.Default.Transfer(item==FilePolicy.Manifest?Scheduler.Hub:Scheduler.User,ct);
			try
			{
				Transfer.Run(attempt,item,dest,max,ct,p,policy,(ms,why)=>
				{
					Speed=0;Detail="Reconectare…";Log(HubLog.Level.Warn,"retry in "+ms+" ms ("+why+") "+item);
					// Do not hold the download slot while sleeping; otherwise a failing
					// small HTTP request can starve Hub/Game and manifest metadata.
					slot.Dispose();
					ct.WaitHandle.WaitOne(ms);ct.ThrowIfCancellationRequested();gate.Wait(ct);
					slot=Scheduler.Default.Transfer(Scheduler.User,ct);
					clock.Restart();last=Done;
				},Channel.local==null,item==FilePolicy.Manifest);
			}
			finally{slot.Dispose();}
			if(item==FilePolicy.Manifest)
			{
				var check=Channel.Check(((MemoryStream)dest).ToArray());
				if(Channel.content==null)Patch.Require(check.version>HubVersion,"Hub-ul este la zi.");
				Available=check.version;Size=check.files.Sum(f=>f.size);
			}
		};
		// Stage progress below 90 is scaled to 0–30 (p=60 gives 20), 90 and above is shown as is,
		// and Percent never goes down. Pausing applies only before commit; 90 and above marks
		// Commit.
		Action<string,int> status=(s,p)=>
		{
			Detail=s;
			Percent=Math.Max(Percent,p>=90?p:p/3);
			if(p<90)gate.Wait(token);
			if(p>=90)State=Phase.Commit;
			else if(s.StartsWith("Descărcare")&&gate.IsSet)State=Phase.Transfer;
		};
		// Transfer progress fills 30–89: half the bytes done gives 30+29 = 59. Speed is sampled at
		// least 350 ms apart from the byte delta; a count of 0 restarts the sample.
		Action<long,long> meter=(n,t)=>
		{
			Total=t;Done=n;
			if(t>0)Percent=Math.Max(Percent,30+(int)(59.0*n/t));
			if(n==0){clock.Restart();last=0;}
			if(clock.ElapsedMilliseconds>=350){Speed=Math.Max(0,(n-last)*1000/clock.ElapsedMilliseconds);clock.Restart();last=n;}
		};
		Release release = Patch.Sync(Home,Channel.key,fetch,token,status,n=>FilePercent=Math.Max(0,n),null,false,meter,false,Channel.config,Channel.local==null?ParallelDownloads:1);
		// The removed marker goes away only after a successful sync, so an uninstalled client
		// becomes installed again.
		File.Delete(Removed);
		if(Channel.id!="hub"&&Installed!=release.version)Log("installed v"+release.version);
		Finish(release);
		Log("verified v"+release.version);
		}
	}
	/// <summary>
	/// Needs an installed, verified, not removed client. install.lock is held exclusively during
	/// launch, so another hub's operation fails with a sharing violation. The manifest, signed
	/// history and file integrity are checked again, and a newer manifest turns this into Update
	/// instead of starting.
	/// </summary>
	void Launch(string op, CancellationToken token)
	{
		Patch.Require(CanInstall && (op != "play" || CanPlay) && Installed > 0 && verified != null && !File.Exists(Removed), "Verifică instalarea înainte de pornire.");
		using(var busy=File.Open(Patch.Target(Meta,"install.lock"),FileMode.OpenOrCreate,FileAccess.Write,FileShare.None))
		{
		byte[] wire = Channel.Manifest(token);
		Release release = Channel.Check(wire);
		Available=release.version;
		if(Available>Installed){State=Phase.Update;Detail="Este disponibilă o versiune nouă";return;}
		Patch.Require(Available==Installed,"Versiune anterioară respinsă.");
		Patch.History evidence=Patch.LoadHistory(Meta,Channel.key);
		if(!evidence.ready||!evidence.installed.wire.SequenceEqual(wire)||!Unchanged(release,token)){State=Phase.Repair;Detail="Fișiere modificate. Verifică sau repară instalarea.";return;}
		string target = op == "play" ? Channel.game : Channel.config;
		Entry launchEntry=release.files.SingleOrDefault(x=>x.path==target&&!x.seed);
		Patch.Require(launchEntry!=null,"Executabil absent din versiunea semnată.");
		// session.lock is held exclusively until the configurator exits or the game's start check
		// ends.
		using(var session=File.Open(Patch.Target(Meta,"session.lock"),FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None))
		{
			if(op=="config")CheckProcess();
			else if(!string.IsNullOrEmpty(Channel.config))Patch.CheckRunning(Root,new[]{Channel.config});
			// The language is written only when no game copy runs, so a running client's config is
			// not changed under it.
			Active=CountGames();
			if(Active==0)ApplyLanguage();
			string exe=Patch.Target(Root,target);
			// The executable stays open while its size and hash are checked and the process
			// starts.
			using(var input=File.OpenRead(exe))
			{
				Patch.Require(input.Length==launchEntry.size&&Patch.Hash(input)==launchEntry.sha256,"Executabil modificat.");
				// For the configurator, the settings file's write time is noted before start; if
				// it changed after exit, the hub applies the client settings.
				string settings=op=="config"&&Channel.id!="hub"?Patch.Target(Root,"metin2.cfg"):null;
				DateTime before=settings==null?DateTime.MinValue:File.GetLastWriteTimeUtc(settings);
				using(Process p=Process.Start(new ProcessStartInfo(exe){UseShellExecute=false,WorkingDirectory=Path.GetDirectoryName(exe)}))
				{
				State=op=="play"?Phase.Running:Phase.Configuring;
				Detail=ActionText;
				if(op=="config"){p.WaitForExit();if(settings!=null&&File.Exists(settings)&&File.GetLastWriteTimeUtc(settings)!=before)Patch.ApplyClientSettings(Home);}
				else
				{
					// A null process or an exit within 450 ms counts as an immediate close, and
					// the client returns to Ready without setting Launched.
					if(p==null||p.WaitForExit(450))
					{
						Detail="Jocul s-a închis imediat. Verifică limita de clienți.";
						State=Phase.Ready;return;
					}
					Launched=true;
					Active=CountGames();
				}
				}
			}
		}
		State=Phase.Ready;Detail="Client pregătit";
		}
	}
	/// <summary>
	/// Saves a new verification snapshot and then marks the release ready; Ready alone is used when
	/// the existing snapshot was just confirmed.
	/// </summary>
	void Finish(Release r){Remember(r);Ready(r);}
	void Ready(Release r)
	{
		Installed=Available=r.version;Occupied=Size=r.files.Sum(x=>x.size);
		RequiredSpace=Estimate(r);
		HasConfig=r.files.Any(f=>f.path==Channel.config&&!f.seed);
		Percent=FilePercent=100;State=Phase.Ready;
		Detail="Client verificat și pregătit";
	}
	/// <summary>
	/// Counts each distinct hash once as cache, adds every file's size and 16 MiB of margin. Files
	/// 100 and 100 with the same hash plus 50 give 150 + 250 + 16777216. An overflow throws instead
	/// of wrapping.
	/// </summary>
	internal static long Estimate(Release release)
	{
		Entry[]files=release.files;
		long cache=files.GroupBy(f=>f.sha256).Sum(group=>group.First().size);
		return checked(cache+files.Sum(f=>f.size)+16777216);
	}
	/// <summary>
	/// Runs under install.lock after checking that no client runs and that the ready release names
	/// this game. Non-seed files are retired and the removed marker written, which probe and
	/// FindHome honour. Seed files, .patch and the language file stay.
	/// </summary>
	internal void Uninstall()
	{
		Channel.Select();
		using(var busy=File.Open(Patch.Target(Meta,"install.lock"),FileMode.OpenOrCreate,FileAccess.Write,FileShare.None))
		{
		CheckProcess();
		Release installed=Patch.Ready(Meta,Channel.key);
		Patch.Require(installed.game==Channel.game,"Alt client.");
		State=Phase.Commit;Detail="Dezinstalare";
		foreach(Entry f in installed.files.Where(x=>!x.seed))
		{
			string file=Patch.Target(Root,f.path);
			if(File.Exists(file))Patch.Retire(Home,file);
		}
		Patch.Store(Removed,new byte[]{1});
		}
		Forget();Installed=Occupied=0;HasConfig=false;State=Phase.Empty;
		Detail="Dezinstalat. Preferințele au fost păstrate.";
		Log("uninstall");
	}
}
