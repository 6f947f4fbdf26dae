/*
 * Keeps one local folder in step with its server copy: each run first pulls the server's change
 * feed and applies its downloads, deletes and conflict renames to disk, then pushes by scanning
 * the folder and uploading or deleting whatever differs from the stored per-entry state. That
 * state holds versions, hashes, sizes, write times, the last seen change sequence and deferred
 * changes, and is kept as one JSON file per folder id. The state is loaded in the constructor and
 * saved after each page of changes and at the end of every run. Downloads arrive as encrypted temp
 * files and are decrypted next to the target before being moved over it, while uploads are
 * encrypted into a temp file and sent in 4 MiB chunks. A semaphore lets only one RunAsync per
 * instance proceed at a time.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace DalneRix.Core
{
    /// <summary>Ein Ordner-Abgleich. Zeitgleich läuft nur einer pro Ordner.</summary>
    public sealed class FolderSync
    {
        private readonly Api _api;
        private readonly IPlatform _platform;
        private readonly FolderConfig _f;
        /// <summary>
        /// Folder key passed to every Crypto call that seals or opens metadata, derives path ids or
        /// encrypts and decrypts contents.
        /// </summary>
        private readonly byte[] _key;
        /// <summary>
        /// State file path, for example dataDir "/d" and folder id "abc" give "/d/state/abc.json".
        /// </summary>
        private readonly string _stateFile;
        /// <summary>
        /// Shared temp directory; each transfer uses a fresh GUID-named ".enc" file there and
        /// deletes it in a finally block.
        /// </summary>
        private readonly string _tmpDir;
        /// <summary>
        /// Compared with a change's "modified_by" to tell this device's own changes from other
        /// devices' changes.
        /// </summary>
        private readonly string _myId;
        /// <summary>
        /// Used in conflict file names and as the By field of metadata this device uploads or
        /// deletes.
        /// </summary>
        private readonly string _myName;
        /// <summary>
        /// Count of one, so RunAsync calls wait for each other; ResetState and LocalStatus do not
        /// take it.
        /// </summary>
        private readonly SemaphoreSlim _lock = new(1, 1);

        /// <summary>
        /// Replaced as a whole by LoadState and ResetState; Save writes it to _stateFile.
        /// </summary>
        public FolderState State { get; private set; }
        /// <summary>
        /// Set by DownloadTo and Upload for the entry being transferred; null between transfers and
        /// after every run.
        /// </summary>
        public SyncProgress Progress { get; private set; }
        /// <summary>Platzhalter, die gelöscht wurden, damit ihr Inhalt neu vom Server kommt.</summary>
        public int Rehydrated;

        /// <summary>Ersetzt in Tests die Erkennung von Dateien „nur online".</summary>
        public static Func<FileInfo, bool> DehydratedForTest;
        /// <summary>
        /// A set test hook alone decides the answer; otherwise a file counts as a placeholder when
        /// either of the two attribute bits is set, and any failure reading attributes counts as
        /// not a placeholder.
        /// </summary>
        public static bool IsDehydrated(FileInfo fi)
        {
            if (DehydratedForTest != null) return DehydratedForTest(fi);
            try { return (fi.Attributes & (FileAttributes)(0x400000 | 0x40000)) != 0; } catch { return false; }
        }

        /// <summary>Anzeigenamen für Geräte-Ids, unbekannte Geräte erscheinen unter der Id.</summary>
        public Func<string, string> NameOf { get; set; } = id => id;

        /// <summary>
        /// Creates the temp directory and loads the saved state at construction, so a new instance
        /// resumes from the last saved sequence.
        /// </summary>
        public FolderSync(Api api, IPlatform platform, FolderConfig f, byte[] key,
                          string dataDir, string myId, string myName)
        {
            _api = api; _platform = platform; _f = f; _key = key; _myId = myId; _myName = myName;
            _stateFile = Path.Combine(dataDir, "state", f.Id + ".json");
            _tmpDir = Path.Combine(dataDir, "tmp");
            Directory.CreateDirectory(_tmpDir);
            State = LoadState();
        }
        public string Root => _f.LocalPath;

        /// <summary>
        /// A missing, empty or unreadable state file yields an empty state, so the next pull starts
        /// from sequence 0 with no known files.
        /// </summary>
        private FolderState LoadState()
        {
            try { return Json.Read<FolderState>(_stateFile) ?? new FolderState(); }
            catch { return new FolderState(); }
        }
        private void Save() => Json.WriteAtomic(_stateFile, State);

        /// <summary>Abgleich neu anstoßen, ohne den von anderen Geräten auszulassen.</summary>
        public void ResetState()
        {
            // With LastSeq back at 0 the next pull replays the whole feed; local files whose hash
            // equals the server's are adopted without download, and differing ones are renamed as
            // conflicts before the server copy is fetched.
            State = new FolderState();
            Save();
        }

        // ----------------------------------------------------- Dateiname

        private static readonly char[] BadChars = ['<', '>', ':', '"', '|', '?', '*', '\\'];

        /// <summary>
        /// Scan skips these names, so they are never uploaded, and a directory holding only such
        /// names counts as empty when a remote delete arrives.
        /// </summary>
        public static bool Ignored(string name)
        {
            var n = name.ToLowerInvariant();
            // Prefix checks use the original name and suffix checks the lower-cased one; the
            // sync's own ".dalnozo-neu" download files are always ignored.
            return name.StartsWith("~$") || name.StartsWith(".~lock") || name.StartsWith(".dalnozo-")
                || n == "thumbs.db" || n == "desktop.ini" || n == ".ds_store"
                || n.EndsWith(".tmp") || n.EndsWith(".dalnozo-neu")
                || n.EndsWith(".partial") || n.EndsWith(".crdownload");
        }

        /// <summary>Windows-/Geräteverträglicher Pfadname oder null.</summary>
        private static string SafeRel(string rel)
        {
            // Both separators become "/" and outer slashes are trimmed, so "\\a\\b.txt/" becomes
            // "a/b.txt" before the checks.
            rel = rel.Replace('\\', '/').Trim('/');
            if (rel.Length == 0 || rel.Length > 1000) return null;
            foreach (var part in rel.Split('/'))
            {
                // Rejects empty segments as in "a//b", "." and "..", and names ending in a dot or
                // space; without ".." segments no path can step above Root.
                if (part == "" || part == "." || part == ".." || part.EndsWith('.') || part.EndsWith(' '))
                    return null;
                // Any reserved character or any control character below 32 in a segment rejects
                // the whole path.
                if (part.IndexOfAny(BadChars) >= 0 || part.Any(c => c < 32)) return null;
            }
            return rel;
        }

        private string Full(string rel) => Path.Combine(Root, rel.Replace('/', Path.DirectorySeparatorChar));

        /// <summary>Unveränderte Datei: kein erneuter Prüfsummen-Gang.</summary>
        private static bool Unchanged(FileInfo fi, FileState st) =>
            !st.Dir && st.Hash.Length > 0 && fi.Length == st.Size
            && fi.LastWriteTimeUtc.Ticks == st.MtimeTicks;

        // ---------------------------------------------------- Abgleichlauf

        /// <summary>Einmal abgleichen. Bei true noch einen Durchlauf anhängen.</summary>
        public async Task<SyncResult> RunAsync(bool canAdd, bool canDelete, string rights, CancellationToken ct)
        {
            // If cancellation hits while waiting, the exception leaves before the try, so the
            // finally never releases a lock it did not take.
            await _lock.WaitAsync(ct);
            var r = new SyncResult();
            try
            {
                Directory.CreateDirectory(Root);
                await PullAsync(r, rights, ct);
                if (!r.Again) await PushAsync(r, canAdd, canDelete, rights, ct);
            }
            finally
            {
                // Runs even when the pull or push throws, so progress is cleared and whatever was
                // already applied is persisted.
                Progress = null;
                try { Save(); } catch { }
                _lock.Release();
            }
            return r;
        }

        /// <summary>
        /// Replays deferred changes first, then pages through the server feed from State.LastSeq.
        /// </summary>
        private async Task PullAsync(SyncResult r, string rights, CancellationToken ct)
        {
            // Vorgemerktes zuerst.
            if (State.PendingChanges.Count > 0)
            {
                // The list is copied and cleared before replay so ApplyChange can re-add entries
                // that fail again without changing the list being iterated.
                var pending = State.PendingChanges.ToList();
                State.PendingChanges.Clear();
                foreach (var s in pending)
                {
                    // Entries that do not parse to a JSON object are dropped for good.
                    var ch = JsonNode.Parse(s) as JsonObject;
                    if (ch != null) await ApplyChange(ch, r, rights, ct);
                }
            }
            while (true)
            {
                ct.ThrowIfCancellationRequested();
                var res = await _api.Call("changes", new { f = _f.Id, since = State.LastSeq }, ct);
                var list = J.A(res, "changes");
                foreach (JsonObject ch in list)
                {
                    await ApplyChange(ch, r, rights, ct);
                    // Advances for every change, even skipped ones, since failed ones are kept in
                    // PendingChanges; Math.Max keeps it from moving back, e.g. seqs 7, 5 leave 7.
                    State.LastSeq = Math.Max(State.LastSeq, J.L(ch, "seq"));
                }
                // Saving after each page means a cancelled or failed run resumes from the last
                // finished page.
                Save();
                // Stops when the server reports no more pages or returns an empty page.
                if (!J.B(res, "more") || list.Count == 0) break;
            }
        }

        /// <summary>
        /// Applies one change: opens its metadata, validates the path, then deletes, creates a
        /// directory, adopts an identical local file or downloads, recording the result in
        /// State.Files.
        /// </summary>
        private async Task ApplyChange(JsonObject ch, SyncResult r, string rights, CancellationToken ct)
        {
            var pid = J.S(ch, "path_id");
            var ver = J.I(ch, "version");
            FileMeta meta;
            // Metadata that cannot be opened with the key and path id or cannot be deserialized
            // makes the change count as skipped.
            try { meta = JsonSerializer.Deserialize<FileMeta>(Crypto.OpenMeta(_key, pid, J.S(ch, "enc_meta")), Json.Compact); }
            catch { r.Skipped++; return; }
            var rel = SafeRel(meta.P);
            if (rel == null) { r.Skipped++; return; }
            // Normalized key used for every State.Files lookup; the unnormalized rel is kept for
            // disk paths.
            var key = Crypto.NormPath(rel);
            State.Files.TryGetValue(key, out var st);
            if (st != null && st.Version >= ver) return;            // diese Version liegt schon vor
            var full = Full(rel);
            // This device's own changes show its own name; others go through NameOf.
            var by = J.S(ch, "modified_by") == _myId ? _myName : NameOf(J.S(ch, "modified_by"));
            var fromOther = J.S(ch, "modified_by") != _myId;

            try
            {
                if (J.I(ch, "deleted") == 1)
                {
                    // Directories are removed only when empty or holding ignored entries alone
                    // (e.g. Thumbs.db); deletes of the files inside come first, and a directory
                    // left with other entries stays on disk while its state entry is dropped.
                    if (meta.D || (st?.Dir ?? false))
                    {
                        // Nur leere Ordner (oder nur ignorierte Dateien); Reihenfolge löscht Inhalt davor.
                        if (Directory.Exists(full) && Directory.EnumerateFileSystemEntries(full).All(e => Ignored(Path.GetFileName(e))))
                            Directory.Delete(full, true);
                        State.Files.Remove(key);
                    }
                    else if (File.Exists(full))
                    {
                        var fi = new FileInfo(full);
                        // The file is removed only if it still matches the last synced copy, by
                        // size and time or by hash; anything else counts as a local edit.
                        if (st != null && (Unchanged(fi, st) || Crypto.Sha256File(full) == st.Hash))
                        {
                            ClearReadOnly(full);
                            // Goes to the platform recycle bin rather than being removed outright.
                            _platform.DeleteToRecycleBin(full);
                            State.Files.Remove(key);
                            r.DeletedLocal++;
                            if (fromOther) r.Remote.Add(("delete", rel, by));
                        }
                        else
                        {
                            // Storing the new version with an empty hash makes Unchanged fail and
                            // the push hash comparison differ, so PushAsync uploads the file with
                            // the deletion's version as base.
                            State.Files[key] = new FileState { Path = rel, PathId = pid, Version = ver, Hash = "" };
                            // Lokale Änderung stärker: beim nächsten Push wieder hochladen.
                        }
                    }
                    else State.Files.Remove(key);
                    return;
                }

                if (meta.D)
                {
                    Directory.CreateDirectory(full);
                    State.Files[key] = new FileState { Path = rel, PathId = pid, Version = ver, Dir = true };
                    return;
                }

                // A file unchanged since the last sync by size and time skips the checks below and
                // is simply overwritten by the download.
                if (File.Exists(full))
                {
                    var fi = new FileInfo(full);
                    if (!(st != null && Unchanged(fi, st)))
                    {
                        var localHash = Crypto.Sha256File(full);
                        // Local content already equals the remote content, so the state is updated
                        // without downloading.
                        if (localHash == meta.H)
                        {
                            State.Files[key] = new FileState { Path = rel, PathId = pid, Version = ver,
                                Hash = localHash, Size = fi.Length, MtimeTicks = fi.LastWriteTimeUtc.Ticks };
                            return;
                        }
                        // If the local hash equals the stored hash, only the timestamp moved and
                        // the file is overwritten; otherwise the renamed copy is picked up by the
                        // next push as a new path.
                        if (st == null || localHash != st.Hash)
                        {
                            // Unbekannt oder lokal geändert: nichts überschreiben. Beim Push kommt die eigene Version.
                            var newFile = ConflictName(full);
                            ClearReadOnly(full);
                            File.Move(full, newFile);
                            r.Conflicts++;
                            r.Remote.Add(("conflict", rel, by));
                        }
                    }
                }
                await DownloadTo(ch, pid, rel, meta, ver, rights, ct);
                r.Downloaded++;
                // "new" when the path had no state entry, otherwise "changed".
                if (fromOther) r.Remote.Add((st == null ? "new" : "changed", rel, by));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Datei gerade geöffnet: auf den nächsten Durchlauf schieben.
                State.PendingChanges.RemoveAll(p => p.Contains(pid));
                // Together with the RemoveAll above, only the latest deferred change per path id
                // stays queued, and the raw JSON is replayed at the start of the next pull.
                State.PendingChanges.Add(ch.ToJsonString());
                r.Skipped++;
            }
            catch (ApiException e) when (e.Code == "gone")
            {
                // Der Vorgang hat sich inzwischen geändert.
            }
        }

        /// <summary>Konfliktname mit dem Namen des lokalen Geräts.</summary>
        private string ConflictName(string full)
        {
            // E.g. "report.docx" with device name "Laptop" becomes "report (Konflikt Laptop
            // <stamp>).docx", where the stamp is local time to the minute.
            var dir = Path.GetDirectoryName(full);
            var baseName = Path.GetFileNameWithoutExtension(full);
            var ext = Path.GetExtension(full);
            var stamp = DateTime.Now.ToString("yyyy-MM-dd HHmm");
            var candidate = Path.Combine(dir, $"{baseName} (Konflikt {_myName} {stamp}){ext}");
            // Numbering starts at 2 and increases until the name is free.
            for (int n = 2; File.Exists(candidate); n++)
                candidate = Path.Combine(dir, $"{baseName} (Konflikt {_myName} {stamp} {n}){ext}");
            return candidate;
        }
        /// <summary>
        /// Clears only the ReadOnly flag and swallows errors, so a later Move or Delete reports any
        /// real failure.
        /// </summary>
        private static void ClearReadOnly(string path)
        {
            try
            {
                var a = File.GetAttributes(path);
                if ((a & FileAttributes.ReadOnly) != 0)
                    File.SetAttributes(path, a & ~FileAttributes.ReadOnly);
            }
            catch { }
        }

        /// <summary>
        /// Fetches the encrypted file, decrypts it beside the target, verifies its hash, then moves
        /// it into place and records the new state.
        /// </summary>
        private async Task DownloadTo(JsonObject ch, string pid, string rel, FileMeta meta, int version,
                                      string rights, CancellationToken ct)
        {
            var full = Full(rel);
            Progress = new SyncProgress { Folder = _f.Name, Phase = "Empfange", File = rel, Total = meta.S };
            // Fresh GUID name so parallel instances sharing dataDir do not collide in the temp
            // directory.
            var enc = Path.Combine(_tmpDir, Guid.NewGuid().ToString("N") + ".enc");
            // Decrypted output sits next to the target so the final Move stays in the same
            // directory; Ignored matches this suffix so Scan never uploads it.
            var neu = full + ".dalnozo-neu";
            try
            {
                await _api.Download(_f.Id, pid, enc, false, ct);
                Directory.CreateDirectory(Path.GetDirectoryName(full));
                string hash;
                await using (var src = new FileStream(enc, FileMode.Open, FileAccess.Read))
                await using (var dst = new FileStream(neu, FileMode.Create, FileAccess.Write))
                    hash = Crypto.DecryptFile(_key, pid, src, dst, ct);
                // A server hash check runs only when metadata carries a hash; the thrown
                // InvalidDataException is not caught by ApplyChange and ends the run.
                if (meta.H.Length > 0 && hash != meta.H)
                    throw new InvalidDataException("Prüfsumme passt nicht.");
                // Restores the author's write time from the metadata ticks.
                File.SetLastWriteTimeUtc(neu, new DateTime(meta.M, DateTimeKind.Utc));
                if (File.Exists(full)) ClearReadOnly(full);
                File.Move(neu, full, overwrite: true);
                // Read-only rights mark the file ReadOnly; ClearReadOnly removes the flag before
                // any later overwrite, rename or delete.
                if (rights == "read") { try { File.SetAttributes(full, File.GetAttributes(full) | FileAttributes.ReadOnly); } catch { } }
                var fi = new FileInfo(full);
                // Size and time are read from disk after the move so the next Unchanged check
                // matches.
                State.Files[Crypto.NormPath(rel)] = new FileState { Path = rel, PathId = pid, Version = version,
                    Hash = hash, Size = fi.Length, MtimeTicks = fi.LastWriteTimeUtc.Ticks };
            }
            finally
            {
                // After a successful move neu no longer exists, so only leftovers from failed
                // attempts are removed.
                try { File.Delete(enc); } catch { }
                try { if (File.Exists(neu)) File.Delete(neu); } catch { }
            }
        }

        /// <summary>
        /// Uploads new or changed entries found on disk, then handles state entries no longer on
        /// disk by deleting them remotely or bringing them back.
        /// </summary>
        private async Task PushAsync(SyncResult r, bool canAdd, bool canDelete, string rights, CancellationToken ct)
        {
            var seen = new HashSet<string>();
            var dirs = new List<(string rel, string key)>();
            var files = new List<(string rel, string key, FileInfo fi)>();
            // Scan lists each directory before its contents, so parents are uploaded before
            // children.
            Scan(new DirectoryInfo(Root), "", dirs, files);

            // Anlegen / ändern, übergeordnete Ordner zuerst.
            foreach (var (rel, k) in dirs)
            {
                seen.Add(k);
                State.Files.TryGetValue(k, out var st);
                // Known directories need no upload; only new ones are sent.
                if (st != null && st.Dir) continue;
                if (!canAdd) { r.Waiting++; continue; }
                // Once a quota or read-only error blocks storage, remaining additions are only
                // counted as waiting.
                if (!await Upload(rel, k, null, st?.Version ?? 0, r, ct) && r.StorageBlocked) canAdd = false;
            }
            foreach (var (rel, k, fi) in files)
            {
                seen.Add(k);
                State.Files.TryGetValue(k, out var st);
                if (IsDehydrated(fi))
                {
                    // Platzhalter einer bereits abgeglichenen Datei: löschen und den Inhalt
                    // beim nächsten Durchlauf neu vom Server holen. Andere Platzhalter bleiben stehen.
                    if (st != null && !st.Dir && st.Version > 0 && fi.Length == st.Size)
                    {
                        try
                        {
                            File.Delete(fi.FullName);
                            State.Files.Remove(k);
                            // With the entry gone and LastSeq at 0 the next pull replays the feed
                            // and downloads the file again.
                            State.LastSeq = 0;
                            r.Again = true;
                            Rehydrated++;
                        }
                        catch (IOException) { r.Skipped++; }
                        catch (UnauthorizedAccessException) { r.Skipped++; }
                        continue;
                    }
                    // Placeholders without a matching synced entry are left alone and counted as
                    // skipped.
                    r.Skipped++;
                    continue;
                }
                if (st != null && Unchanged(fi, st)) continue;
                string hash;
                // Only IOException is caught here; a file locked or unreadable this way waits for
                // a later run.
                try { hash = Crypto.Sha256File(fi.FullName); }
                catch (IOException) { r.Skipped++; continue; }     // gerade geöffnet
                if (st != null && !st.Dir && hash == st.Hash)
                {
                    // Same content as last synced, so only size and time are refreshed to keep the
                    // fast check working.
                    st.Size = fi.Length; st.MtimeTicks = fi.LastWriteTimeUtc.Ticks;
                    continue;                                       // nur der Zeitstempel geändert
                }
                if (!canAdd) { r.Waiting++; continue; }
                if (!await Upload(rel, k, fi, st?.Version ?? 0, r, ct) && r.StorageBlocked) canAdd = false;
                if (r.Again) return;                                // Hochladen mit dem nächsten Durchlauf
            }

            // Lokal entfernte Einträge, längste Pfade zuerst.
            var missing = State.Files
                .Where(kv => !seen.Contains(kv.Key)).OrderByDescending(kv => kv.Key.Length).ToList();
            // Longest keys first, so children are handled before the directories that hold them.
            foreach (var (k, st) in missing)
            {
                ct.ThrowIfCancellationRequested();
                if (st.Version == 0) { State.Files.Remove(k); continue; }   // unbestätigtes Zwischenergebnis
                // Remote delete sends the stored version and freshly sealed metadata; a version
                // conflict requests another pass, a read-only folder counts as waiting.
                if (canDelete)
                {
                    try
                    {
                        var meta = new FileMeta { P = st.Path, D = st.Dir,
                            By = _myName, M = DateTime.UtcNow.Ticks };
                        await _api.Call("delete", new
                        {
                            f = _f.Id, path_id = st.PathId, version = st.Version,
                            enc_meta = Crypto.SealMeta(_key, st.PathId, JsonSerializer.Serialize(meta, Json.Compact)),
                        }, ct);
                        State.Files.Remove(k);
                        r.DeletedRemote++;
                    }
                    catch (ApiException e) when (e.Code == "conflict") { r.Again = true; }
                    catch (ApiException e) when (e.Code == "readonly") { r.Waiting++; }
                }
                else if (rights != "full")
                {
                    // Editor: löschen ist nicht erlaubt, die Datei wird zurückgeholt.
                    if (st.Dir) Directory.CreateDirectory(Full(st.Path));
                    else { st.Version = 0; State.Files.Remove(k); r.Again = true; State.LastSeq = 0; }
                }
                else r.Waiting++;
            }
        }

        /// <summary>Abgleichstand aller lokalen Einträge; der Wurzelordner steht vorn.</summary>
        public List<(string path, bool dir, bool synced)> LocalStatus()
        {
            // Returns full paths with a synced flag: the root first, then files, then directories
            // deepest first.
            var dirs = new List<(string rel, string key)>();
            var files = new List<(string rel, string key, FileInfo fi)>();
            Scan(new DirectoryInfo(Root), "", dirs, files);
            var unsyncedDirs = new HashSet<string>(StringComparer.Ordinal);
            var any = false;
            // Marks every ancestor of rel as unsynced, e.g. "a/b/c.txt" adds "a/b" and "a"; i > 0
            // stops before an empty prefix.
            void MarkParents(string rel)
            {
                any = true;
                for (var i = rel.LastIndexOf('/'); i > 0; i = rel.LastIndexOf('/', i - 1))
                    unsyncedDirs.Add(rel[..i]);
            }
            string Full(string rel) => Path.Combine(Root, rel.Replace('/', Path.DirectorySeparatorChar));
            var result = new List<(string path, bool dir, bool synced)>();
            foreach (var (rel, k, fi) in files)
            {
                // A file counts as synced only with a confirmed version and unchanged size and
                // time.
                var synced = State.Files.TryGetValue(k, out var st) && !st.Dir && st.Version > 0 && Unchanged(fi, st);
                if (!synced) MarkParents(rel);
                result.Add((fi.FullName, false, synced));
            }
            // Deepest directories first, so a child's unsynced mark reaches its parent before the
            // parent is checked.
            foreach (var (rel, k) in dirs.OrderByDescending(d => d.rel.Count(c => c == '/')))
            {
                var synced = State.Files.TryGetValue(k, out var st) && st.Dir && st.Version > 0 && !unsyncedDirs.Contains(rel);
                if (!synced) { MarkParents(rel); unsyncedDirs.Add(rel); }
                result.Add((Full(rel), true, synced));
            }
            // The root counts as synced only when no file or directory below it was unsynced.
            result.Insert(0, (Root, true, !any));
            return result;
        }

        /// <summary>
        /// Walks the tree depth first, adding each directory before recursing into it, with
        /// "/"-separated relative paths and normalized keys.
        /// </summary>
        private void Scan(DirectoryInfo dir, string relDir,
                          List<(string rel, string key)> dirs, List<(string rel, string key, FileInfo fi)> files)
        {
            IEnumerable<FileSystemInfo> entries;
            // The listing is materialized so an unreadable directory is skipped as a whole instead
            // of failing mid-walk.
            try { entries = dir.EnumerateFileSystemInfos().ToList(); } catch { return; }
            foreach (var e in entries)
            {
                if (Ignored(e.Name)) continue;
                FileAttributes a;
                try { a = e.Attributes; } catch { continue; }
                if ((a & FileAttributes.ReparsePoint) != 0)
                {
                    // Nur echte Verknüpfungen auslassen; Cloud-Platzhalter sind ebenfalls
                    // Verknüpfungspunkte, haben aber kein Ziel.
                    string target; try { target = e.LinkTarget; } catch { target = "?"; }
                    // Entries with any link target, or whose target cannot be read, are skipped;
                    // those without a target pass through.
                    if (target != null) continue;
                }
                // Only entries both hidden and system are skipped.
                if ((a & FileAttributes.Hidden) != 0 && (a & FileAttributes.System) != 0) continue;  // z. B. Papierkorb
                var rel = relDir.Length == 0 ? e.Name : relDir + "/" + e.Name;
                switch (e)
                {
                    case DirectoryInfo d: dirs.Add((rel, Crypto.NormPath(rel))); Scan(d, rel, dirs, files); break;
                    case FileInfo f: files.Add((rel, Crypto.NormPath(rel), f)); break;
                }
            }
        }

        /// <summary>
        /// A null fi means a directory: an empty stream is encrypted and the metadata marks D, with
        /// an empty stored hash.
        /// </summary>
        private async Task<bool> Upload(string rel, string k, FileInfo fi, int baseVersion, SyncResult r, CancellationToken ct)
        {
            const int chunk = 4 * 1024 * 1024;
            // Path id is derived from the key and the relative path, so the same path always maps
            // to the same id.
            var pid = Crypto.PathId(_key, rel);
            var enc = Path.Combine(_tmpDir, Guid.NewGuid().ToString("N") + ".enc");
            Progress = new SyncProgress { Folder = _f.Name, Phase = "Sende", File = rel, Total = fi?.Length ?? 0 };
            try
            {
                long size = 0; long ticks = 0; string hash;
                await using (var dst = new FileStream(enc, FileMode.Create, FileAccess.ReadWrite))
                {
                    if (fi == null)
                        hash = Crypto.EncryptFile(_key, pid, Stream.Null, dst, 0, ct);
                    else
                    {
                        // Sharing for write and delete lets other programs keep the file open
                        // while it is encrypted.
                        await using (var src = new FileStream(fi.FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 64 * 1024))
                        {
                            size = src.Length;
                            // Size and time come from the open stream so they describe the bytes
                            // actually encrypted.
                            ticks = File.GetLastWriteTimeUtc(fi.FullName).Ticks;
                            hash = Crypto.EncryptFile(_key, pid, src, dst, size, ct);
                        }
                    }
                }
                var encSize = new FileInfo(enc).Length;
                // Rounds up and never goes below one, e.g. 10 MiB gives 3 chunks and 0 bytes gives
                // 1.
                var chunkCount = (int)Math.Max(1, (encSize + chunk - 1) / chunk);
                var begin = await _api.Call("upload_begin",
                    new { f = _f.Id, path_id = pid, base_version = baseVersion, size = encSize, chunks = chunkCount }, ct);
                var u = J.S(begin, "upload");
                var buf = new byte[chunk];
                await using (var src = new FileStream(enc, FileMode.Open, FileAccess.Read))
                {
                    for (int i = 0; i < chunkCount; i++)
                    {
                        int n = 0;
                        // Fills the buffer completely except for the last chunk, which may be
                        // shorter.
                        while (n < chunk)
                        {
                            int got = await src.ReadAsync(buf.AsMemory(n, chunk - n), ct);
                            if (got <= 0) break;
                            n += got;
                        }
                        await _api.UploadChunk(u, i, buf, n, ct);
                        // Progress counts whole encrypted chunks, capped at the plain size given
                        // as Total.
                        Progress.Done = Math.Min(Progress.Total, (i + 1L) * chunk);
                    }
                }
                var meta = new FileMeta { P = rel, S = size, M = ticks, H = hash, D = fi == null, By = _myName };
                var result = await _api.Call("upload_commit", new
                {
                    upload = u,
                    enc_meta = Crypto.SealMeta(_key, pid, JsonSerializer.Serialize(meta, Json.Compact)),
                }, ct);
                // The version returned by the commit becomes the stored version, marking the entry
                // as confirmed.
                State.Files[k] = new FileState { Path = rel, PathId = pid, Version = J.I(result, "version"),
                    Hash = fi == null ? "" : hash, Size = size, MtimeTicks = ticks, Dir = fi == null };
                r.Uploaded++;
                return true;
            }
            catch (ApiException e) when (e.Code == "conflict") { r.Again = true; return false; }
            catch (ApiException e) when (e.Code is "full" or "readonly")
            {
                // StorageBlocked makes PushAsync stop further additions; the message is kept for
                // display.
                r.StorageBlocked = true; r.Waiting++; r.Error = e.Message;
                return false;
            }
            catch (IOException) { r.Skipped++; return false; }     // während des Lesens geändert
            finally { Progress = null; try { File.Delete(enc); } catch { } }
        }
    }
}
