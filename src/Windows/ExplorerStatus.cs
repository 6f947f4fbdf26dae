/*
 * Marks files and folders below one root as Cloud Files placeholders with an in-sync or
 * not-in-sync state and a pin, so Explorer shows status icons on them. Every public call only
 * enqueues a job, and one background thread runs the jobs in order, so the _done cache is only
 * read and written from that thread. Enable must complete before Apply does anything, because
 * Apply returns early while _active is false. Disable clears the cache, disconnects, reverts
 * placeholders in the tree and unregisters. Exceptions from a job are caught per job, stored in
 * LastError and written to a size-capped log file.
 */
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace DalneRix.Windows;

/// <summary>
/// DALNOZO-eigene Statussymbole direkt in Dateien und Ordnern im Explorer.
/// Als Standalone-"Sync-Root" werden ordinäre Dateien zu Platzhaltern umgewandelt,
/// mit ihrem Synchronisierungsstand markiert (CfSetInSyncState) und gepinnt.
/// Anfragen zum Dehydrieren werden abgelehnt.
///
/// Die WinRT-Schnittstellen werden ohne Projektion direkt per vtable angesprochen.
/// </summary>
public sealed partial class ExplorerStatus
{
    /// <summary>
    /// Worker thread that runs Run; as a background thread it does not keep the process alive on
    /// exit.
    /// </summary>
    private readonly Thread _thread;
    /// <summary>
    /// Written by jobs on the worker thread and read through Active from other threads, hence
    /// volatile.
    /// </summary>
    private volatile bool _active;
    /// <summary>
    /// Connection key for the sync root; zero means not connected, which Disconnect checks before
    /// calling cldapi.
    /// </summary>
    private long _connection;
    private IntPtr _callbacks;
    private readonly string _logFile;
    /// <summary>
    /// Number of lines Diag has written so far; used to cap the log size per instance.
    /// </summary>
    private int _logged;

    public bool Active => _active;
    public Action<string>? Log;
    public string LastError { get; private set; } = "";

    /// <summary>
    /// Job queue drained by Run; jobs from Enable, Apply and Disable run strictly in the order they
    /// were added.
    /// </summary>
    readonly BlockingCollection<Action> _queue = new();
    /// <summary>
    /// Last state applied per path: synced flag, last write time in ticks, file size and pinned
    /// flag. Keys compare case-insensitively, like Windows paths. Apply skips a path whose current
    /// values still match its entry.
    /// </summary>
    readonly Dictionary<string, (bool synced, long ticks, long size, bool pinned)> _done =
        new(StringComparer.OrdinalIgnoreCase);

    public ExplorerStatus(string logFile)
    {
        _logFile = logFile;
        try
        {
            // A log over 512 KiB (524,288 bytes) is deleted so that it starts fresh; any error is
            // ignored so logging never blocks construction.
            if (File.Exists(logFile) && new FileInfo(logFile).Length > 512 * 1024)
                File.Delete(logFile);
        }
        catch { }
        _thread = new Thread(Run) { IsBackground = true, Name = "DALNOZO-Explorer-Status", Priority = ThreadPriority.BelowNormal };
        _thread.Start();
    }

    void Run()
    {
        // Initializes the Windows Runtime on this thread with init type 1 (multithreaded); a
        // failure is ignored.
        try { RoInitialize(1); } catch { }
        // Blocks until a job arrives; the loop ends only if the collection is marked complete for
        // adding.
        foreach (var job in _queue.GetConsumingEnumerable())
        {
            try { job(); } catch (Exception ex)
            {
                LastError = ex.Message;
                Diag("Fehler: " + ex.GetType().Name + " 0x" + ex.HResult.ToString("X8") + " " + ex.Message);
            }
        }
    }

    public static bool Supported => OperatingSystem.IsWindowsVersionAtLeast(10, 0, 16299, 0);

