/*
 * Keeps this install's configuration and a 24-hour local history, and runs the sync. InitAsync
 * registers once, and after that RunLoopAsync calls CycleAsync every minute, or sooner after Wake.
 * Each cycle fetches the server state, updates each configured folder from it, takes keys from
 * accepted joins and syncs the folders that are ready. It then announces join requests, watches
 * storage, checks for updates and writes the emergency backup when one is due. Pages call the
 * public folder, sharing, settings, backup, update and shop methods, and the _cycle semaphore
 * keeps rename, leave and import from overlapping a running cycle. The token, private key and
 * folder keys sit in the config only as P.Protect output.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using DalneRix.Core;

namespace DalneRix;

/// <summary>Ein gefundenes Update aus dem Manifest des Servers.</summary>
public sealed record UpdateInfo(string Version, string Notes, string Url);

/// <summary>
/// Das Programm ohne Oberfläche: Anmeldung, Abgleich-Schleife, Ordner, Freigaben, Verlauf,
/// Einstellungen, Sicherung, Updates und Speicher. Program und UiServer rufen nur hier hinein.
/// </summary>
public sealed class App
{
    /// <summary>
    /// ImportFromAsync replaces the whole object, so holding on to an old Cfg reference misses
    /// later changes.
    /// </summary>
    public AppConfig Cfg { get; private set; }
    public IPlatform P { get; }
    public string DataDir { get; }

    /// <summary>
    /// The parent directory for every folder's local path; LocalPathFor builds paths under it and
    /// import moves restored folders beneath it.
    /// </summary>
    private readonly string _syncRoot;
    private readonly string _cfgFile;
    private readonly string _logFile;
    /// <summary>
    /// Not readonly because ImportFromAsync builds a new Api for the server named in the backup.
    /// </summary>
    private Api _api;
    /// <summary>
    /// One FolderSync per folder id, created on first sync and reused across cycles; leaving
    /// removes the entry and import clears all of them.
    /// </summary>
    private readonly Dictionary<string, FolderSync> _syncs = new();
    /// <summary>
    /// The latest SyncResult per folder; it feeds the tray's waiting count, FolderActivity and
    /// Report's check for a repeated error.
    /// </summary>
    private readonly Dictionary<string, SyncResult> _last = new();
    /// <summary>
    /// The state last drawn on each folder's desktop link, so LinkState redraws only when the state
    /// changes.
    /// </summary>
    private readonly Dictionary<string, string> _linkStates = new();
    /// <summary>
    /// Keys of the form "folderId|installId", held only in memory, so a restart announces open
    /// requests again.
    /// </summary>
    private readonly HashSet<string> _seenRequests = new();
    /// <summary>
    /// Guarded by a lock on the list itself, because Log can be called from the loop and from page
    /// handlers.
    /// </summary>
    private readonly List<LocalEvent> _events;
    /// <summary>
    /// One cycle at a time; the page's refresh and the loop share it, and a rename or import waits
    /// for a running sync before it moves folders or swaps the config.
    /// </summary>
    private readonly SemaphoreSlim _cycle = new(1, 1);
    /// <summary>
    /// Starts at 0 with a maximum of 1, so several Wake calls before the loop waits still add up to
    /// a single early cycle.
    /// </summary>
    private readonly SemaphoreSlim _wake = new(0, 1);
    /// <summary>
    /// True while the storage notice is shown, so it appears once each time usage crosses the
    /// threshold.
    /// </summary>
    private bool _storageWarned;
    /// <summary>
    /// MinValue makes the first cycle with update checks enabled check right away.
    /// </summary>
    private DateTime _lastUpdateCheck = DateTime.MinValue;

    /// <summary>
    /// The last object returned by the server's "state" call; DecideAsync looks up requests in it
    /// and UpdateTray reads its storage state.
    /// </summary>
    public JsonObject? LastState { get; private set; }
    public DateTime? LastStateUtc { get; private set; }
    /// <summary>
    /// Message of the last failure, cleared after each successful state fetch; while it is
    /// non-empty the tray shows an error.
    /// </summary>
    public string Problem { get; private set; } = "";
    public UpdateInfo? Update { get; private set; }
    public string UpdateStatus { get; private set; } = "";
    /// <summary>
    /// Invoked with "import" on first start and with "" from notice buttons.
    /// </summary>
    public Action<string>? OpenUiHandler { get; set; }

    /// <summary>
    /// The emergency backup is sealed with the machine hash instead of a user password, so the
    /// import on this PC opens it with an empty password field.
    /// </summary>
    public string EmergencyFile => Path.Combine(DataDir, "Notfallsicherung.dalnozo");

    /// <summary>
    /// Only directories and files are set up here; nothing talks to the server until InitAsync.
    /// </summary>
    public App(string dataDir, string syncRoot, IPlatform p, ServerInfo server)
    {
        DataDir = dataDir;
        _syncRoot = syncRoot;
        P = p;
        // The page's export and import pass their files through tmp.
        Directory.CreateDirectory(Path.Combine(dataDir, "tmp"));
        _cfgFile = Path.Combine(dataDir, "config.json");
        _logFile = Path.Combine(dataDir, "verlauf.json");
        // A null result starts with a fresh AppConfig.
        Cfg = Json.Read<AppConfig>(_cfgFile) ?? new AppConfig();
        // Unlike the config, a history that fails to read is dropped and starts empty.
        try { _events = Json.Read<List<LocalEvent>>(_logFile) ?? new(); } catch { _events = new(); }
        // Once registered, the install stays with the server it registered at.
        _api = new Api(Registered && Cfg.ServerUrl.Length > 0 ? Cfg.ServerUrl : server.Url) { Auth = Token };
    }

    /// <summary>
    /// Depends only on a stored token, which InitAsync writes after the register call returns.
    /// </summary>
    public bool Registered => Cfg.TokenProtected.Length > 0;
    /// <summary>
    /// Unprotected on each read; "" while unregistered.
    /// </summary>
    private string Token => Registered ? P.Unprotect(Cfg.TokenProtected) : "";
    /// <summary>
    /// Built fresh on each use from the stored key pair; it unwraps keys sent to this PC and wraps
    /// keys this PC sends to others.
    /// </summary>
    private Crypto.Identity Me => new(P.Unprotect(Cfg.PrivateKeyProtected), Cfg.PublicKey);
    /// <summary>
    /// Locks on the current Cfg object; after an import, saves lock the new one.
    /// </summary>
    private void Save() { lock (Cfg) Json.WriteAtomic(_cfgFile, Cfg); }

    // ------------------------------------------------------------- Start und Schleife

    public async Task InitAsync(CancellationToken ct)
    {
        // Registration runs only until a token is stored. The config is saved before the call, so
        // the id and key pair survive a failed attempt.
        if (!Registered)
        {
            // Id and key pair are made once and kept, so a failed registration is retried with
            // the same identity.
            if (Cfg.InstallId.Length == 0) Cfg.InstallId = Guid.NewGuid().ToString("N");
            if (Cfg.PublicKey.Length == 0)
            {
                var id = Crypto.NewIdentity();
                Cfg.PrivateKeyProtected = P.Protect(id.PrivatePkcs8);
                Cfg.PublicKey = id.PublicSpki;
            }
            if (Cfg.PcName.Length == 0) Cfg.PcName = P.ComputerName;
            Save();
            // If this call throws, TokenProtected stays empty, so the next InitAsync tries again
            // with the same InstallId and key pair.
            var r = await _api.Call("register", new { install_id = Cfg.InstallId, pubkey = Cfg.PublicKey,
                pc_name = Cfg.PcName, machine = P.MachineHash() }, ct);
            Cfg.TokenProtected = P.Protect(J.S(r, "token"));
            // Records the server that was actually used, which the constructor then prefers on
            // later starts.
            Cfg.ServerUrl = _api.ServerUrl;
            Save();
            Log("access", "", $"Am Server angemeldet als „{Cfg.PcName}“");
        }
        // Set again because the Api may have been built before any token existed.
        _api.Auth = Token;
        P.SetTheme(Cfg.Settings.Theme);
        P.SetAutostart(Cfg.Settings.Autostart);
        // Drive letters last only for the logon session, so they are mapped again at every start.
        foreach (var f in Cfg.Folders.Where(f => f.Linked)) MapDrive(f);
        if (Cfg.Settings.ExplorerStatus) P.ExplorerStatusEnable(_syncRoot, Api.AppVersion);
        // The first-folder offer happens once per install: the flag is saved before the import
        // page opens.
        if (Cfg.Folders.Count == 0 && !Cfg.FirstFolderOffered)
        {
            Cfg.FirstFolderOffered = true;
            Save();
            OpenUiHandler?.Invoke("import");
        }
    }

    /// <summary>
    /// Ends only through cancellation. Any other exception from a cycle becomes Problem, goes into
    /// the history and the tray, and the loop carries on.
    /// </summary>
    public async Task RunLoopAsync(CancellationToken ct)
    {
        while (true)
        {
            ct.ThrowIfCancellationRequested();
            try { await CycleAsync(ct); }
            catch (Exception e) when (e is not OperationCanceledException)
            {
                Problem = e.Message;
                Log("error", "", e.Message);
                UpdateTray();
            }
            // Wake() releases the semaphore; otherwise the next cycle starts after a minute.
            await _wake.WaitAsync(TimeSpan.FromMinutes(1), ct);
        }
    }

    /// <summary>
    /// The CurrentCount check and Release are not atomic; the catch covers two callers who both see
    /// 0, where the second Release would go past the maximum of 1.
    /// </summary>
    public void Wake()
    {
        try { if (_wake.CurrentCount == 0) _wake.Release(); } catch (SemaphoreFullException) { }
    }

    /// <summary>
    /// Returns without waiting on _cycle while unregistered. A failed state call sets Problem and
    /// skips everything else, but finally still releases the semaphore and updates the tray.
    /// </summary>
    public async Task CycleAsync(CancellationToken ct)
    {
        if (!Registered) return;
        await _cycle.WaitAsync(ct);
        try
        {
            // Taken before the state, so a folder created meanwhile is not missed in it.
            var folders = Cfg.Folders.ToList();
            JsonObject st;
            // Only ApiException is handled here; other exceptions reach RunLoopAsync.
            try { st = await _api.Call("state", null, ct); }
            catch (ApiException e)
            {
                Problem = e.Message;
                return;
            }
            LastState = st;
            LastStateUtc = DateTime.UtcNow;
            Problem = "";
            var apiF = J.A(st, "folders");
            foreach (var f in folders)
            {
                // A folder the server no longer lists was deleted by its owner, or this PC was
                // removed from it; a new join brings it back.
                if (apiF.FirstOrDefault(x => J.S(x, "id") == f.Id) is not JsonObject a) { f.Status = "removed"; continue; }
                // A folder marked removed becomes active again once the server lists it again.
                if (f.Status == "removed") f.Status = "active";
                // The owner keeps its role; other members take the rights the server reports, when
                // it reports any.
                if (f.Role != "owner" && J.S(a, "rights").Length > 0) f.Role = J.S(a, "rights");
                if (J.S(a, "name").Length > 0) f.Name = J.S(a, "name");
                // Runs before the readiness check, so a folder whose join was accepted gets its
                // key and local path and is synced in the same cycle.
                TakeKey(f, a);
                // Synced only when it is locally active, linked, has a key and the server marks it
                // active. A join still waiting for approval has no key and is skipped.
                if (f.Status != "active" || !f.Linked || f.KeyProtected.Length == 0 || J.S(a, "status") != "active") continue;
                await SyncFolder(f, a, ct);
            }
            // One save after all folders keeps the status, role and name changes made above.
            Save();
            Requests(st);
            StorageNotice(st["storage"]);
            // At most one automatic check every six hours; CheckUpdateAsync stamps
            // _lastUpdateCheck itself, so a manual check also resets this interval.
            if (Cfg.Settings.UpdateCheck && DateTime.UtcNow - _lastUpdateCheck > TimeSpan.FromHours(6))
            {
                await CheckUpdateAsync(true, ct);
                if (Update != null && Cfg.Settings.UpdateAuto) await InstallUpdateAsync(ct);
            }
            // Called every cycle but writes only when a backup is due; its own errors go into the
            // history and do not end the cycle.
            AutoBackup(false);
        }
        finally
        {
            // Released before the tray update, so a waiting rename or import can continue.
            _cycle.Release();
            UpdateTray();
        }
    }

    /// <summary>
    /// The folder key is read once, when the FolderSync is created; the instance then stays in
    /// _syncs until a leave or an import removes it.
    /// </summary>
    private async Task SyncFolder(FolderConfig f, JsonObject a, CancellationToken ct)
    {
        if (!_syncs.TryGetValue(f.Id, out var sync))
            _syncs[f.Id] = sync = new FolderSync(_api, P, f, Key(f), DataDir, Cfg.InstallId, Cfg.PcName);
        var members = J.A(a, "members");
        // Rebuilt each cycle from this cycle's member list; an alias set on this PC wins over the
        // member's display name.
        sync.NameOf = id => PcLabel(id, J.S(members.FirstOrDefault(m => J.S(m, "install_id") == id), "display_name"));
        // The previous result lets Report log a refusal only when it differs from the one before.
        _last.TryGetValue(f.Id, out var before);
        // Marks the desktop link as syncing before the run; the final state follows after all
        // passes.
        LinkState(f, "sync");
        SyncResult r;
        try
        {
            // A result that asks for another pass gets one, a few times at most, so a folder
            // that keeps conflicting can't hold up the others.
            int runs = 0;
            // At most five passes: runs goes from 1 to 5 after each pass, so a result that keeps
            // asking for another pass stops after the fifth.
            do
            {
                r = await sync.RunAsync(J.B(a, "can_add"), J.B(a, "can_delete"), J.S(a, "rights"), ct);
                Report(f, r, before);
                // Each pass is compared with the one just before, so an error repeated across
                // passes is logged once.
                before = r;
            } while (r.Again && ++runs < 5);
        }
        catch (ApiException e)
        {
            // A server refusal becomes this folder's result and the tray's problem, and the other
            // folders still sync.
            r = new SyncResult { Error = e.Message };
            Problem = e.Message;
        }
        _last[f.Id] = r;
        // "warn" when files are still waiting or the last pass ended with an error, otherwise
        // "ok".
        LinkState(f, r.Waiting > 0 || r.Error.Length > 0 ? "warn" : "ok");
        if (Cfg.Settings.ExplorerStatus) P.ExplorerStatusApply(sync.LocalStatus());
    }

    /// <summary>Nimmt den Ordnerschlüssel einer angenommenen Beitrittsanfrage an und legt den Ordner an.</summary>
    private void TakeKey(FolderConfig f, JsonObject a)
    {
        // Runs once per folder: it is skipped when a key is already stored or the server sends no
        // wrapped key.
        if (f.KeyProtected.Length > 0 || J.S(a, "wrapped_key").Length == 0) return;
        var key = Crypto.UnwrapKey(J.S(a, "wrapped_key"), Me, J.S(a, "key_from"));
        f.KeyProtected = P.Protect(Convert.ToBase64String(key));
        // The local path is only chosen now, so a join has no directory on disk until the owner
        // accepts it.
        f.LocalPath = LocalPathFor(f);
        Directory.CreateDirectory(f.LocalPath);
        f.Linked = true;
        f.Auto = true;
        // Uses the drive letter picked at join; if mapping fails, the letter is cleared and the
        // folder stays reachable through its path.
        MapDrive(f);
        RecreateDesktopLink(f.Id);
        Save();
        Log("access", f.Name, "Beitritt angenommen – der Ordner wird abgeglichen");
        // The notice id carries the folder id, so each folder has at most one such notice.
        P.ShowNotice(new Notice("beitritt-" + f.Id, $"„{ShownName(f)}“ ist freigegeben",
            "Der Ordner wird jetzt abgeglichen.", NoticeLevel.Ok,
            [new NoticeButton("Ordner öffnen", () => OpenFolder(f.Id), true)], 15));
    }

    /// <summary>
    /// Turns a sync result into history lines and notices. Any remote kind other than new, changed
    /// or delete is logged as a conflict.
    /// </summary>
    private void Report(FolderConfig f, SyncResult r, SyncResult? before)
    {
        foreach (var (kind, rel, by) in r.Remote)
            Log("file", f.Name, kind switch
            {
                "new" => $"Neu: {rel} (von {by})",
                "changed" => $"Geändert: {rel} (von {by})",
                "delete" => $"Gelöscht: {rel} (von {by})",
                _ => $"Konflikt: {rel} – beide Fassungen bleiben erhalten ({by})",
            });
        if (r.Uploaded > 0) Log("access", f.Name, $"{r.Uploaded} Änderung(en) gesendet");
        if (r.DeletedRemote > 0) Log("access", f.Name, $"{r.DeletedRemote} Löschung(en) gesendet");
        // The same refusal comes back every minute; it is logged once, when it first appears.
        if (r.Error.Length > 0 && r.Error != before?.Error) Log("error", f.Name, r.Error);
        var open = new NoticeButton("Ordner öffnen", () => OpenFolder(f.Id), true);
        // Only new and changed files count; remote deletions get a history line but no notice.
        var news = r.Remote.Count(x => x.Kind is "new" or "changed");
        if (news > 0 && Cfg.Settings.NotifyNewFiles)
            P.ShowNotice(new Notice("neu-" + f.Id, $"Neue Dateien in „{ShownName(f)}“",
                $"{news} Datei(en) von anderen PCs empfangen.", NoticeLevel.Info, [open], 10));
        // Conflicts are announced even when notifications about new files are turned off.
        if (r.Conflicts > 0)
            P.ShowNotice(new Notice("konflikt-" + f.Id, $"Konflikt in „{ShownName(f)}“",
                $"{r.Conflicts} Datei(en) wurden hier und anderswo geändert – beide Fassungen bleiben erhalten.",
                NoticeLevel.Warn, [open]));
    }

    private void Requests(JsonObject st)
    {
        foreach (var q in J.A(st, "requests"))
        {
            // Each request is announced once per program run; the page lists it until decided.
            if (!_seenRequests.Add(J.S(q, "folder_id") + "|" + J.S(q, "install_id"))) continue;
            // The id matches the one DecideAsync closes once a decision is sent.
            P.ShowNotice(new Notice("anfrage-" + J.S(q, "folder_id") + "-" + J.S(q, "install_id"), "Beitrittsanfrage",
                $"{PcLabel(J.S(q, "install_id"), J.S(q, "display_name"))} möchte „{J.S(q, "folder_name")}“ beitreten.",
                NoticeLevel.Info, [new NoticeButton("Anzeigen", () => OpenUiHandler?.Invoke(""), true)]));
        }
    }

    /// <summary>
    /// Whole-number percent check. Example: quota 1000, used 900 and WarnPercent 90 give 90000
    /// &gt;= 90000, so the warning shows. A quota of 0 never warns and clears any warning already
    /// shown.
    /// </summary>
    private void StorageNotice(JsonNode? so)
    {
        long quota = J.L(so, "quota"), used = J.L(so, "used");
        if (quota > 0 && used * 100 >= quota * Cfg.Settings.WarnPercent)
        {
            // Already shown; it is not repeated every minute.
            if (_storageWarned) return;
            _storageWarned = true;
            P.ShowNotice(new Notice("speicher", "Speicherplatz wird knapp",
                $"{Mb(used)} von {Mb(quota)} MB belegt.", J.S(so, "state") == "full" ? NoticeLevel.Error : NoticeLevel.Warn,
                [new NoticeButton("Speicher erweitern", () => OpenUiHandler?.Invoke(""), true)]));
        }
        else if (_storageWarned)
        {
            // Usage fell below the threshold, so the notice closes and may appear again later.
            _storageWarned = false;
            P.CloseNotice("speicher");
        }
    }

    /// <summary>
    /// Priority: a Problem gives an error state; otherwise full storage or waiting files give a
    /// warning; otherwise all is synced. The waiting count is summed over the last result of every
    /// folder.
    /// </summary>
    public void UpdateTray()
    {
        int waiting = _last.Values.Sum(r => r.Waiting);
        bool full = J.S(LastState?["storage"], "state") == "full";
        if (Problem.Length > 0) P.SetTrayState(NoticeLevel.Error, "DALNOZO-Transfer: " + Problem);
        else if (full || waiting > 0)
            P.SetTrayState(NoticeLevel.Warn, full ? "DALNOZO-Transfer: Speicherplatz voll" : $"DALNOZO-Transfer: {waiting} Datei(en) warten");
        else P.SetTrayState(NoticeLevel.Ok, "DALNOZO-Transfer: alles abgeglichen");
    }

    /// <summary>
    /// Combines the live progress of a running sync with the counters of the last finished one;
    /// missing values become 0 or "", so an unknown id returns all zeros.
    /// </summary>
    public object FolderActivity(string id)
    {
        var pr = _syncs.GetValueOrDefault(id)?.Progress;
        var r = _last.GetValueOrDefault(id);
        return new
        {
            phase = pr?.Phase ?? "", file = pr?.File ?? "", done = pr?.Done ?? 0, total = pr?.Total ?? 0,
            downloaded = r?.Downloaded ?? 0, uploaded = r?.Uploaded ?? 0, deletedLocal = r?.DeletedLocal ?? 0,
            deletedRemote = r?.DeletedRemote ?? 0, conflicts = r?.Conflicts ?? 0, waiting = r?.Waiting ?? 0,
            skipped = r?.Skipped ?? 0, error = r?.Error ?? ""
        };
    }

    // ------------------------------------------------------------- Ordner

    private FolderConfig Folder(string id) =>
        Cfg.Folders.FirstOrDefault(f => f.Id == id) ?? throw new UserException("Diesen Ordner gibt es hier nicht (mehr).");
    /// <summary>
    /// Unprotected and decoded on every call; nothing here caches the key.
    /// </summary>
    private byte[] Key(FolderConfig f) => Convert.FromBase64String(P.Unprotect(f.KeyProtected));

    /// <summary>
    /// LocalName is what a rename on this PC sets; without one, the server's name is shown.
    /// </summary>
    public static string ShownName(FolderConfig f) => f.LocalName.Length > 0 ? f.LocalName : f.Name;
    /// <summary>
    /// Can be "" when the shown name has no usable characters.
    /// </summary>
    public static string LinkName(FolderConfig f) => SafeName(ShownName(f));

    /// <summary>
    /// Makes a name usable as a Windows file name: forbidden characters become "_", trailing dots
    /// and spaces go, and device names such as "CON" get a "_" in front; "" when nothing is left.
    /// </summary>
    public static string SafeName(string s)
    {
        // Example: " Bericht: Q1. " becomes " Bericht_ Q1. ", then "Bericht_ Q1." after Trim, then
        // "Bericht_ Q1" once the trailing dot is gone.
        var n = new string(s.Select(c => c < 32 || "<>:\"/\\|?*".Contains(c) ? '_' : c).ToArray()).Trim().TrimEnd('.', ' ');
        // A name made only of underscores, such as "???" after replacement, counts as empty.
        if (n.Trim('_').Length == 0) return "";
        // The whole name must match, so "nul.txt" becomes "_nul.txt" while "console" stays as it
        // is.
        return Regex.IsMatch(n, @"^(con|prn|aux|nul|com\d|lpt\d)(\..*)?$", RegexOptions.IgnoreCase) ? "_" + n : n;
    }

    /// <summary>
    /// Example: 1572864 bytes gives 1.5.
    /// </summary>
    public static double Mb(long bytes) => Math.Round(bytes / 1048576.0, 1);

    /// <summary>Ein Ordner unter dem Sync-Ordner, den kein anderer Ordner dieses PCs belegt.</summary>
    private string LocalPathFor(FolderConfig f)
    {
        // Example: a second folder named "Fotos" gets "Fotos (2)", a third "Fotos (3)". Only paths
        // of configured folders are compared, case-insensitively, and the folder itself is left
        // out so it can keep its own path.
        var baseName = SafeName(ShownName(f));
        // The id serves as the directory name when the shown name has no usable characters.
        if (baseName.Length == 0) baseName = f.Id;
        var path = Path.Combine(_syncRoot, baseName);
        for (int n = 2; Cfg.Folders.Any(o => o != f && string.Equals(o.LocalPath, path, StringComparison.OrdinalIgnoreCase)); n++)
            path = Path.Combine(_syncRoot, $"{baseName} ({n})");
        return path;
    }

    private void CheckDrive(string drive)
    {
        // Letters already assigned to any folder are passed to FreeDriveLetters; an empty drive
        // means no letter and always passes.
        if (drive.Length > 0 && !P.FreeDriveLetters(Cfg.Folders.Select(f => f.Drive).Where(d => d.Length > 0)).Contains(drive))
            throw new UserException($"Laufwerk {drive}: ist nicht frei.");
    }

    /// <summary>Verbindet den Laufwerksbuchstaben; bei einem Fehler bleibt der Ordner ohne Buchstaben.</summary>
    private string MapDrive(FolderConfig f)
    {
        // Returns "" on success or when no letter is set. On failure it clears f.Drive, which the
        // caller's next Save keeps, and returns the error.
        if (f.Drive.Length == 0 || P.MapDrive(f.Drive, f.LocalPath, ShownName(f), out var error)) return "";
        f.Drive = "";
        return error;
    }

    /// <summary>
    /// The key is made on this PC before the server call, and the server supplies the id. A drive
    /// mapping error is thrown only after the folder is created and saved, so the folder exists
    /// even when the caller sees an error.
    /// </summary>
    public async Task<FolderConfig> CreateFolderAsync(string name, string drive, CancellationToken ct)
    {
        name = name.Trim();
        if (SafeName(name).Length == 0) throw new UserException("Bitte einen Namen für den Ordner eingeben, der als Ordnername taugt.");
        CheckDrive(drive);
        var key = Crypto.NewFolderKey();
        var r = await _api.Call("folder_create", new { name }, ct);
        var f = new FolderConfig
        {
            Id = J.S(r, "id"), Name = name, DisplayName = name, LocalName = name, Role = "owner", Drive = drive,
            KeyProtected = P.Protect(Convert.ToBase64String(key)), Linked = true, Auto = true,
        };
        f.LocalPath = LocalPathFor(f);
        Directory.CreateDirectory(f.LocalPath);
        Cfg.Folders.Add(f);
        var error = MapDrive(f);
        RecreateDesktopLink(f.Id);
        Save();
        Log("access", name, "Ordner angelegt");
        Wake();
        if (error.Length > 0) throw new UserException($"Der Ordner ist angelegt, das Laufwerk aber nicht: {error}");
        return f;
    }

    public async Task RenameFolderAsync(string id, string name, CancellationToken ct)
    {
        var f = Folder(id);
        name = name.Trim();
        if (SafeName(name).Length == 0) throw new UserException("Bitte einen Namen für den Ordner eingeben, der als Ordnername taugt.");
        // Only the owner renames on the server, and that call comes first, so a refusal leaves
        // everything local unchanged. Other members change only their local name.
        if (f.Role == "owner")
        {
            await _api.Call("folder_rename", new { f = id, name }, ct);
            f.Name = name;
        }
        // Waits for a running sync before the directory moves, so a sync never works on a path
        // that is being moved.
        await _cycle.WaitAsync(ct);
        try
        {
            // Checked before removal, so the link is recreated only if it existed.
            bool link = P.DesktopLinkExists(LinkName(f));
            P.RemoveDesktopLink(LinkName(f));
            // The drive points at the old path, so it is unmapped before the move and mapped again
            // afterwards.
            if (f.Drive.Length > 0) P.UnmapDrive(f.Drive, f.LocalPath);
            var old = f.LocalPath;
            f.LocalName = name;
            if (f.Linked)
            {
                f.LocalPath = LocalPathFor(f);
                // No move when the new path differs only in letter case, as with "fotos" to
                // "Fotos"; LocalPathFor skips the folder itself, so it gets its own path back.
                if (Directory.Exists(old) && !string.Equals(old, f.LocalPath, StringComparison.OrdinalIgnoreCase))
                    Directory.Move(old, f.LocalPath);
                MapDrive(f);
                if (link) RecreateDesktopLink(id);
            }
            Save();
        }
        finally { _cycle.Release(); }
        Log("access", f.Name, $"Umbenannt in „{name}“");
    }

    public async Task<string> NewCodeAsync(string id, CancellationToken ct)
    {
        // The code comes straight from the server's reply; the history notes that the previous
        // code no longer works.
        var r = await _api.Call("folder_code", new { f = Folder(id).Id }, ct);
        Log("access", Folder(id).Name, "Neuer Einladungscode – der alte gilt nicht mehr");
        Wake();
        return J.S(r, "code");
    }

    public async Task LeaveOrDeleteAsync(string id, CancellationToken ct)
    {
        // Looked up first, so an unknown id fails before anything is sent.
        var f = Folder(id);
        // A folder its owner has already deleted is only dropped here.
        try { await _api.Call("folder_remove", new { f = id }, ct); }
        catch (ApiException e) when (e.Code == "gone") { }
        await _cycle.WaitAsync(ct);
        try
        {
            if (f.Drive.Length > 0) P.UnmapDrive(f.Drive, f.LocalPath);
            P.RemoveDesktopLink(LinkName(f));
            Cfg.Folders.Remove(f);
            // Dropping the FolderSync and last result means a later rejoin starts from scratch.
            _syncs.Remove(id);
            _last.Remove(id);
            // Only the sync state goes; the local files stay where they are.
            var state = Path.Combine(DataDir, "state", id + ".json");
            if (File.Exists(state)) File.Delete(state);
            Save();
        }
        finally { _cycle.Release(); }
        Log("access", f.Name, f.Role == "owner" ? "Ordner für alle gelöscht" : "Ordner verlassen");
    }

    /// <summary>
    /// Projects the entries into plain objects for the page.
    /// </summary>
    public async Task<List<object>> TrashAsync(string id, CancellationToken ct) =>
        (await Trash(Folder(id), ct)).Select(t => (object)new { t.PathId, path = t.Meta.P, t.Version, t.DeletedAt }).ToList();

    /// <summary>
    /// Fetches the list from the server on every call; the key is read once for all entries.
    /// </summary>
    private async Task<List<(string PathId, FileMeta Meta, int Version, string DeletedAt)>> Trash(FolderConfig f, CancellationToken ct)
    {
        var key = Key(f);
        var list = new List<(string, FileMeta, int, string)>();
        foreach (var t in J.A(await _api.Call("trash", new { f = f.Id }, ct), "items"))
        {
            // Entries whose metadata doesn't open with this folder's key are left out.
            try
            {
                var meta = JsonSerializer.Deserialize<FileMeta>(Crypto.OpenMeta(key, J.S(t, "path_id"), J.S(t, "enc_meta")), Json.Compact)!;
                list.Add((J.S(t, "path_id"), meta, J.I(t, "version"), J.S(t, "deleted_at")));
            }
            catch (CryptographicException) { }
        }
        return list;
    }

    public async Task RestoreAsync(string id, string pathId, CancellationToken ct)
    {
        var f = Folder(id);
        // A path id not in the list gives the default tuple, whose Meta is null.
        var item = (await Trash(f, ct)).FirstOrDefault(t => t.PathId == pathId);
        if (item.Meta == null) throw new UserException("Diese Datei ist nicht mehr im Papierkorb.");
        var full = Path.Combine(f.LocalPath, item.Meta.P.Replace('/', Path.DirectorySeparatorChar));
        // A directory is only recreated locally; the next sync handles the rest.
        if (item.Meta.D) { Directory.CreateDirectory(full); Wake(); return; }
        if (File.Exists(full)) throw new UserException($"„{item.Meta.P}“ ist schon wieder vorhanden.");
        // A unique name in tmp, so two restores never share a download file.
        var enc = Path.Combine(DataDir, "tmp", Guid.NewGuid().ToString("N") + ".enc");
        try
        {
            await _api.Download(f.Id, pathId, enc, true, ct);
            Directory.CreateDirectory(Path.GetDirectoryName(full)!);
            // Decrypted beside the target and moved in, so the sync never sees half a file.
            var neu = full + ".dalnozo-neu";
            await using (var src = new FileStream(enc, FileMode.Open, FileAccess.Read))
            await using (var dst = new FileStream(neu, FileMode.Create, FileAccess.Write))
                Crypto.DecryptFile(Key(f), pathId, src, dst, ct);
            // Moving without overwrite throws if the file appeared in the meantime.
            File.Move(neu, full);
        }
        finally { File.Delete(enc); }
        Log("file", f.Name, $"Wiederhergestellt: {item.Meta.P}");
        Wake();
    }

    public void OpenFolder(string id) => P.OpenFolder(Folder(id).LocalPath);

    public void RecreateDesktopLink(string id)
    {
        var f = Folder(id);
        // Folders without a local link get no desktop link.
        if (!f.Linked) return;
        // Clearing the remembered state makes the next LinkState redraw even when the state is
        // unchanged.
        _linkStates.Remove(id);
        // Drawn as "ok" when desktop status is on, otherwise with no state.
        P.CreateDesktopLink(LinkName(f), f.LocalPath, f.Icon, Cfg.Settings.DesktopStatus ? "ok" : "");
    }

    public bool DesktopLinkMissing(FolderConfig f) => f.Linked && f.LocalPath.Length > 0 && !P.DesktopLinkExists(LinkName(f));

    /// <summary>Zeichnet die vorhandene Verknüpfung mit dem Abgleichstand neu, nur wenn er sich ändert.</summary>
    private void LinkState(FolderConfig f, string state)
    {
        // Only redraws a link that already exists; it never creates one that the user deleted.
        if (!Cfg.Settings.DesktopStatus || _linkStates.GetValueOrDefault(f.Id) == state || !P.DesktopLinkExists(LinkName(f))) return;
        _linkStates[f.Id] = state;
        P.CreateDesktopLink(LinkName(f), f.LocalPath, f.Icon, state);
    }

    public void SetFolderIcon(string id, string type, string color)
    {
        var f = Folder(id);
        // Example: type "ordner" and color "blau" give "ordner-blau"; with no color it is just the
        // type. The result passes through SafeName.
        f.Icon = SafeName(type.Length > 0 && color.Length > 0 ? type + "-" + color : type);
        Save();
        if (P.DesktopLinkExists(LinkName(f))) RecreateDesktopLink(id);
    }

    // ------------------------------------------------------------- Freigaben

    public async Task<string> JoinAsync(string code, string name, string localName, string drive, CancellationToken ct)
    {
        // A blank code fails before the drive check and before any server call.
        if (code.Trim().Length == 0) throw new UserException("Bitte den Einladungscode eingeben.");
        CheckDrive(drive);
        // Without a display name, the server gets this PC's name.
        var r = await _api.Call("join", new { code = code.Trim(), display_name = name.Trim().Length > 0 ? name.Trim() : Cfg.PcName }, ct);
        // A repeated join for the same folder adds no second entry. The new entry is neither
        // linked nor keyed, so cycles skip it until TakeKey.
        if (Cfg.Folders.All(f => f.Id != J.S(r, "folder")))
        {
            // Rights and key follow with the owner's decision; until then the folder only waits.
            Cfg.Folders.Add(new FolderConfig
            {
                Id = J.S(r, "folder"), Name = J.S(r, "name"), DisplayName = J.S(r, "name"), Role = "read",
                LocalName = SafeName(localName.Trim()), Drive = drive,
            });
            Save();
        }
        Log("access", J.S(r, "name"), "Beitritt angefragt");
        Wake();
        // The server's status string is passed on to the page unchanged.
        return J.S(r, "status");
    }

    public async Task DecideAsync(string folder, string install, string action, string rights, CancellationToken ct)
    {
        // A rejection sends an empty wrapped key.
        string wrapped = "";
        if (action == "accept")
        {
            // The request must be in the last fetched state; its public key is what the folder key
            // is wrapped for.
            var q = J.A(LastState, "requests").FirstOrDefault(x => J.S(x, "folder_id") == folder && J.S(x, "install_id") == install)
                ?? throw new UserException("Diese Anfrage liegt nicht mehr vor.");
            wrapped = Crypto.WrapKey(Key(Folder(folder)), Me, J.S(q, "pubkey"));
        }
        await _api.Call("decide", new { f = folder, install, action, rights, wrapped_key = wrapped }, ct);
        // Uses the same id that Requests gave the notice.
        P.CloseNotice("anfrage-" + folder + "-" + install);
        Wake();
    }

    public async Task MemberAsync(string folder, string install, string action, string rights, CancellationToken ct)
    {
        // Wake starts a cycle sooner, so the member change shows without waiting a minute.
        await _api.Call("member", new { f = folder, install, action, rights }, ct);
        Wake();
    }

    public void SetPcAlias(string install, string name)
    {
        // A blank name removes the alias, and the server's display name shows again.
        if (name.Trim().Length == 0) Cfg.PcAliases.Remove(install);
        else Cfg.PcAliases[install] = name.Trim();
        Save();
    }

    public string PcLabel(string installId, string displayName) =>
        Cfg.PcAliases.TryGetValue(installId, out var alias) ? alias : displayName;

    // ------------------------------------------------------------- Verlauf und Einstellungen

    public void Log(string kind, string folder, string text)
    {
        // Each entry prunes everything older than 24 hours. A failed write is ignored, and the
        // entry stays in memory.
        lock (_events)
        {
            _events.Add(new LocalEvent { Kind = kind, Folder = folder, Text = text });
            _events.RemoveAll(e => e.Utc < DateTime.UtcNow.AddHours(-24));
            try { Json.WriteAtomic(_logFile, _events); } catch { }
        }
    }

    public List<LocalEvent> LocalLog(int n)
    {
        // Newest first, at most n entries.
        lock (_events) return _events.OrderByDescending(e => e.Utc).Take(n).ToList();
    }

    public async Task<JsonArray> ServerLogAsync(CancellationToken ct) => J.A(await _api.Call("log", null, ct), "items");

    /// <summary>
    /// SettingsRev is raised on every apply. Existing links are redrawn so a change to desktop
    /// status shows at once.
    /// </summary>
    public void ApplySettings(UserSettings s)
    {
        Cfg.Settings = s;
        Cfg.SettingsRev++;
        Save();
        P.SetAutostart(s.Autostart);
        P.SetTheme(s.Theme);
        if (s.ExplorerStatus) P.ExplorerStatusEnable(_syncRoot, Api.AppVersion);
        else P.ExplorerStatusDisable(_syncRoot);
        foreach (var f in Cfg.Folders.Where(f => P.DesktopLinkExists(LinkName(f))))
            RecreateDesktopLink(f.Id);
    }

    // ------------------------------------------------------------- Sicherung

    /// <summary>Alles, was diese Anmeldung auf einem anderen PC wiederherstellt – Geheimnisse im Klartext.</summary>
    private byte[] BackupBytes()
    {
        // A serialize round trip copies the config, so the unprotecting below leaves Cfg as it is.
        var c = JsonSerializer.Deserialize<AppConfig>(JsonSerializer.Serialize(Cfg, Json.Opt), Json.Opt)!;
        c.TokenProtected = P.Unprotect(c.TokenProtected);
        c.PrivateKeyProtected = P.Unprotect(c.PrivateKeyProtected);
        foreach (var f in c.Folders) f.KeyProtected = P.Unprotect(f.KeyProtected);
        // Timestamps and signature are cleared, so these bytes, and AutoBackup's hash of them,
        // change only when the registration, keys, folders or settings change.
        c.LastExportUtc = c.LastAutoBackupUtc = null;
        c.AutoBackupSig = "";
        return JsonSerializer.SerializeToUtf8Bytes(c, Json.Compact);
    }

    /// <summary>
    /// Written to a .tmp file and then moved over the target, so an existing backup is replaced
    /// only by a fully written file.
    /// </summary>
    private void WriteBackup(string file, string password)
    {
        var data = Crypto.EncryptExport(BackupBytes(), password);
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(file))!);
        File.WriteAllBytes(file + ".tmp", data);
        File.Move(file + ".tmp", file, true);
    }

    public void ExportTo(string path, string password)
    {
        WriteBackup(path, password);
        Cfg.LastExportUtc = DateTime.UtcNow;
        Save();
        Log("access", "", "Anmeldung und Ordnerschlüssel exportiert");
    }

    /// <summary>
    /// Sealed with the machine hash; a null file writes to EmergencyFile.
    /// </summary>
    public void ExportOffline(string? file) => WriteBackup(file ?? EmergencyFile, P.MachineHash());

    /// <summary>
    /// Returns false only when unregistered or on failure; true when the backup was written or not
    /// due. Example: with AutoBackupDays 7 and the last backup 3 days ago, nothing is written;
    /// after 7 days with an unchanged hash, still nothing. Days of 0 or less turn it off unless
    /// forced.
    /// </summary>
    public bool AutoBackup(bool force)
    {
        try
        {
            if (!Registered) return false;
            var sig = Convert.ToHexString(SHA256.HashData(BackupBytes()));
            if (!force && (Cfg.Settings.AutoBackupDays <= 0 || sig == Cfg.AutoBackupSig
                           || DateTime.UtcNow - (Cfg.LastAutoBackupUtc ?? DateTime.MinValue) < TimeSpan.FromDays(Cfg.Settings.AutoBackupDays)))
                return true;
            ExportOffline(null);
            Cfg.LastAutoBackupUtc = DateTime.UtcNow;
            Cfg.AutoBackupSig = sig;
            Save();
            // Publishes the path and the UTC time in invariant ISO form.
            P.PublishBackupInfo(new Dictionary<string, string>
            {
                ["Notfallsicherung"] = EmergencyFile,
                ["NotfallsicherungUtc"] = Cfg.LastAutoBackupUtc.Value.ToString("yyyy-MM-ddTHH:mm:ssZ", System.Globalization.CultureInfo.InvariantCulture),
            });
            return true;
        }
        catch (Exception e)
        {
            Log("error", "", "Notfallsicherung nicht möglich: " + e.Message);
            return false;
        }
    }

    public async Task ImportFromAsync(string path, string password, CancellationToken ct)
    {
        var data = await File.ReadAllBytesAsync(path, ct);
        // An empty password opens the sealed backup that ExportOffline writes on this PC.
        // Decryption runs on the thread pool.
        var plain = await Task.Run(() => Crypto.DecryptExport(data, password.Length > 0 ? password : P.MachineHash()), ct);
        var c = JsonSerializer.Deserialize<AppConfig>(plain, Json.Opt);
        // Checked before waiting on _cycle, so a wrong file never pauses syncing.
        if (c == null || c.TokenProtected.Length == 0) throw new InvalidDataException("Die Sicherung enthält keine Anmeldung.");
        // Waits for a running sync before the config is swapped.
        await _cycle.WaitAsync(ct);
        try
        {
            c.TokenProtected = P.Protect(c.TokenProtected);
            c.PrivateKeyProtected = P.Protect(c.PrivateKeyProtected);
            foreach (var f in c.Folders)
            {
                if (f.KeyProtected.Length > 0) f.KeyProtected = P.Protect(f.KeyProtected);
                // The folders keep their names but live under this PC's sync folder. A sync state
                // kept here for another local folder would read its files as deleted, so it goes.
                if (f.LocalPath.Length > 0) f.LocalPath = Path.Combine(_syncRoot, Path.GetFileName(f.LocalPath));
                var state = Path.Combine(DataDir, "state", f.Id + ".json");
                // Example: the state file stays only if the current config has the same id with
                // the same LocalPath; otherwise it is deleted.
                if (Cfg.Folders.All(o => o.Id != f.Id || o.LocalPath != f.LocalPath) && File.Exists(state)) File.Delete(state);
            }
            // The backup carries no export time, so the current one is kept.
            c.LastExportUtc = Cfg.LastExportUtc;
            Cfg = c;
            // Token reads the new Cfg here, so the new Api gets the restored token.
            _api = new Api(c.ServerUrl.Length > 0 ? c.ServerUrl : _api.ServerUrl) { Auth = Token };
            // Cleared so FolderSync instances are rebuilt with the restored keys and paths.
            _syncs.Clear();
            _last.Clear();
            foreach (var f in Cfg.Folders.Where(f => f.Linked))
            {
                Directory.CreateDirectory(f.LocalPath);
                MapDrive(f);
                RecreateDesktopLink(f.Id);
            }
            Save();
        }
        finally { _cycle.Release(); }
        Log("access", "", $"Anmeldung „{Cfg.PcName}“ aus einer Sicherung wiederhergestellt");
        Wake();
    }

    // ------------------------------------------------------------- Update

    public async Task<UpdateInfo?> CheckUpdateAsync(bool auto, CancellationToken ct)
    {
        // Stamped before the request, so a failed check also waits out the six-hour interval.
        _lastUpdateCheck = DateTime.UtcNow;
        try
        {
            var m = await _api.GetJson(_api.ServerUrl + "/update.json", ct);
            var v = J.S(m, "version");
            // Version compares numbers part by part, so "1.10" is newer than "1.9". A version that
            // fails to parse counts as up to date.
            if (Version.TryParse(v, out var offered) && Version.TryParse(Api.AppVersion, out var mine) && offered > mine)
            {
                // A relative address in the manifest is read against the server's.
                Update = new UpdateInfo(v, J.S(m, "notes"), new Uri(new Uri(_api.ServerUrl + "/"), J.S(m, "url")).ToString());
                UpdateStatus = $"Version {v} ist verfügbar.";
            }
            else
            {
                Update = null;
                UpdateStatus = $"DALNOZO-Transfer ist aktuell (Version {Api.AppVersion}).";
            }
        }
        catch (ApiException e) { UpdateStatus = "Update-Prüfung nicht möglich: " + e.Message; }
        return Update;
    }

    public async Task InstallUpdateAsync(CancellationToken ct)
    {
        // Checks first when no update is known yet.
        var u = Update ?? await CheckUpdateAsync(false, ct);
        if (u == null) return;
        // SafeName keeps the version string usable in a file name.
        var file = Path.Combine(DataDir, "tmp", $"DALNOZO-Transfer-{SafeName(u.Version)}.exe");
        try
        {
            UpdateStatus = $"Version {u.Version} wird geladen …";
            await _api.DownloadUrl(u.Url, file, ct);
            // Nothing is started unless the platform accepts the installer's signature.
            if (!P.VerifySignature(file, out var error))
            {
                UpdateStatus = $"Update auf {u.Version} nicht installiert: {error}";
                Log("access", "", $"Update {u.Version} abgelehnt: {error}");
                File.Delete(file);
                return;
            }
            UpdateStatus = $"Version {u.Version} wird installiert …";
            Log("access", "", $"Update {u.Version} wird installiert");
            // The arguments ask for an install without dialogs and without a restart.
            P.RunInstaller(file, "/VERYSILENT /SUPPRESSMSGBOXES /NORESTART");
        }
        catch (ApiException e) { UpdateStatus = $"Update auf {u.Version} nicht möglich: {e.Message}"; }
    }

    // ------------------------------------------------------------- Speicher

    public Task<JsonObject> ShopProductsAsync(CancellationToken ct) => _api.Call("shop_products", null, ct);
    /// <summary>
    /// The address is trimmed before it is sent.
    /// </summary>
    public Task ShopSendCodeAsync(string email, CancellationToken ct) => _api.Call("shop_code", new { email = email.Trim() }, ct);
    public Task ShopVerifyAsync(string email, string code, CancellationToken ct) =>
        _api.Call("shop_verify", new { email = email.Trim(), code = code.Trim() }, ct);
    public Task<JsonObject> ShopOrderAsync(Dictionary<string, object?> data, CancellationToken ct) => _api.Call("shop_order", data, ct);

    public async Task<JsonObject> RedeemAsync(string code, CancellationToken ct)
    {
        // Wake starts a cycle sooner, so the next state shows the new storage.
        var r = await _api.Call("redeem", new { code = code.Trim() }, ct);
        Log("access", "", $"Gutschein eingelöst: {Mb(J.L(r, "added"))} MB");
        Wake();
        return r;
    }
}
