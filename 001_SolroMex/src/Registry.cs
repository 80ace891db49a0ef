/*
 * Loads the launcher's embedded channel list and turns each entry into a Channel that can fetch
 * and check releases and editorial bulletins. Registry.Load deserializes servers.json and gives
 * each channel its embedded public key and allowed-file list. It rejects bad ids, duplicate or
 * short keys, non-HTTPS addresses and unapproved executables. A Channel reads files from a local
 * folder or its HTTPS endpoint and decodes signed release lists with its key. It replaces its
 * Content from a cached or downloaded signed feed whose revision does not go back. Channel.Select
 * hands the allowed list to the shared FilePolicy, so it runs before checks that depend on it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using SolroMex;

class Channel {
    public string id, edition, theme, game, config, policy, endpoint, feed, liveUrl;
    public bool longPoll;
    /// <summary>
    /// Live status snapshot, consulted only while it reports itself Fresh.
    /// </summary>
    internal LiveStatus board;
    public int level;
    public string[] languages;
    public Content content;
    /// <summary>
    /// key is the embedded RSA public key XML, null when the channel has no key resource; when
    /// local is non-null, Get reads from that folder instead of the endpoint.
    /// </summary>
    internal string key, local;
    internal string[] allowed;

    /// <summary>
    /// A disabled channel and the four pinned states always win. Otherwise a fresh board wins, and
    /// a channel with a live URL but no fresh board reports "unknown" rather than a possibly stale
    /// pinned value. Example: pinned "maintenance" is returned even with a fresh board.
    /// </summary>
    internal string CurrentStatus {
        get {
            string pinned = content.EffectiveStatus;
            if(!content.enabled || pinned == "development" || pinned == "coming_soon" ||
               pinned == "maintenance" || pinned == "offline")
                return pinned;
            if(board != null && board.Fresh) return board.status;
            if(!string.IsNullOrEmpty(liveUrl)) return "unknown";
            return pinned;
        }
    }
    internal string StatusLabel { get { return Content.Describe(CurrentStatus); } }

    /// <summary>
    /// For key "terms" and language "ro" this tries "terms.ro" first, then plain "terms", and
    /// returns null when neither link exists.
    /// </summary>
    internal string PageUrl(string key, string language) {
        string url;
        if(content.links.TryGetValue(key + "." + language, out url) ||
           content.links.TryGetValue(key, out url)) return url;
        return null;
    }

    internal string Label { get { return edition + "  ·  Lv. 1–" + level; } }
    /// <summary>
    /// Needs a key plus a source: either a local folder or an endpoint.
    /// </summary>
    internal bool Connected { get { return key != null && (local != null || !string.IsNullOrEmpty(endpoint)); } }

    internal void Select() { FilePolicy.Select(allowed); }

    /// <summary>
    /// Local reads resume at the target's current position: the source seeks to the same offset,
    /// the copy is capped at max minus that offset, and progress is shifted to absolute counts.
    /// Example: target at 4096 with max 10000 copies at most 5904 bytes and reports n+4096.
    /// </summary>
    internal void Get(string item, Stream target, long max, System.Threading.CancellationToken token, Action<long> progress) {
        Patch.Require(Connected, "Canal neconfigurat.");
        if(local == null) { Patch.Fetch(new Uri(new Uri(endpoint), item), target, max, token, progress); return; }
        using(FileStream source = File.OpenRead(Patch.Target(local, item))) {
            long start = target.Position; source.Position = start;
            Patch.Copy(source, target, max - start, token, progress == null ? null
                : new Action<long>(delegate(long n) { progress(n + start); }));
        }
    }

    /// <summary>
    /// Selects this channel's policy before decoding. The release must name the channel's game and
    /// be no older than minimumGame. Each file path is passed through Patch.Target under Root and
    /// the result is discarded, so that mapping acts only as a check over the whole list.
    /// </summary>
    internal Release Check(byte[] data) {
        Select();
        Release rel = Patch.Decode(data, key, false);
        Patch.Require(rel.game == game && (content == null || rel.version >= content.minimumGame), "Versiune sau executabil incompatibil.");
        foreach(Entry f in rel.files) Patch.Target(Registry.Root, f.path);
        return rel;
    }
    internal byte[] Manifest(System.Threading.CancellationToken token) {
        using(MemoryStream ms = new MemoryStream()) {
            // The release list is capped at 8 MiB.
            Get(FilePolicy.Manifest, ms, Patch.ManifestLimit, token, null);
            return ms.ToArray();
        }
    }

    /// <summary>
    /// The fixed header is prepended before verification, so a signature over the bare body does
    /// not verify as a feed.
    /// </summary>
    internal static byte[] Signed(byte[] body) {
        return System.Text.Encoding.ASCII.GetBytes("GE-FEED-v1\n").Concat(body).ToArray();
    }
    /// <summary>
    /// Wire format is an ASCII base64 signature, a newline, then the JSON body. The newline must
    /// sit after byte 0 and before byte 1024, and the whole message is at most 256 KiB. The body is
    /// decoded with a throwing UTF-8 decoder, and Validate runs only after the signature passes.
    /// </summary>
    internal Content VerifyContent(byte[] wire) {
        int split = Array.IndexOf(wire, (byte)10);
        Patch.Require(split > 0 && split < 1024 && wire.Length <= 262144, "Buletin invalid.");
        byte[] body = Enumerable.Skip(wire, split + 1).ToArray();
        using(System.Security.Cryptography.RSACryptoServiceProvider rsa = Patch.Rsa()) {
            rsa.FromXmlString(key);
            Patch.Require(rsa.VerifyData(Signed(body), "SHA256", Convert.FromBase64String(
                System.Text.Encoding.ASCII.GetString(wire, 0, split))), "Semnătură editorială invalidă.");
        }
        Content c = new JavaScriptSerializer().Deserialize<Content>(new System.Text.UTF8Encoding(false, true).GetString(body));
        c.Validate(); return c;
    }

    /// <summary>
    /// A cached feed replaces the current content only when its revision is at least as new. The
    /// field is set before any download, so a network failure leaves the cached version in use. A
    /// downloaded feed with a lower revision is rejected. An equal revision is neither stored nor
    /// returned, and only a strictly newer one is written to the cache and returned. Example:
    /// embedded 3, cache 5, remote 5 returns the cached 5 without rewriting the file.
    /// </summary>
    internal Content Refresh() {
        string cache = Registry.Data(id + ".feed");
        Content current = content;
        if(File.Exists(cache)) {
            Content cached = VerifyContent(File.ReadAllBytes(cache));
            if(cached.revision >= current.revision) current = cached;
        }
        content = current;
        if(string.IsNullOrEmpty(feed)) return current;
        using(MemoryStream ms = new MemoryStream()) {
            Patch.Fetch(Registry.Web(feed), ms, 256*1024, System.Threading.CancellationToken.None, null);
            byte[] wire = ms.ToArray(); Content updated = VerifyContent(wire);
            Patch.Require(updated.revision >= current.revision, "Revizie editorială veche.");
            if(updated.revision > current.revision) { Patch.Store(cache, wire); current = updated; }
        }
        return current;
    }
}

class Registry {
    internal static string Root = Boot.InstallRoot(AppDomain.CurrentDomain.BaseDirectory);
    public string brand;
    public long version;
    public Channel[] channels;

    /// <summary>
    /// Every launcher data file lives under the Launcher folder of the install root.
    /// </summary>
    internal static string Data(string name) { return Patch.Target(Root, "Launcher/" + name); }

    /// <summary>
    /// Returns null when the named resource is not embedded.
    /// </summary>
    static internal string Read(string name) {
        using(Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream(name)) {
            return s == null ? null : new StreamReader(s).ReadToEnd();
        }
    }

    /// <summary>
    /// Accepts only absolute https URIs with no user info and no control characters; anything else
    /// throws InvalidDataException.
    /// </summary>
    static internal Uri Web(string s) {
        Uri u;
        if(!Uri.TryCreate(s, UriKind.Absolute, out u) || u.Scheme != "https" ||
           !string.IsNullOrEmpty(u.UserInfo) || s.Any((char c) => char.IsControl(c)))
            throw new InvalidDataException("Este necesară o adresă HTTPS validă.");
        return u;
    }

    internal static Registry Load() {
        Registry boot = new JavaScriptSerializer().Deserialize<Registry>(Read("servers.json"));
        HashSet<string> ids = new HashSet<string>();
        HashSet<string> keys = new HashSet<string>();
        Patch.Require(boot.version > 0 && boot.brand.Length <= 32, "Marcă sau versiune invalidă.");
        foreach(Channel c in boot.channels) {
            // Ids are a lowercase letter plus 1 to 29 of lowercase letters, digits, underscore or
            // hyphen, so 2 to 30 characters, and must be unique across channels.
            Patch.Require(Regex.IsMatch(c.id, @"\A[a-z][a-z0-9_-]{1,29}\z") && ids.Add(c.id), "ID invalid.");
            c.key = Read(c.id + ".xml");
            if(c.key != null) using(System.Security.Cryptography.RSACryptoServiceProvider rsa = Patch.Rsa()) {
                rsa.FromXmlString(c.key);
                // Keys are compared by their exported public XML, so two channels cannot share one
                // key even if written differently.
                Patch.Require(rsa.PublicOnly && rsa.KeySize >= 3072 && keys.Add(rsa.ToXmlString(false)),
                    "Folosește chei publice distincte de minimum 3072 biți.");
            }
            c.allowed = Read(c.id + ".list").Split(new[]{'\r','\n'}, StringSplitOptions.RemoveEmptyEntries);
            // The channel's list is selected before Classify runs on its executables.
            c.Select();
            foreach(string exe in new[]{c.game, c.config}.Where((string x) => !string.IsNullOrEmpty(x)))
                Patch.Require(exe.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) && FilePolicy.Classify(exe) == FileRole.Managed, "Executabil neaprobat.");
            if(!string.IsNullOrEmpty(c.endpoint)) {
                // The trailing slash makes item names resolve beneath the endpoint instead of
                // replacing its last path segment.
                Patch.Require(Web(c.endpoint).AbsoluteUri.EndsWith("/") && c.key != null, "Canal incomplet.");
            }
            if(!string.IsNullOrEmpty(c.liveUrl)) Web(c.liveUrl);
            if(!string.IsNullOrEmpty(c.feed)) { Web(c.feed); Patch.Require(c.key != null, "Cheie lipsă."); }
            // Ordinary channels need valid content, a positive level and a known theme. The hub
            // channel instead must name its fixed executable and allow exactly one file.
            if(c.id != "hub") {
                c.content.Validate(); Patch.Require(c.level > 0 && (c.theme == "classic" || c.theme == "modern"), "Temă invalidă.");
            } else Patch.Require(c.game == Boot.PayloadName && c.allowed.Length == 1, "Pachet Hub invalid.");
        }
        // Clears the selection so no channel's list stays active after loading.
        FilePolicy.Select(null);
        return boot;
    }
}
