// Stand-in for the DALNOZO transfer server, which cannot be had on this machine. It exists to run and
// test the program locally: it speaks the protocol that the program's callers use (src/Core/Api.cs,
// src/Core/FolderSync.cs, src/App.cs, src/UiServer.cs), keeps everything in memory (nothing is
// written to disk, all is lost when it stops) and listens on 127.0.0.1 only. Billing is a stand-in
// too: orders stay unpaid and add no storage, and the only vouchers that exist are those a test adds
// through AddVoucher. The mail with the shop's confirmation code is replaced by a line on the
// console writer.
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace DalneRix.Stubs;

/// <summary>
/// An in-memory HTTP server on loopback that answers JSON actions sent to /api?a=name and serves
/// plain file names from the optional update folder. Each request gets its own task; the body is
/// read first, then Dispatch and reply serialization run under the lock that AddVoucher also takes.
/// register issues a fresh token, replacing the install's previous one, and every other action
/// looks up its caller by that token. A Fail becomes its status with {ok:false,error,message};
/// other exceptions become 500. Uploads go begin, chunks by index, commit. Commit checks version
/// and quota again, and deleted entries keep their bytes, counted as used.
/// </summary>
public sealed class TransferServer : IDisposable
{
    private sealed class Fail(int status, string code, string message) : Exception(message)
    {
        public int Status { get; } = status;
        public string Code { get; } = code;
    }

    private sealed class Install
    {
        public string Id = "", Token = "", Pubkey = "", PcName = "", Machine = "";
        public DateTime LastSeen;
        public readonly List<Package> Packages = new();
        public readonly List<LogLine> Log = new();   // its own account events, kept beside its folders' logs
    }
    private sealed record Package(long Bytes, DateTime ValidUntil, string Source);
    private sealed class Member
    {
        public string InstallId = "", DisplayName = "", Rights = "", Status = "pending", WrappedKey = "";
        public DateTime RequestedAt;
        public DateTime? DecidedAt;
        public int BlockedTries;
        public bool Left;   // a blocked device that left: hidden from its own state, still blocked
    }
    private sealed class Entry
    {
        public string PathId = "", EncMeta = "", ModifiedBy = "";
        public int Version;
        public bool Deleted;
        public byte[]? Content;
        public long Seq;
        public DateTime? DeletedAt;
    }
    private sealed class Folder
    {
        public string Id = "", Name = "", Code = "", Owner = "";
        public long Seq;
        public readonly List<Member> Members = new();
        public readonly Dictionary<string, Entry> Entries = new();
        public readonly List<LogLine> Log = new();
    }
    private sealed record LogLine(long No, DateTime At, string Kind, string Text, string Folder = "");
    private sealed class Upload
    {
        public string Id = "", FolderId = "", PathId = "", Install = "";
        public int BaseVersion, Chunks;
        public long Size;
        public readonly Dictionary<int, byte[]> Parts = new();
    }
    private sealed record Product(int Id, string Name, long Bytes, string Period, int PriceCents);
    private sealed class Voucher(long bytes, int days) { public long Bytes = bytes; public int Days = days; public bool Used; }

    private static readonly Product[] Products =
    [
        new(1, "Speicher 100 GB", 100L << 30, "monat", 299),
        new(2, "Speicher 500 GB", 500L << 30, "monat", 799),
        new(3, "Speicher 1 TB", 1L << 40, "jahr", 9900),
    ];
    private static readonly JsonSerializerOptions Opt = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
    private const string CodeChars = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";

    private readonly object _gate = new();
    private readonly HttpListener _http = new();
    private readonly string? _updateDir;
    private readonly long _baseQuota;
    private readonly TextWriter _console;
    private readonly Dictionary<string, Install> _installs = new(), _tokens = new();
    private readonly Dictionary<string, Folder> _folders = new();
    private readonly Dictionary<string, Upload> _uploads = new();
    private readonly Dictionary<string, Voucher> _vouchers = new();
    private readonly Dictionary<string, string> _shopCodes = new();
    private readonly HashSet<string> _verified = new();
    private long _logNo, _orderNo = 1000;
    private volatile bool _stopped;