    void Diag(string msg)
    {
        // The check happens before the increment, so at most 401 lines are written: the write with
        // _logged at 400 still passes.
        if (_logged > 400) return;
        _logged++;
        try { File.AppendAllText(_logFile, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {msg}\r\n"); } catch { }
    }

    static string SyncRootId()
    {
        // The user's SID makes the sync root id unique per account; "S-0" is used when no user SID
        // is available.
        string sid = WindowsIdentity.GetCurrent().User?.Value ?? "S-0";
        return "DALNOZO-Transfer!" + sid + "!Transfer";
    }

    /// <summary>Meldet den Synchronisierungsordner bei Windows an (einmalig).</summary>
    public void Enable(string root, string displayName, string iconPath, string version) =>
        _queue.Add(() =>
        {
            // Checked inside the job so that the version error lands in LastError like any other
            // failure.
            if (!Supported) { LastError = "Windows-Version zu alt"; return; }
            Directory.CreateDirectory(root);
            Diag($"Anmelden: {root} (Windows {Environment.OSVersion.Version}, DALNOZO-Transfer {version})");
            Register(root, displayName, iconPath, version);
            Diag("Anmeldung bei Windows ok");
            Connect(root);
            // Set only after registration and connection succeed; if either throws, _active stays
            // false and Apply jobs return at once.
            _active = true;
            Log?.Invoke("Status im Explorer eingeschaltet.");
        });

    /// <summary>Setzt für alle indizierten Dateien den Synchronisierungsstand.</summary>
    public void Apply(IReadOnlyList<(string path, bool dir, bool synced)> items) =>
        _queue.Add(() =>
        {
            // Apply jobs queued before Enable has succeeded, or after Disable, are dropped.
            if (!_active) return;
            int failed = 0;
            List<string> changed = new();
            foreach (var (path, dir, synced) in items)
            {
                long ticks = 0, size = 0;
                bool pinned;
                try
                {
                    // Missing or unreadable entries are skipped without counting as failures, so
                    // they are retried on the next Apply.
                    FileSystemInfo f = dir ? new DirectoryInfo(path) : new FileInfo(path);
                    if (!f.Exists) continue;
                    ticks = f.LastWriteTimeUtc.Ticks;
                    if (f is FileInfo fi) size = fi.Length;
                    pinned = (f.Attributes & (FileAttributes)FILE_ATTRIBUTE_PINNED) != 0;
                }
                catch { continue; }
                // Skips an entry whose cache matches in synced state, write time and size. The
                // pinned flag must also match, except for the first item, which the list treats as
                // the tree's root. The cache always records pinned as true, so an entry whose
                // pinned attribute reads clear is processed again.
                if (_done.TryGetValue(path, out var last) && last.synced == synced && last.ticks == ticks && last.size == size
                    && (last.pinned == pinned || path == items[0].path))
                    continue;
                // A failed path gets no cache entry, so the next Apply tries it again.
                if (SetState(path, dir, synced))
                {
                    _done[path] = (synced, ticks, size, true);
                    changed.Add(path);
                }
                else failed++;
            }
            // Up to 300 changed paths each get an update-item notification (0x2000, path flag 5).
            // With 301 or more, a single update-directory notification (0x1000) for the first item
            // replaces them.
            if (changed.Count > 0 && changed.Count <= 300)
            {
                foreach (var p in changed) SHChangeNotify(0x00002000, 5, p, IntPtr.Zero);
            }
            else if (changed.Count > 300) SHChangeNotify(0x00001000, 5, items[0].path, IntPtr.Zero);
            if (items.Count > 0)
            {
                // Einträge entfernen, die nicht mehr in der Liste stehen
                string prefix = items[0].path.TrimEnd('\\') + "\\";
                var keep = new HashSet<string>(items.Select(i => i.path), StringComparer.OrdinalIgnoreCase);
                // ToList copies the keys first, because removing from a Dictionary while
                // enumerating it throws.
                foreach (var k in _done.Keys.Where(k => k.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) && !keep.Contains(k)).ToList())
                    _done.Remove(k);
            }
            // Only a message; the failed paths stay uncached and are retried by the next Apply.
            if (failed > 0) LastError = $"{failed} Datei(en) ohne Status (gerade geöffnet?)";
        });

    /// <summary>Meldet ab und entfernt alle Status.</summary>
    public void Disable(string root, bool wait)
    {
        var done = new ManualResetEventSlim();
        // The event is set in finally, so a waiting caller is released even when the job throws.
        _queue.Add(() =>
        {
            try
            {
                // Cleared first, so any Apply job queued behind this one returns immediately.
                _active = false;
                _done.Clear();
                Disconnect();
                if (Directory.Exists(root)) RevertTree(root);
                Unregister(root);
                Log?.Invoke("Status im Explorer ausgeschaltet.");
            }
            finally { done.Set(); }
        });
        // Waits at most five minutes; after the timeout it returns even if the job has not yet
        // run.
        if (wait) done.Wait(TimeSpan.FromMinutes(5));
    }

    const uint FILE_READ_ATTRIBUTES = 0x00000080;
    const uint FILE_WRITE_ATTRIBUTES = 0x00000100;
    const uint WRITE_DAC = 0x00040000;

    /// <summary>
    /// Read, write and delete sharing, so files that other programs hold open can still be opened.
    /// </summary>
    const uint FILE_SHARE_ALL = 1 | 2 | 4;
    const uint OPEN_EXISTING = 3;
    const uint FILE_FLAG_BACKUP_SEMANTICS = 0x02000000;
    /// <summary>
    /// Opens the reparse point itself rather than following it.
    /// </summary>
    const uint FILE_FLAG_OPEN_REPARSE_POINT = 0x00200000;
    const int FILE_ATTRIBUTE_PINNED = 0x00080000;

    /// <summary>
    /// Bits returned by CfGetPlaceholderStateFromAttributeTag; the all-ones value marks an
    /// unreadable state.
    /// </summary>
    const uint CF_PLACEHOLDER_STATE_PLACEHOLDER = 0x00000001;
    const uint CF_PLACEHOLDER_STATE_SYNC_ROOT = 0x00000002;
    const uint CF_PLACEHOLDER_STATE_INVALID = 0xFFFFFFFF;

    [DllImport("combase.dll", ExactSpelling = true)]
    static extern int RoInitialize(int initType);
    [DllImport("combase.dll", CharSet = CharSet.Unicode)]
    static extern int WindowsCreateString(string src, uint len, out IntPtr hstring);
    [DllImport("combase.dll")]
    static extern int WindowsDeleteString(IntPtr hstring);
    [DllImport("combase.dll")]
    static extern int RoGetActivationFactory(IntPtr activatableClassId, ref Guid iid, out IntPtr factory);
    [DllImport("combase.dll")]
    static extern int RoActivateInstance(IntPtr activatableClassId, out IntPtr instance);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern IntPtr CreateFileW(string name, uint access, uint share, IntPtr sec, uint disp, uint flags, IntPtr template);
    [DllImport("kernel32.dll")]
    static extern bool CloseHandle(IntPtr h);
    [DllImport("kernel32.dll", SetLastError = true)]
    static extern bool GetFileInformationByHandleEx(IntPtr h, int infoClass, out FILE_ATTRIBUTE_TAG_INFO info, uint size);

    [DllImport("cldapi.dll")]
    static extern uint CfGetPlaceholderStateFromAttributeTag(uint fileAttributes, uint reparseTag);
    [DllImport("cldapi.dll")]
    static extern int CfConvertToPlaceholder(IntPtr h, IntPtr identity, uint identityLen, int flags, IntPtr usn, IntPtr overlapped);
    [DllImport("cldapi.dll")]
    static extern int CfSetInSyncState(IntPtr h, int state, int flags, IntPtr usn);
    [DllImport("cldapi.dll")]
    static extern int CfSetPinState(IntPtr h, int pin, int flags, IntPtr overlapped);
    [DllImport("cldapi.dll")]
    static extern int CfRevertPlaceholder(IntPtr h, int flags, IntPtr overlapped);
    [DllImport("cldapi.dll", CharSet = CharSet.Unicode)]
    static extern int CfUnregisterSyncRoot(string root);
    [DllImport("cldapi.dll", CharSet = CharSet.Unicode)]
    static extern unsafe int CfConnectSyncRoot(string root, IntPtr callbacks, IntPtr context, int flags, long* key);
    [DllImport("cldapi.dll")]
    static extern int CfDisconnectSyncRoot(long key);
    [DllImport("cldapi.dll")]
    static unsafe extern int CfExecute(CF_OPERATION_INFO* op, CF_OPERATION_PARAMETERS_ACK_DEHYDRATE* prm);

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    static extern void SHChangeNotify(int eventId, int flags, string item1, IntPtr item2);

    static readonly Guid IID_IStorageProviderSyncRootManagerStatics = new(0x3e99fbbf, 0x8fe3, 0x4b40, 0xab, 0xc7, 0xf6, 0xfc, 0x3d, 0x74, 0xc9, 0x8e);
    static readonly Guid IID_IStorageProviderSyncRootInfo = new(0x7c1305c4, 0x99f9, 0x41ac, 0x89, 0x04, 0xab, 0x05, 0x5d, 0x65, 0x49, 0x26);
    static readonly Guid IID_IStorageFolderStatics = new(0x08f327ff, 0x85d5, 0x48b9, 0xae, 0xe9, 0x28, 0x51, 0x1e, 0x33, 0x9f, 0x9f);
    static readonly Guid IID_IAsyncInfo = new(0x00000036, 0x0000, 0x0000, 0xc0, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x46);
    static readonly Guid IID_ICryptographicBufferStatics = new(0x320b7e22, 0x3cb0, 0x4cdf, 0x86, 0x63, 0x1d, 0x28, 0x91, 0x00, 0x65, 0xeb);

    /// <summary>
    /// Owns one WinRT string handle; construction throws on a failing HRESULT, and Dispose frees
    /// the handle at most once.
    /// </summary>
    sealed class HString : IDisposable
    {
        public IntPtr Ptr;
        public HString(string s) { Check(WindowsCreateString(s, (uint)s.Length, out Ptr)); }
        public void Dispose() { if (Ptr != IntPtr.Zero) { WindowsDeleteString(Ptr); Ptr = IntPtr.Zero; } }
    }

    /// <summary>
    /// Closes the raw handle at most once, because Dispose resets it to zero.
    /// </summary>
    sealed class SafeFileHandleEx : IDisposable
    {
        public IntPtr Handle;
        public SafeFileHandleEx(IntPtr h) { Handle = h; }
        public void Dispose() { if (Handle != IntPtr.Zero) { CloseHandle(Handle); Handle = IntPtr.Zero; } }
    }

    /// <summary>
    /// Returns null for both zero and INVALID_HANDLE_VALUE (-1). SetLastError on CreateFileW lets
    /// callers read the error code. Directories can only be opened with backup semantics.
    /// </summary>
    static SafeFileHandleEx? Open(string path, bool dir)
    {
        IntPtr h = CreateFileW(path, FILE_READ_ATTRIBUTES | WRITE_DAC | FILE_WRITE_ATTRIBUTES, FILE_SHARE_ALL, IntPtr.Zero, OPEN_EXISTING,
            FILE_FLAG_OPEN_REPARSE_POINT | (dir ? FILE_FLAG_BACKUP_SEMANTICS : 0), IntPtr.Zero);
        return h != IntPtr.Zero && h != new IntPtr(-1) ? new SafeFileHandleEx(h) : null;
    }

    struct FILE_ATTRIBUTE_TAG_INFO { public uint FileAttributes; public uint ReparseTag; }

    /// <summary>
    /// Info class 9 asks for attributes plus reparse tag. A failed query returns the same invalid
    /// value as cldapi uses, so callers need only one check.
    /// </summary>
    static uint PlaceholderState(IntPtr h)
    {
        FILE_ATTRIBUTE_TAG_INFO info;
        if (!GetFileInformationByHandleEx(h, /*FileAttributeTagInfo*/9, out info, (uint)Marshal.SizeOf<FILE_ATTRIBUTE_TAG_INFO>()))
            return CF_PLACEHOLDER_STATE_INVALID;
        return CfGetPlaceholderStateFromAttributeTag(info.FileAttributes, info.ReparseTag);
    }

    /// <summary>
    /// Opens the entry, reads its placeholder state, and then either converts it or updates its
    /// in-sync state, pinning it afterwards. Returns false on any failure before the pin, which
    /// makes Apply retry the path later.
    /// </summary>
    unsafe bool SetState(string path, bool dir, bool synced)
    {
        using var fh = Open(path, dir);
        if (fh is null) { Diag($"öffnen nicht möglich (0x{Marshal.GetLastWin32Error():X8}): {path}"); return false; }
        uint st = PlaceholderState(fh.Handle);
        if (st == CF_PLACEHOLDER_STATE_INVALID) { Diag("Zustand nicht lesbar: " + path); return false; }
        // The sync root folder itself, when it is not also a placeholder, counts as done without
        // being changed.
        if ((st & CF_PLACEHOLDER_STATE_SYNC_ROOT) != 0 && (st & CF_PLACEHOLDER_STATE_PLACEHOLDER) == 0)
            return true;
        int hr;
        if ((st & CF_PLACEHOLDER_STATE_PLACEHOLDER) == 0)
        {
            // The file identity is the UTF-8 file name, capped at 1024 bytes; "Bericht.pdf" gives
            // 11 bytes. Flag 1 marks the new placeholder in sync during conversion.
            byte[] id = System.Text.Encoding.UTF8.GetBytes(Path.GetFileName(path));
            fixed (byte* p = id)
            {
                hr = CfConvertToPlaceholder(fh.Handle, (IntPtr)p, (uint)Math.Min(id.Length, 1024),
                    synced ? 1 : 0, IntPtr.Zero, IntPtr.Zero);
            }
            if (hr < 0) { Diag($"CfConvertToPlaceholder 0x{hr:X8}: {path}"); return false; }
        }
        else
        {
            // State 1 marks the placeholder in sync, and 0 marks it not in sync.
            hr = CfSetInSyncState(fh.Handle, synced ? 1 : 0, 0, IntPtr.Zero);
            if (hr < 0) { Diag($"CfSetInSyncState 0x{hr:X8}: {path}"); return false; }
        }
        // Pin state 1 pins the entry. A pin failure is logged only, so the method still returns
        // true.
        hr = CfSetPinState(fh.Handle, 1, 0, IntPtr.Zero);
        if (hr < 0) Diag($"CfSetPinState 0x{hr:X8}: {path}");
        return true;
    }

    /// <summary>
    /// The list is built up front so that reverting does not change the directory while it is being
    /// enumerated. Sorting by descending path length reverts children before parents:
    /// "C:\R\a\b.txt" comes before "C:\R\a". Skipping no attributes includes hidden and system
    /// entries.
    /// </summary>
    void RevertTree(string root)
    {
        IEnumerable<string> paths;
        try { paths = Directory.EnumerateFileSystemEntries(root, "*", new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true, AttributesToSkip = FileAttributes.None }).ToList(); }
        catch { return; }
        foreach (var p in paths.OrderByDescending(x => x.Length))
        {
            bool dir = Directory.Exists(p);
            using var fh = Open(p, dir);
            if (fh is null) continue;
            uint st = PlaceholderState(fh.Handle);
            if (st != CF_PLACEHOLDER_STATE_INVALID && (st & CF_PLACEHOLDER_STATE_PLACEHOLDER) != 0)
                CfRevertPlaceholder(fh.Handle, 0, IntPtr.Zero);
        }
    }

