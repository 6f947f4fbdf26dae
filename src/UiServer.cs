/*
 * Serves the local HTML interface and a JSON command API through a hand-written HTTP/1.1 loop that
 * is bound to the loopback address. Start binds a listener and AcceptLoop hands each connection to
 * Handle. Handle reads one request with ReadRequest and checks the Host header. It then either
 * checks the access token and dispatches /api/ paths through Route, or serves an embedded file via
 * LoadResource. Route maps each command path to a call on the shared App instance, taking string
 * arguments from the JSON body, and Status and Log build the JSON shapes the page renders. Every
 * connection carries exactly one request and is closed after the response.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Security.Cryptography;
using System.Reflection;
using DalneRix.Core;

namespace DalneRix;

/// <summary>
/// Kleiner HTTP-Server auf 127.0.0.1, der die HTML-Oberfläche ausliefert.
/// Gebunden nur an die Loopback-Adresse; jede /api/-Anfrage muss das
/// Zugriff-Token tragen, das beim Öffnen in der Adresse steckt.
/// </summary>
public sealed class UiServer
{
    /// <summary>
    /// Set by Start to the first listener that bound successfully; reset to null after a failed
    /// bind attempt.
    /// </summary>
    private TcpListener? _listener;
    public int Port { get; private set; }
    /// <summary>
    /// 20 random bytes give a 40-character lowercase hex string, created once per server instance
    /// and compared byte for byte against the request header in Handle.
    /// </summary>
    public string Token { get; } =
        Convert.ToHexString(RandomNumberGenerator.GetBytes(20)).ToLowerInvariant();

    /// <summary>Öffnet den Speicherort-Dialog; Rückgabe null bei Abbruch.</summary>
    public Func<string, string, string?>? PickSave { get; set; }

    /// <summary>Öffnet den Datei-Dialog zum Wiederherstellen; Rückgabe null bei Abbruch.</summary>
    public Func<string, string?>? PickOpen { get; set; }

    /// <summary>Beendet DALNOZO-Transfer komplett (Programm-Ende).</summary>
    public Action? Quit { get; set; }

    /// <summary>
    /// The token sits in the fragment after #, so the browser does not send it in the request line;
    /// the page has to pass it on as the x-dalnozo header.
    /// </summary>
    public string Url(string page = "") => $"http://127.0.0.1:{Port}/#t={Token}" +
        (page.Length > 0 ? "&p=" + page : "");

    /// <summary>
    /// Static, so it is shared by all instances; keyed by the requested relative path and guarded
    /// by lock in LoadResource. Entries are never removed, and only found resources are stored.
    /// </summary>
    private static readonly Dictionary<string, byte[]> Cache = new();

    private readonly App _app;

    /// <summary>
    /// All API commands and status data go through this App instance.
    /// </summary>
    public UiServer(App app) { _app = app; }

    /// <summary>
    /// Port stays 0 until this runs, so Url only yields a usable address after Start.
    /// </summary>
    public void Start(int preferredPort = 47920)
    {
        // Tries the preferred port and the two after it, then 0, which lets the operating system
        // pick any free port; for example, if 47920 is taken and 47921 is free, the loop stops at
        // 47921.
        foreach (var p in new[] { preferredPort, preferredPort + 1, preferredPort + 2, 0 })
        {
            try
            {
                _listener = new TcpListener(IPAddress.Loopback, p);
                _listener.Start();
                break;
            }
            catch (SocketException) { _listener = null; /* Port belegt, nächsten versuchen */ }
        }
        // Read back from the bound endpoint because the requested number is not the real one when
        // port 0 was used.
        Port = ((IPEndPoint)_listener!.LocalEndpoint).Port;
        // Runs in the background, so Start returns as soon as the listener is bound.
        Task.Run(AcceptLoop);
    }

    /// <summary>
    /// The loop ends only when accepting throws, for instance once the listener is stopped; each
    /// client gets its own task so a slow connection does not hold up the next accept.
    /// </summary>
    private async Task AcceptLoop()
    {
        while (true)
        {
            TcpClient client;
            try { client = await _listener!.AcceptTcpClientAsync(); }
            catch { break; }
            _ = Task.Run(() => Handle(client));
        }
    }

    /// <summary>
    /// The using declaration disposes the client after the single response is written, which
    /// matches the Connection: close header sent below.
    /// </summary>
    private async Task Handle(TcpClient c)
    {
        using var conn = c;
        // Timeouts in milliseconds: 15 s for receiving, 30 s for sending.
        c.ReceiveTimeout = 15_000;
        c.SendTimeout = 30_000;
        var s = c.GetStream();
        Req? req;
        // A read error or a malformed, oversized or truncated request closes the connection
        // without any response.
        try { req = await ReadRequest(s); } catch { return; }
        if (req == null) return;

        // Defaults for the success path; every branch below assigns body before the response head
        // is built.
        int status = 200;
        string type = "application/json; charset=utf-8";
        byte[] body;
        try
        {
            var host = req.Headers.GetValueOrDefault("host", "");
            if (host != $"127.0.0.1:{Port}" && host != $"localhost:{Port}")
            {
                // DNS-Rebinding-Schutz: nur der eigene Standort-Name.
                status = 403; body = Encoding.UTF8.GetBytes("{}");
            }
            else if (req.Path.StartsWith("/api/"))
            {
                // FixedTimeEquals returns false for arrays of different length and otherwise takes
                // the same time wherever the bytes differ; a missing header is compared as an
                // empty string and fails.
                if (!CryptographicOperations.FixedTimeEquals(
                        Encoding.UTF8.GetBytes(req.Headers.GetValueOrDefault("x-dalnozo", "")),
                        Encoding.UTF8.GetBytes(Token)))
                {
                    status = 401;
                    body = Encoding.UTF8.GetBytes("{\"error\":\"Bitte DALNOZO-Transfer über das Symbol neben der Uhr öffnen.\"}");
                }
                else
                {
                    // Failures from UserException, ApiException and InvalidDataException become
                    // 400 with their message as the error text. Any other exception becomes 500
                    // with a prefixed message.
                    try
                    {
                        var r = await Route(req);
                        // The route result, usually an anonymous object, is serialized with the
                        // compact options; the error bodies below use the default serializer
                        // options.
                        body = JsonSerializer.SerializeToUtf8Bytes(r, Json.Compact);
                    }
                    catch (Exception ex) when (ex is UserException or ApiException or InvalidDataException)
                    { status = 400; body = JsonSerializer.SerializeToUtf8Bytes(new { error = ex.Message }); }
                    catch (Exception ex)
                    { status = 500; body = JsonSerializer.SerializeToUtf8Bytes(new { error = "Unerwarteter Fehler: " + ex.Message }); }
                }
            }
            else
            {
                // The query was already split off in ReadRequest, so "/" maps to index.html and
                // "/app.js?v=2" looks up "app.js".
                var path = req.Path == "/" ? "index.html" : req.Path.TrimStart('/');
                var res = LoadResource(path);
                // Not-found responses are plain text, unlike the JSON bodies of the API branch.
                if (res == null) { status = 404; body = Encoding.UTF8.GetBytes("Nicht gefunden"); type = "text/plain"; }
                else
                {
                    body = res;
                    // The extension match is case-sensitive, so a file found as "INDEX.HTML" by
                    // the case-insensitive lookup would still be sent as application/octet-stream.
                    var ext = Path.GetExtension(path);
                    type = ext switch
                    {
                        ".html" => "text/html; charset=utf-8",
                        ".css" => "text/css; charset=utf-8",
                        ".js" => "text/javascript; charset=utf-8",
                        ".png" => "image/png",
                        ".svg" => "image/svg+xml",
                        ".ico" => "image/x-icon",
                        _ => "application/octet-stream"
                    };
                }
            }
        }
        catch (Exception ex) { status = 500; body = Encoding.UTF8.GetBytes(ex.Message); type = "text/plain"; }
        // The reason phrase is "OK" only for 200 and "Error" for every other status.
        // Content-Length comes from the final body. The Content-Security-Policy limits scripts and
        // connections to this same origin.
        var head = $"HTTP/1.1 {status} {(status == 200 ? "OK" : "Error")}\r\nContent-Type: {type}\r\nContent-Length: {body.Length}\r\n" +
                   "Cache-Control: no-store\r\nX-Content-Type-Options: nosniff\r\nX-Frame-Options: DENY\r\n" +
                   "Referrer-Policy: no-referrer\r\n" +
                   "Content-Security-Policy: default-src 'self'; img-src 'self' data:; " +
                   "style-src 'self' 'unsafe-inline'; script-src 'self'; connect-src 'self'\r\n" +
                   "Connection: close\r\n\r\n";
        // Write failures, such as a client that already disconnected, are ignored because the
        // connection is closed right after anyway.
        try { await s.WriteAsync(Encoding.ASCII.GetBytes(head)); await s.WriteAsync(body); } catch { }
    }

    /// <summary>
    /// Any name containing ".." is refused before lookup; the lock spans lookup and loading, so
    /// concurrent first requests for one file load it only once.
    /// </summary>
    private static byte[]? LoadResource(string name)
    {
        if (name.Contains("..")) return null;
        lock (Cache)
        {
            if (Cache.TryGetValue(name, out var hit)) return hit;
            var asm = Assembly.GetExecutingAssembly();
            // Manifest names are compared after turning backslashes into slashes, ignoring case,
            // against "ui/" plus the name; "app.js" matches a resource named "UI\app.js".
            var res = asm.GetManifestResourceNames()
                .FirstOrDefault(r => r.Replace('\\', '/').Equals("ui/" + name, StringComparison.OrdinalIgnoreCase));
            // Misses are not cached, so each request for a missing file scans the resource names
            // again.
            if (res == null) return null;
            using var st = asm.GetManifestResourceStream(res)!;
            using var ms = new MemoryStream();
            st.CopyTo(ms);
            return Cache[name] = ms.ToArray();
        }
    }

    /// <summary>
    /// Reads until the blank line that ends the header, keeps any body bytes that arrived with it,
    /// then reads exactly Content-Length more bytes; null means the request is unusable.
    /// </summary>
    private static async Task<Req?> ReadRequest(NetworkStream s)
    {
        var buf = new byte[65536];
        int len = 0, headerEnd = -1;
        while (headerEnd < 0)
        {
            // The header did not end within 64 KiB, so the request is rejected.
            if (len == buf.Length) return null;
            int n = await s.ReadAsync(buf.AsMemory(len));
            if (n <= 0) return null;
            len += n;
            // Starting three bytes before the new data finds a terminator split across reads: if
            // one read ended with "\r\n\r" and the next starts with "\n", the match begins in the
            // older bytes.
            for (int i = Math.Max(0, len - n - 3); i <= len - 4; i++)
                if (buf[i] == 13 && buf[i + 1] == 10 && buf[i + 2] == 13 && buf[i + 3] == 10)
                { headerEnd = i; break; }
        }
        // headerEnd points at the first CR of CRLFCRLF, so the text excludes the blank line; the
        // first line must have at least method and target.
        var head = Encoding.ASCII.GetString(buf, 0, headerEnd).Split("\r\n");
        var first = head[0].Split(' ');
        if (first.Length < 2) return null;
        var headers = new Dictionary<string, string>();
        foreach (var l in head.Skip(1))
        {
            int i = l.IndexOf(':');
            // Header names are trimmed and lowercased so lookups like "host" work for any casing;
            // a repeated header keeps its last value.
            if (i > 0) headers[l[..i].Trim().ToLowerInvariant()] = l[(i + 1)..].Trim();
        }
        // A missing or non-numeric Content-Length counts as 0. A value above one million rejects
        // the request. A negative value makes the array allocation throw, which Handle treats like
        // a failed read.
        int cl = int.TryParse(headers.GetValueOrDefault("content-length", "0"), out var v) ? v : 0;
        if (cl > 1_000_000) return null;
        var body = new byte[cl];
        // Body bytes already in the buffer after the four terminator bytes, capped at the declared
        // length so extra bytes are dropped.
        int have = Math.Min(cl, len - headerEnd - 4);
        Array.Copy(buf, headerEnd + 4, body, 0, have);
        while (have < cl)
        {
            int n = await s.ReadAsync(body.AsMemory(have));
            if (n <= 0) return null;
            have += n;
        }
        // The target is split at the first '?' into path and query; neither part is
        // percent-decoded.
        var target = first[1];
        int q = target.IndexOf('?');
        return new Req(first[0], q < 0 ? target : target[..q], q < 0 ? "" : target[(q + 1)..], headers, body);
    }

    private sealed record Req(string Method, string Path, string Query, Dictionary<string, string> Headers, byte[] Body)
    {
        /// <summary>
        /// An empty, invalid or non-object body yields an empty object, so every argument lookup in
        /// Route then returns "".
        /// </summary>
        public JsonObject Json()
        {
            try { return (JsonNode.Parse(Body) as JsonObject) ?? new JsonObject(); }
            catch { return new JsonObject(); }
        }
    }

    private async Task<object> Route(Req r)
    {
        // P returns a missing or null key as "" and other values through ToString, so a JSON
        // number 5 arrives as "5" and true as "true".
        var j = r.Json();
        string P(string k) => j[k]?.ToString() ?? "";
        // No token is tied to the connection, so commands run to completion even if the client
        // goes away.
        var ct = CancellationToken.None;
        switch (r.Path)
        {
            case "/api/status":
                return Status();
            // Runs a full cycle first so the returned status reflects the fresh server state.
            case "/api/refresh":
                await _app.CycleAsync(ct);
                return Status();
            case "/api/sync":
                _app.Wake();
                return new { ok = true };
            case "/api/folder/create":
            {
                var f = await _app.CreateFolderAsync(P("name"), P("drive"), ct);
                return new { ok = true, folder = f.Id };
            }
            case "/api/folder/rename":
                await _app.RenameFolderAsync(P("id"), P("name"), ct);
                return new { ok = true };
            case "/api/folder/newcode":
            {
                var c = await _app.NewCodeAsync(P("id"), ct);
                return new { ok = true, code = c };
            }
            case "/api/folder/desktop":
                _app.RecreateDesktopLink(P("id"));
                return new { ok = true };
            case "/api/backup/now":
                // AutoBackup returning false becomes a 400 with a user-facing message instead of a
                // 500.
                if (!_app.AutoBackup(true)) throw new UserException("Die Sicherung konnte nicht gespeichert werden – Details im Protokoll.");
                return new { ok = true, path = _app.EmergencyFile };
            case "/api/folder/icon":
                _app.SetFolderIcon(P("id"), P("type"), P("color"));
                return new { ok = true };
            case "/api/pcname":
                _app.SetPcAlias(P("install"), P("name"));
                return new { ok = true };
            case "/api/folder/open":
                _app.OpenFolder(P("id"));
                return new { ok = true };
            case "/api/folder/remove":
                await _app.LeaveOrDeleteAsync(P("id"), ct);
                return new { ok = true };
            case "/api/folder/trash":
            {
                var trash = await _app.TrashAsync(P("id"), ct);
                return new { ok = true, items = trash };
            }
            case "/api/folder/restore":
                await _app.RestoreAsync(P("id"), P("pathId"), ct);
                return new { ok = true };
            case "/api/join":
            {
                var joined = await _app.JoinAsync(P("code"), P("name"), P("localName"), P("drive"), ct);
                return new { ok = true, status = joined };
            }
            case "/api/decide":
                await _app.DecideAsync(P("folder"), P("install"), P("action"), P("rights"), ct);
                return new { ok = true };
            case "/api/member":
                await _app.MemberAsync(P("folder"), P("install"), P("action"), P("rights"), ct);
                return new { ok = true };
            case "/api/log":
                return await Log(ct);
            case "/api/shop/products":
                return await _app.ShopProductsAsync(ct);
            case "/api/shop/code":
                await _app.ShopSendCodeAsync(P("email"), ct);
                return new { ok = true };
            case "/api/shop/verify":
                await _app.ShopVerifyAsync(P("email"), P("code"), ct);
                return new { ok = true };
            // A non-numeric product becomes 0 and a non-numeric price -1; consent is true only for
            // the exact text "true", which a JSON true also yields through P.
            case "/api/shop/order":
            {
                var data = new Dictionary<string, object?>
                {
                    ["product"] = int.TryParse(P("product"), out var pid) ? pid : 0,
                    ["period"] = P("period"),
                    ["price_cents"] = int.TryParse(P("priceCents"), out var pc) ? pc : -1,
                    ["first_name"] = P("firstName"),
                    ["last_name"] = P("lastName"),
                    ["company"] = P("company"),
                    ["street"] = P("street"),
                    ["zip"] = P("zip"),
                    ["city"] = P("city"),
                    ["email"] = P("email"),
                    ["consent"] = P("consent") == "true"
                };
                return await _app.ShopOrderAsync(data, ct);
            }
            case "/api/redeem":
            {
                var up = await _app.RedeemAsync(P("code"), ct);
                return new
                {
                    ok = true,
                    added = App.Mb(J.L(up, "added")),
                    validUntil = J.S(up, "valid_until")
                };
            }
            // Each missing key takes the default shown; a key sent with the wrong JSON type, such
            // as "warnPercent":"80", makes GetValue throw, and that exception type ends in the 500
            // branch.
            case "/api/settings":
            {
                var s = new UserSettings
                {
                    Autostart = j["autostart"]?.GetValue<bool>() ?? true,
                    WarnPercent = j["warnPercent"]?.GetValue<int>() ?? 80,
                    UpdateCheck = j["updateCheck"]?.GetValue<bool>() ?? true,
                    UpdateAuto = j["updateAuto"]?.GetValue<bool>() ?? false,
                    NotifyNewFiles = j["notifyNewFiles"]?.GetValue<bool>() ?? false,
                    Theme = j["theme"]?.GetValue<string>() ?? "system",
                    AutoBackupDays = j["autoBackupDays"]?.GetValue<int>() ?? 7,
                    DesktopStatus = j["desktopStatus"]?.GetValue<bool>() ?? true,
                    ExplorerStatus = j["explorerStatus"]?.GetValue<bool>() ?? true
                };
                _app.ApplySettings(s);
                return new { ok = true };
            }
            case "/api/export":
            {
                // Both password fields must match and be at least 6 characters; the checks throw
                // UserException, so the page gets a 400 with the message.
                if (P("password") != P("password2")) throw new UserException("Die beiden Passwörter stimmen nicht überein.");
                if (P("password").Length < 6) throw new UserException("Bitte ein Passwort mit mindestens 6 Zeichen wählen.");
                var name = $"DALNOZO-Transfer-Sicherung-{App.SafeName(_app.Cfg.PcName)}-{DateTime.Now:yyyy-MM-dd}.dalnozo";
                // Download mode writes the export to a uniquely named temporary file under the
                // data folder, returns its bytes as Base64 and deletes the file. Otherwise the
                // save dialog picks the target.
                if (P("mode") == "download")
                {
                    var tmp = Path.Combine(_app.DataDir, "tmp", Guid.NewGuid().ToString("N") + ".dalnozo");
                    _app.ExportTo(tmp, P("password"));
                    var b64 = Convert.ToBase64String(File.ReadAllBytes(tmp)); File.Delete(tmp);
                    return new { ok = true, name, data = b64 };
                }
                var target = PickSave?.Invoke(name, "DALNOZO-Transfer-Sicherung (*.dalnozo)\0*.dalnozo\0\0");
                // A null result covers both a cancelled dialog and an unset PickSave delegate, and
                // is reported as cancelled rather than an error.
                if (target == null) return new { ok = false, cancelled = true };
                _app.ExportTo(target, P("password"));
                return new { ok = true, path = target };
            }
            case "/api/import":
            {
                var data = P("data");
                // A non-empty data field holds the backup as Base64; it is written to a temporary
                // file that the finally block deletes whether the import succeeds or throws.
                if (data.Length > 0)
                {
                    // Wiederherstellen aus einer vom Browser gesendeten Datei.
                    var tmp = Path.Combine(_app.DataDir, "tmp", Guid.NewGuid().ToString("N") + ".dalnozo");
                    File.WriteAllBytes(tmp, Convert.FromBase64String(data));
                    try { await _app.ImportFromAsync(tmp, P("password"), ct); }
                    finally { File.Delete(tmp); }
                    return new { ok = true };
                }
                // Without uploaded data the open dialog is used; as with export, a cancelled
                // dialog or unset delegate returns cancelled.
                var f = PickOpen?.Invoke("DALNOZO-Transfer-Sicherung (*.dalnozo)\0*.dalnozo\0Alle Dateien\0*.*\0\0");
                if (f == null) return new { ok = false, cancelled = true };
                await _app.ImportFromAsync(f, P("password"), ct);
                return new { ok = true };
            }
            case "/api/update/check":
                // A null result from CheckUpdateAsync means no update is available, so version and
                // notes are then null.
                var upd = await _app.CheckUpdateAsync(false, ct);
                return new { ok = true, available = upd != null, version = upd?.Version, notes = upd?.Notes, status = _app.UpdateStatus };
            case "/api/update/install":
                // The install task is not awaited, so this returns at once and progress shows up
                // later through updateStatus.
                _ = _app.InstallUpdateAsync(ct);
                return new { ok = true };
            case "/api/quit":
                // Quit is invoked on another task about 300 ms later, after Route has already
                // returned this result to Handle.
                _ = Task.Delay(300).ContinueWith(_ => Quit?.Invoke());
                return new { ok = true };
        }
        // Any unlisted path, including a wrong method-less typo, ends here as a 400.
        throw new UserException("Unbekannter Befehl.");
    }

    /// <summary>
    /// Merges server log entries with up to 300 local ones, sorts newest first and returns at most
    /// 3000; server timestamps are parsed with the invariant culture and marked as UTC.
    /// </summary>
    private async Task<object> Log(CancellationToken ct)
    {
        var server = await _app.ServerLogAsync(ct);
        var items = new List<LogItem>();
        foreach (var e in server)
            items.Add(new LogItem(
                DateTime.SpecifyKind(DateTime.Parse(J.S(e, "created_at"), System.Globalization.CultureInfo.InvariantCulture), DateTimeKind.Utc),
                J.S(e, "kind"), J.S(e, "folder_name"), J.S(e, "text")));
        foreach (var e in _app.LocalLog(300))
        {
            // When the server returned any entries, local "access" entries are dropped unless
            // their text mentions export, restore or an update, so those events are not listed
            // twice.
            if (e.Kind == "access" && server.Count > 0 &&
                !e.Text.Contains("exportiert") && !e.Text.Contains("wiederhergestellt") && !e.Text.Contains("Update"))
                continue; // der Server zählt alles exakt mit
            items.Add(new LogItem(e.Utc, e.Kind, e.Folder, e.Text));
        }
        return new { ok = true, items = items.OrderByDescending(x => x.Utc).Take(3000) };
    }

    private sealed record LogItem(DateTime Utc, string Kind, string Folder, string Text);

    /// <summary>
    /// Folder order and local fields come from the saved configuration, while status, rights,
    /// members and storage come from the last server state matched by folder id.
    /// </summary>
    private object Status()
    {
        var api = _app.LastState;
        var cfg = _app.Cfg;
        // Reihenfolge aus der Datei, Daten aus dem Server.
        var folders = new List<object>();
        var apiF = J.A(api, "folders");
        foreach (var f in cfg.Folders)
        {
            // A folder the server did not report gives null here; the J helpers are then used with
            // null, and status falls back to the locally stored value.
            var a = apiF.FirstOrDefault(x => J.S(x, "id") == f.Id);
            var members = J.A(a, "members").Select(m => new
            {
                installId = J.S(m, "install_id"),
                pcLabel = _app.PcLabel(J.S(m, "install_id"), J.S(m, "display_name")),
                name = J.S(m, "display_name"),
                pcName = J.S(m, "pc_name"),
                rights = J.S(m, "rights"),
                status = J.S(m, "status"),
                lastSeen = J.S(m, "last_seen"),
                decidedAt = J.S(m, "decided_at"),
                blockedTries = J.I(m, "blocked_tries"),
                isMe = J.S(m, "install_id") == cfg.InstallId,
                isOwner = J.B(m, "is_owner")
            }).ToList();
            folders.Add(new
            {
                id = f.Id, name = f.Name, role = f.Role,
                status = a != null ? J.S(a, "status") : f.Status,
                rights = J.S(a, "rights"), code = J.S(a, "code"),
                localPath = f.LocalPath, localName = App.ShownName(f),
                linked = f.Linked, desktopLink = _app.DesktopLinkMissing(f), auto = f.Auto,
                icon = f.Icon, owner = J.S(a, "owner_pc"),
                canAdd = J.B(a, "can_add"), canDelete = J.B(a, "can_delete"),
                storage = a?["storage"] is JsonObject so
                    ? new { state = J.S(so, "state"), quota = J.L(so, "quota"), used = J.L(so, "used"),
                            nextExpiry = J.S(so, "next_expiry") }
                    : null,
                members,
                activity = _app.FolderActivity(f.Id)
            });
        }
        // The account-wide storage block is null when there is no server state yet or it lacks
        // storage, and the response then carries storage as null.
        var storage = api?["storage"];
        // A join request gets a fingerprint only when it carries a public key; otherwise the field
        // is an empty string.
        var requests = J.A(api, "requests").Select(q => new
        {
            folderId = J.S(q, "folder_id"), folderName = J.S(q, "folder_name"),
            installId = J.S(q, "install_id"),
            pcLabel = _app.PcLabel(J.S(q, "install_id"), J.S(q, "display_name")),
            pcName = J.S(q, "pc_name"), at = J.S(q, "requested_at"),
            fingerprint = J.S(q, "pubkey").Length > 0 ? Crypto.Fingerprint(J.S(q, "pubkey")) : ""
        });
        // The shop flag defaults to false when the server state has no "shop" value.
        return new
        {
            app = Api.AppVersion, pcName = cfg.PcName, installId = cfg.InstallId,
            problem = _app.Problem, registered = _app.Registered, lastState = _app.LastStateUtc,
            storage = storage == null ? null : new { state = J.S(storage, "state"), quota = J.L(storage, "quota"),
                used = J.L(storage, "used"), @base = J.L(storage, "base"), nextExpiry = J.S(storage, "next_expiry"),
                validUntil = J.S(storage, "valid_until"),
                packages = J.A(storage, "packages").Select(p => new {
                    bytes = J.L(p, "bytes"), validUntil = J.S(p, "valid_until"),
                    active = J.B(p, "active"), source = J.S(p, "source") }) },
            folders, requests,
            shop = api?["shop"]?.GetValue<bool>() ?? false,
            update = _app.Update == null ? null : new { version = _app.Update.Version, notes = _app.Update.Notes },
            updateStatus = _app.UpdateStatus,
            settings = cfg.Settings,
            explorerStatus = _app.P.ExplorerStatusState,
            lastExportUtc = cfg.LastExportUtc,
            lastAutoBackupUtc = cfg.LastAutoBackupUtc,
            emergencyFile = _app.EmergencyFile
        };
    }
}