    public string Url { get; }

    public TransferServer(int port = 0, string? updateDir = null, long baseQuota = 1L << 30, TextWriter? console = null)
    {
        _updateDir = updateDir;
        _baseQuota = baseQuota;
        _console = console ?? Console.Out;
        if (port == 0)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
        }
        Url = $"http://127.0.0.1:{port}";
        _http.Prefixes.Add(Url + "/");
        _http.Start();
        _ = Task.Run(AcceptLoop);
    }

    /// <summary>Adds a voucher code; redeem accepts it once.</summary>
    public void AddVoucher(string code, long bytes, int days)
    {
        lock (_gate) _vouchers[code.Trim().ToUpperInvariant()] = new Voucher(bytes, days);
    }

    public void Dispose()
    {
        if (_stopped) return;
        _stopped = true;
        try { _http.Stop(); _http.Close(); } catch { }
    }

    // ------------------------------------------------------------------ HTTP

    private async Task AcceptLoop()
    {
        while (!_stopped)
        {
            HttpListenerContext ctx;
            try { ctx = await _http.GetContextAsync(); }
            catch { if (_stopped || !_http.IsListening) break; continue; }
            _ = Task.Run(() => Handle(ctx));
        }
    }

    private async Task Handle(HttpListenerContext ctx)
    {
        int status = 200;
        string type = "application/json; charset=utf-8";
        byte[] body;
        try
        {
            var req = ctx.Request;
            var path = req.Url!.AbsolutePath;
            if (path is "/api/" or "/api")
            {
                using var ms = new MemoryStream();
                await req.InputStream.CopyToAsync(ms);
                // Serialized while the lock is held: replies read live entries, some through lazy queries.
                lock (_gate)
                {
                    var result = Dispatch(req.QueryString["a"] ?? "", req, ms.ToArray());
                    if (result is byte[] raw) { body = raw; type = "application/octet-stream"; }
                    else
                    {
                        var o = JsonSerializer.SerializeToNode(result, Opt)!.AsObject();
                        o.Insert(0, "ok", true);
                        body = JsonSerializer.SerializeToUtf8Bytes(o, Opt);
                    }
                }
            }
            else (body, type) = ServeFile(path);
        }
        catch (Fail f) { status = f.Status; body = Error(f.Code, f.Message); }
        catch (Exception e) { status = 500; body = Error("server", "Unerwarteter Fehler im Server: " + e.Message); }
        try
        {
            ctx.Response.StatusCode = status;
            ctx.Response.ContentType = type;
            ctx.Response.ContentLength64 = body.Length;
            await ctx.Response.OutputStream.WriteAsync(body);
            ctx.Response.Close();
        }
        catch { try { ctx.Response.Abort(); } catch { } }
    }

    private static byte[] Error(string code, string message) =>
        JsonSerializer.SerializeToUtf8Bytes(new { ok = false, error = code, message }, Opt);

    /// <summary>update.json and the files it names, only plain names inside the update folder.</summary>
    private (byte[], string) ServeFile(string path)
    {
        var name = Uri.UnescapeDataString(path.TrimStart('/'));
        var ok = _updateDir != null && name.Length > 0 && name is not ("." or "..")
                 && name == Path.GetFileName(name) && !name.Contains('\\');
        var file = ok ? Path.Combine(_updateDir!, name) : "";
        if (!ok || !File.Exists(file)) throw new Fail(404, "notfound", "Diese Datei gibt es auf dem Server nicht.");
        return (File.ReadAllBytes(file), name.EndsWith(".json") ? "application/json; charset=utf-8" : "application/octet-stream");
    }

    private object Dispatch(string action, HttpListenerRequest req, byte[] raw)
    {
        if (action == "register") return Register(Body(raw));
        var token = req.Headers["X-DALNOZO-Auth"] ?? "";
        if (!_tokens.TryGetValue(token, out var me))
            throw new Fail(401, "auth", "Dieses Gerät ist am Server nicht angemeldet.");
        me.LastSeen = DateTime.UtcNow;
        if (action == "download") return Download(me, req.QueryString["folder"] ?? "", req.QueryString["path_id"] ?? "", req.QueryString["trash"] == "1");
        if (action == "upload_chunk") return UploadChunk(me, req.QueryString["id"] ?? "", req.QueryString["i"], raw);
        var j = Body(raw);
        return action switch
        {
            "state" => State(me),
            "folder_create" => FolderCreate(me, j),
            "folder_rename" => FolderRename(me, j),
            "folder_code" => FolderCode(me, j),
            "folder_remove" => FolderRemove(me, j),
            "join" => Join(me, j),
            "decide" => Decide(me, j),
            "member" => MemberAction(me, j),
            "changes" => Changes(me, j),
            "upload_begin" => UploadBegin(me, j),
            "upload_commit" => UploadCommit(me, j),
            "delete" => Delete(me, j),
            "trash" => Trash(me, j),
            "log" => Log(me),
            "shop_products" => new { products = Products.Select(p => new { id = p.Id, name = p.Name, bytes = p.Bytes, period = p.Period, price_cents = p.PriceCents }) },
            "shop_code" => ShopCode(me, j),
            "shop_verify" => ShopVerify(me, j),
            "shop_order" => ShopOrder(me, j),
            "redeem" => Redeem(me, j),
            _ => throw Invalid("Diese Aktion kennt der Server nicht."),
        };
    }

    // --------------------------------------------------------------- helpers

    private static JsonObject Body(byte[] raw)
    {
        if (raw.Length == 0) return new JsonObject();
        try { return JsonNode.Parse(raw) as JsonObject ?? throw new JsonException(); }
        catch (JsonException) { throw Invalid("Die Anfrage ist kein gültiges JSON-Objekt."); }
    }
    private static string S(JsonObject j, string k) => j[k]?.ToString() ?? "";
    private static long L(JsonObject j, string k) => j[k] is JsonValue v && v.TryGetValue<long>(out var l) ? l
        : long.TryParse(S(j, k), out var p) ? p : 0;
    private static bool B(JsonObject j, string k) => j[k] is JsonValue v && v.TryGetValue<bool>(out var b) ? b : S(j, k) is "1" or "true";
    private static string T(DateTime? t) => t?.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) ?? "";
    private static string Hex(int bytes) => Convert.ToHexString(RandomNumberGenerator.GetBytes(bytes)).ToLowerInvariant();
    private static string NormCode(string c) => new string(c.Where(char.IsLetterOrDigit).ToArray()).ToUpperInvariant();
    private static Fail Invalid(string message) => new(400, "invalid", message);
    private static Fail Forbidden(string message = "Dafür fehlt diesem Gerät die Berechtigung.") => new(403, "forbidden", message);
    private static Fail ReadOnly() => new(403, "readonly", "Dieser Ordner ist für dieses Gerät nur lesbar.");
    private static Fail Conflict() => new(409, "conflict", "Die Datei wurde inzwischen geändert.");
    private static Fail Gone() => new(404, "gone", "Diese Datei gibt es auf dem Server nicht mehr.");

    private string Pc(string installId) => _installs.TryGetValue(installId, out var i) ? i.PcName : installId;

    private void AddLog(Folder f, string kind, string text) => f.Log.Add(new LogLine(++_logNo, DateTime.UtcNow, kind, text));
    private void AddLog(Install i, string kind, string folder, string text) => i.Log.Add(new LogLine(++_logNo, DateTime.UtcNow, kind, text, folder));

    private Folder GetFolder(string id) =>
        _folders.TryGetValue(id, out var f) ? f : throw new Fail(404, "gone", "Diesen Ordner gibt es nicht mehr.");

    private Folder OwnFolder(Install me, string id)
    {
        var f = GetFolder(id);
        return f.Owner == me.Id ? f : throw Forbidden("Das darf nur der Besitzer des Ordners.");
    }

    /// <summary>The folder and the caller's rights; only for the owner or an active member.</summary>
    private (Folder, string) Access(Install me, string id)
    {
        var f = GetFolder(id);
        if (f.Owner == me.Id) return (f, "full");
        var m = f.Members.FirstOrDefault(x => x.InstallId == me.Id && x.Status == "active");
        return m != null ? (f, m.Rights) : throw Forbidden("Dieses Gerät hat keinen Zugriff auf diesen Ordner.");
    }

    private Member GetMember(Folder f, string installId) => f.Members.FirstOrDefault(x => x.InstallId == installId)
        ?? throw new Fail(404, "notfound", "Dieses Gerät gehört nicht zu diesem Ordner.");

    private static string ParseRights(string r, string fallback) => r.Length == 0 && fallback.Length > 0 ? fallback
        : r is "full" or "write" or "read" ? r : throw Invalid("Die Rechte müssen full, write oder read sein.");

    private string NewCode()
    {
        while (true)
        {
            var c = string.Concat(Enumerable.Range(0, 8).Select(i => (i == 4 ? "-" : "") + CodeChars[RandomNumberGenerator.GetInt32(CodeChars.Length)]));
            if (!_folders.Values.Any(f => f.Code == c)) return c;
        }
    }

    // --------------------------------------------------------------- storage

    private long Used(string installId) => _folders.Values.Where(f => f.Owner == installId)
        .Sum(f => f.Entries.Values.Sum(e => (long)(e.Content?.Length ?? 0)));

    private List<Package> ActivePackages(Install i) => i.Packages.Where(p => p.ValidUntil > DateTime.UtcNow).ToList();

    private long Quota(Install i) => _baseQuota + ActivePackages(i).Sum(p => p.Bytes);

    private JsonObject Storage(Install i, bool full)
    {
        var act = ActivePackages(i);
        long quota = Quota(i), used = Used(i.Id);
        var o = new JsonObject
        {
            ["state"] = used >= quota ? "full" : used * 10 >= quota * 9 ? "warn" : "ok",
            ["quota"] = quota,
            ["used"] = used,
            ["next_expiry"] = act.Count > 0 ? T(act.Min(p => p.ValidUntil)) : "",
        };
        if (!full) return o;
        o["base"] = _baseQuota;
        o["valid_until"] = act.Count > 0 ? T(act.Max(p => p.ValidUntil)) : "";
        o["packages"] = JsonSerializer.SerializeToNode(i.Packages.Select(p => new
            { bytes = p.Bytes, valid_until = T(p.ValidUntil), active = p.ValidUntil > DateTime.UtcNow, source = p.Source }), Opt);
        return o;
    }

    // ------------------------------------------------------- devices, state

    private object Register(JsonObject j)
    {
        var id = S(j, "install_id");
        if (id.Length == 0) throw Invalid("Die Kennung des Geräts fehlt.");
        if (!_installs.TryGetValue(id, out var i)) _installs[id] = i = new Install { Id = id };
        _tokens.Remove(i.Token);
        i.Token = Hex(32);
        _tokens[i.Token] = i;
        i.Pubkey = S(j, "pubkey"); i.PcName = S(j, "pc_name"); i.Machine = S(j, "machine");
        i.LastSeen = DateTime.UtcNow;
        AddLog(i, "access", "", $"Am Server angemeldet als „{i.PcName}“");
        return new { token = i.Token };
    }

    private object State(Install me)
    {
        var folders = new JsonArray();
        var requests = new List<object>();
        foreach (var f in _folders.Values)
        {
            var mine = f.Owner == me.Id;
            var m = mine ? null : f.Members.FirstOrDefault(x => x.InstallId == me.Id && !x.Left);
            if (!mine && m == null) continue;
            var owner = _installs[f.Owner];
            var status = mine ? "active" : m!.Status;
            var rights = mine ? "full" : status == "active" ? m!.Rights : "";
            var members = new List<object> { new { install_id = owner.Id, display_name = owner.PcName, pc_name = owner.PcName,
                rights = "full", status = "active", last_seen = T(owner.LastSeen), decided_at = "", blocked_tries = 0, is_owner = true } };
            members.AddRange(f.Members.Select(x => new { install_id = x.InstallId, display_name = x.DisplayName, pc_name = Pc(x.InstallId),
                rights = x.Rights, status = x.Status, last_seen = T(_installs[x.InstallId].LastSeen), decided_at = T(x.DecidedAt),
                blocked_tries = x.BlockedTries, is_owner = false }));
            var item = JsonSerializer.SerializeToNode(new
            {
                id = f.Id, name = f.Name, status, rights, code = mine ? f.Code : "", owner_pc = owner.PcName,
                can_add = status == "active" && rights is "full" or "write",
                can_delete = status == "active" && rights == "full",
                members,
            }, Opt)!.AsObject();
            item["storage"] = Storage(owner, false);
            if (m is { Status: "active" }) { item["wrapped_key"] = m.WrappedKey; item["key_from"] = owner.Pubkey; }
            folders.Add(item);
            if (mine)
                requests.AddRange(f.Members.Where(x => x.Status == "pending").Select(x => new { folder_id = f.Id, folder_name = f.Name,
                    install_id = x.InstallId, display_name = x.DisplayName, pc_name = Pc(x.InstallId),
                    requested_at = T(x.RequestedAt), pubkey = _installs[x.InstallId].Pubkey }));
        }
        return new { folders, storage = Storage(me, true), requests, shop = true };
    }

    // --------------------------------------------------------------- folders

    private object FolderCreate(Install me, JsonObject j)
    {
        var name = S(j, "name").Trim();
        if (name.Length == 0) throw Invalid("Bitte einen Namen für den Ordner angeben.");
        var f = new Folder { Id = Hex(16), Name = name, Code = NewCode(), Owner = me.Id };
        _folders[f.Id] = f;
        AddLog(f, "folder", "Ordner angelegt");
        return new { id = f.Id, code = f.Code };
    }

    private object FolderRename(Install me, JsonObject j)
    {
        var f = OwnFolder(me, S(j, "f"));
        var name = S(j, "name").Trim();
        if (name.Length == 0) throw Invalid("Bitte einen Namen für den Ordner angeben.");
        f.Name = name;
        AddLog(f, "folder", $"Ordner umbenannt in „{name}“");
        return new { };
    }

    private object FolderCode(Install me, JsonObject j)
    {
        var f = OwnFolder(me, S(j, "f"));
        f.Code = NewCode();
        AddLog(f, "folder", "Code erneuert");
        return new { code = f.Code };
    }

    private object FolderRemove(Install me, JsonObject j)
    {
        var f = GetFolder(S(j, "f"));
        if (f.Owner == me.Id)
        {
            _folders.Remove(f.Id);
            foreach (var u in _uploads.Values.Where(u => u.FolderId == f.Id).ToList()) _uploads.Remove(u.Id);
            AddLog(me, "folder", f.Name, "Ordner für alle gelöscht");
            return new { };
        }
        // A device removed by the owner drops the folder on gone; that it left stays in its own log.
        AddLog(me, "folder", f.Name, "Ordner verlassen");
        var m = f.Members.FirstOrDefault(x => x.InstallId == me.Id && !x.Left) ?? throw new Fail(404, "gone", "Dieses Gerät gehört nicht zu diesem Ordner.");
        if (m.Status == "blocked") m.Left = true;   // the block stays
        else f.Members.Remove(m);
        AddLog(f, "folder", $"{me.PcName} hat den Ordner verlassen");
        return new { };
    }

    private object Join(Install me, JsonObject j)
    {
        var code = NormCode(S(j, "code"));
        var f = _folders.Values.FirstOrDefault(x => code.Length > 0 && NormCode(x.Code) == code)
            ?? throw new Fail(404, "notfound", "Dieser Einladungscode ist nicht gültig.");
        if (f.Owner == me.Id) throw Invalid("Dieser Ordner gehört diesem Gerät bereits.");
        var name = S(j, "display_name").Trim();
        if (name.Length == 0) name = me.PcName;
        var m = f.Members.FirstOrDefault(x => x.InstallId == me.Id);
        if (m?.Status == "blocked")
        {
            m.BlockedTries++;
            throw new Fail(403, "blocked", "Dieses Gerät wurde für diesen Ordner gesperrt.");
        }
        if (m?.Status == "active") return new { folder = f.Id, name = f.Name, status = "active" };
        if (m == null) f.Members.Add(m = new Member { InstallId = me.Id });
        m.DisplayName = name;
        if (m.Status != "pending" || m.RequestedAt == default)
        {
            m.Status = "pending"; m.Rights = ""; m.RequestedAt = DateTime.UtcNow; m.DecidedAt = null;
            AddLog(f, "folder", $"Beitrittsanfrage von {me.PcName}");
        }
        return new { folder = f.Id, name = f.Name, status = "pending" };
    }

    private object Decide(Install me, JsonObject j)
    {
        var f = OwnFolder(me, S(j, "f"));
        var m = GetMember(f, S(j, "install"));
        var pc = Pc(m.InstallId);
        switch (S(j, "action"))
        {
            case "accept":
                m.Rights = ParseRights(S(j, "rights"), "write");
                m.Status = "active"; m.WrappedKey = S(j, "wrapped_key"); m.Left = false;
                AddLog(f, "folder", $"{pc} aufgenommen (Rechte: {m.Rights})");
                break;
            case "decline":
                m.Status = "declined"; m.Rights = ""; m.WrappedKey = "";
                AddLog(f, "folder", $"Beitrittsanfrage von {pc} abgelehnt");
                break;
            case "block":
                m.Status = "blocked"; m.Rights = ""; m.WrappedKey = "";
                AddLog(f, "folder", $"{pc} gesperrt");
                break;
            default: throw Invalid("Die Entscheidung muss accept, decline oder block sein.");
        }
        m.DecidedAt = DateTime.UtcNow;
        return new { };
    }

    private object MemberAction(Install me, JsonObject j)
    {
        var f = OwnFolder(me, S(j, "f"));
        var m = GetMember(f, S(j, "install"));
        switch (S(j, "action"))
        {
            case "rights":
                m.Rights = ParseRights(S(j, "rights"), "");
                AddLog(f, "folder", $"Rechte von {Pc(m.InstallId)} geändert (Rechte: {m.Rights})");
                break;
            case "remove":
                f.Members.Remove(m);
                AddLog(f, "folder", $"{Pc(m.InstallId)} entfernt");
                break;
            default: throw Invalid("Die Aktion muss rights oder remove sein.");
        }
        return new { };
    }

    // ----------------------------------------------------------------- files

    private object Changes(Install me, JsonObject j)
    {
        var (f, _) = Access(me, S(j, "f"));
        var since = L(j, "since");
        var all = f.Entries.Values.Where(e => e.Seq > since).OrderBy(e => e.Seq).ToList();
        var page = all.Take(200).Select(e => new { seq = e.Seq, path_id = e.PathId, version = e.Version,
            deleted = e.Deleted ? 1 : 0, enc_meta = e.EncMeta, modified_by = e.ModifiedBy });
        return new { changes = page, more = all.Count > 200 };
    }

    /// <summary>Rights, version and quota rules for writing an entry.</summary>
    private void CheckUpload(Folder f, string rights, string pathId, int baseVersion, long size)
    {
        if (rights == "read") throw ReadOnly();
        f.Entries.TryGetValue(pathId, out var e);
        var fits = e == null ? baseVersion == 0 : baseVersion == e.Version || (e.Deleted && baseVersion == 0);
        if (!fits) throw Conflict();
        var owner = _installs[f.Owner];
        var current = e is { Deleted: false } ? e.Content?.Length ?? 0 : 0;
        if (Used(owner.Id) - current + size > Quota(owner)) throw new Fail(507, "full", "Der Speicherplatz ist voll.");
    }

    private object UploadBegin(Install me, JsonObject j)
    {
        var (f, rights) = Access(me, S(j, "f"));
        var u = new Upload { Id = Hex(16), FolderId = f.Id, PathId = S(j, "path_id"), Install = me.Id,
            BaseVersion = (int)L(j, "base_version"), Size = L(j, "size"), Chunks = (int)L(j, "chunks") };
        if (u.PathId.Length == 0 || u.Size < 0 || u.Chunks < 1) throw Invalid("Die Angaben zum Hochladen sind unvollständig.");
        CheckUpload(f, rights, u.PathId, u.BaseVersion, u.Size);
        _uploads[u.Id] = u;
        return new { upload = u.Id };
    }

    private Upload OwnUpload(Install me, string id) => _uploads.TryGetValue(id, out var u) && u.Install == me.Id ? u
        : throw new Fail(404, "notfound", "Diesen Upload kennt der Server nicht.");

    private object UploadChunk(Install me, string id, string? index, byte[] raw)
    {
        var u = OwnUpload(me, id);
        if (!int.TryParse(index, out var i) || i < 0 || i >= u.Chunks) throw Invalid("Die Nummer des Teilstücks ist ungültig.");
        u.Parts[i] = raw;
        return new { };
    }

    private object UploadCommit(Install me, JsonObject j)
    {
        var u = OwnUpload(me, S(j, "upload"));
        var (f, rights) = Access(me, u.FolderId);
        if (Enumerable.Range(0, u.Chunks).Any(i => !u.Parts.ContainsKey(i))) throw Invalid("Es fehlen noch Teile der Datei.");
        var data = new byte[u.Parts.Values.Sum(p => (long)p.Length)];
        if (data.Length != u.Size) throw Invalid("Die Datei hat nicht die angekündigte Größe.");
        for (int i = 0, at = 0; i < u.Chunks; at += u.Parts[i].Length, i++) u.Parts[i].CopyTo(data, at);
        _uploads.Remove(u.Id);
        CheckUpload(f, rights, u.PathId, u.BaseVersion, u.Size);
        if (!f.Entries.TryGetValue(u.PathId, out var e)) f.Entries[u.PathId] = e = new Entry { PathId = u.PathId };
        e.Version++; e.Deleted = false; e.DeletedAt = null; e.Content = data;
        e.EncMeta = S(j, "enc_meta"); e.ModifiedBy = me.Id; e.Seq = ++f.Seq;
        AddLog(f, "access", $"Datei hochgeladen (Version {e.Version}) von {me.PcName}");
        return new { version = e.Version };
    }

    private object Delete(Install me, JsonObject j)
    {
        var (f, rights) = Access(me, S(j, "f"));
        if (rights != "full") throw ReadOnly();
        if (!f.Entries.TryGetValue(S(j, "path_id"), out var e) || e.Deleted) throw Gone();
        if (L(j, "version") != e.Version) throw Conflict();
        e.Version++; e.Deleted = true; e.DeletedAt = DateTime.UtcNow;
        e.EncMeta = S(j, "enc_meta"); e.ModifiedBy = me.Id; e.Seq = ++f.Seq;   // the content stays for the trash
        AddLog(f, "access", $"Datei gelöscht von {me.PcName}");
        return new { version = e.Version };
    }

    private byte[] Download(Install me, string folderId, string pathId, bool trash)
    {
        var (f, _) = Access(me, folderId);
        if (!f.Entries.TryGetValue(pathId, out var e) || e.Deleted != trash || e.Content == null) throw Gone();
        return e.Content;
    }

    private object Trash(Install me, JsonObject j)
    {
        var (f, _) = Access(me, S(j, "f"));
        return new { items = f.Entries.Values.Where(e => e.Deleted).OrderByDescending(e => e.Seq)
            .Select(e => new { path_id = e.PathId, version = e.Version, enc_meta = e.EncMeta, deleted_at = T(e.DeletedAt) }) };
    }

    private object Log(Install me)
    {
        var items = _folders.Values
            .Where(f => f.Owner == me.Id || f.Members.Any(m => m.InstallId == me.Id && m.Status == "active"))
            .SelectMany(f => f.Log.Select(l => (folder: f.Name, l)))
            .Concat(me.Log.Select(l => (folder: l.Folder, l)))
            .OrderByDescending(x => x.l.No).Take(500)
            .Select(x => new { created_at = T(x.l.At), kind = x.l.Kind, folder_name = x.folder, text = x.l.Text });
        return new { items };
    }

    // --------------------------------------------------------------- billing

    private object ShopCode(Install me, JsonObject j)
    {
        var email = S(j, "email").Trim();
        if (!email.Contains('@')) throw Invalid("Bitte eine gültige E-Mail-Adresse angeben.");
        var code = RandomNumberGenerator.GetInt32(1_000_000).ToString("D6");
        _shopCodes[me.Id + "|" + email.ToLowerInvariant()] = code;
        _console.WriteLine($"Code für {email}: {code}");
        _console.Flush();
        return new { };
    }

    private object ShopVerify(Install me, JsonObject j)
    {
        var key = me.Id + "|" + S(j, "email").Trim().ToLowerInvariant();
        if (!_shopCodes.TryGetValue(key, out var code) || code != S(j, "code").Trim()) throw Invalid("Der Code stimmt nicht.");
        _verified.Add(key);
        return new { };
    }

    private object ShopOrder(Install me, JsonObject j)
    {
        if (!_verified.Contains(me.Id + "|" + S(j, "email").Trim().ToLowerInvariant()))
            throw Invalid("Bitte zuerst die E-Mail-Adresse bestätigen.");
        if (!B(j, "consent")) throw Invalid("Bitte den Bedingungen zustimmen.");
        var p = Products.FirstOrDefault(x => x.Id == L(j, "product")) ?? throw Invalid("Dieses Angebot gibt es nicht.");
        if (new[] { "first_name", "last_name", "street", "zip", "city" }.Any(k => S(j, k).Trim().Length == 0))
            throw Invalid("Bitte Vorname, Nachname, Straße, PLZ und Ort angeben.");
        return new { order = ++_orderNo, status = "unpaid", amount_cents = p.PriceCents, message = "Bestellung angelegt. Die Zahlung steht aus." };
    }

    private object Redeem(Install me, JsonObject j)
    {
        if (!_vouchers.TryGetValue(S(j, "code").Trim().ToUpperInvariant(), out var v))
            throw new Fail(404, "notfound", "Dieser Gutscheincode ist nicht gültig.");
        if (v.Used) throw Invalid("Dieser Gutscheincode wurde bereits eingelöst.");
        v.Used = true;
        var until = DateTime.UtcNow.AddDays(v.Days);
        me.Packages.Add(new Package(v.Bytes, until, "Gutschein"));
        AddLog(me, "access", "", $"Gutschein eingelöst: {v.Bytes >> 20} MB bis {until:dd.MM.yyyy}");
        return new { added = v.Bytes, valid_until = T(until) };
    }
}