    /// <summary>
    /// Returns the raw activation factory pointer for the named runtime class and interface, and
    /// throws on a failing HRESULT.
    /// </summary>
    static IntPtr Factory(string cls, Guid iid)
    {
        using var hs = new HString(cls);
        Marshal.ThrowExceptionForHR(RoGetActivationFactory(hs.Ptr, ref iid, out IntPtr f));
        return f;
    }
    /// <summary>
    /// The first pointer in a COM object is its vtable, and this reads its i-th entry. Index 6 is
    /// the first method after the three IUnknown and three IInspectable slots.
    /// </summary>
    static unsafe void* Slot(IntPtr obj, int i) => (*(void***)obj)[i];

    /// <summary>
    /// Called by the Cloud Files filter on its own thread. It answers each dehydration request with
    /// an ACK_DEHYDRATE carrying STATUS_UNSUCCESSFUL, which declines it. Exceptions are swallowed
    /// because they cannot cross into native code.
    /// </summary>
    [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvStdcall) })]
    static unsafe void OnNotifyDehydrate(CF_CALLBACK_INFO* info, IntPtr parameters)
    {
        try
        {
            var op = new CF_OPERATION_INFO
            {
                StructSize = (uint)sizeof(CF_OPERATION_INFO),
                Type = 5, // CF_OPERATION_TYPE_ACK_DEHYDRATE
                ConnectionKey = info->ConnectionKey,
                TransferKey = info->TransferKey,
                CorrelationVector = info->CorrelationVector,
                RequestKey = info->RequestKey,
            };
            // ParamSize 32 equals the struct size on 64-bit: 4+4+4+4 bytes, then an 8-byte
            // pointer, then 4+4 bytes.
            var p = new CF_OPERATION_PARAMETERS_ACK_DEHYDRATE
            {
                ParamSize = 32,
                Flags = 0,
                CompletionStatus = unchecked((int)0xC0000001), // STATUS_UNSUCCESSFUL
                FileIdentity = info->FileIdentity,
                FileIdentityLength = info->FileIdentityLength,
            };
            CfExecute(&op, &p);
        }
        catch { }
    }

    /// <summary>
    /// Field order and types mirror the native struct with default sequential layout. The callback
    /// reads fields by these offsets, so the order must not change.
    /// </summary>
    struct CF_CALLBACK_INFO
    {
        public uint StructSize;
        public long ConnectionKey;
        public IntPtr CallbackContext;
        public IntPtr VolumeGuidName;
        public IntPtr VolumeDosName;
        public uint VolumeSerialNumber;
        public long SyncRootFileId;
        public IntPtr SyncRootIdentity;
        public uint SyncRootIdentityLength;
        public long FileId;
        public long FileSize;
        public IntPtr FileIdentity;
        public uint FileIdentityLength;
        public IntPtr NormalizedPath;
        public long TransferKey;
        public byte PriorityHint;
        public IntPtr CorrelationVector;
        public IntPtr ProcessInfo;
        public long RequestKey;
    }

    /// <summary>
    /// Passed to CfExecute by pointer, so its layout must match the native operation info exactly.
    /// </summary>
    struct CF_OPERATION_INFO
    {
        public uint StructSize;
        public int Type;
        public long ConnectionKey;
        public long TransferKey;
        public IntPtr CorrelationVector;
        public IntPtr SyncStatus;
        public long RequestKey;
    }

    /// <summary>
    /// The _pad fields make the alignment explicit so that the size stays 32.
    /// </summary>
    struct CF_OPERATION_PARAMETERS_ACK_DEHYDRATE
    {
        public uint ParamSize;
        public uint _pad;
        public int Flags;
        public int CompletionStatus;
        public IntPtr FileIdentity;
        public uint FileIdentityLength;
        public uint _pad2;
    }

    void Disconnect()
    {
        // Returns when no connection exists, so Disable can run even if Enable never connected.
        if (_connection == 0) return;
        try { CfDisconnectSyncRoot(_connection); }
        catch { }
        // Reset even if the disconnect call throws, so a second Disable does not try again.
        _connection = 0;
    }

    /// <summary>
    /// Turns a negative HRESULT into an exception; zero and positive success codes pass.
    /// </summary>
    static void Check(int hr) { if (hr < 0) Marshal.ThrowExceptionForHR(hr); }
}
