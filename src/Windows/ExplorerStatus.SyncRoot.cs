using System.Runtime.InteropServices;

namespace DalneRix.Windows;

/// <summary>
/// Registration of the sync root with Windows (StorageProviderSyncRootManager) and the
/// connection to the cloud files filter. WinRT is called through raw vtable slots: slots 0-5 are
/// IInspectable, the interface's own methods follow in metadata order.
/// </summary>
public sealed partial class ExplorerStatus
{
    const string ClsSyncRootInfo = "Windows.Storage.Provider.StorageProviderSyncRootInfo";
    const string ClsSyncRootManager = "Windows.Storage.Provider.StorageProviderSyncRootManager";

    const int CF_CALLBACK_TYPE_NOTIFY_DEHYDRATE = 7;
    const int CF_CALLBACK_TYPE_NONE = unchecked((int)0xFFFFFFFF);
    const int CF_CONNECT_FLAG_NONE = 0;

    /// <summary>Sequential layout inserts the padding after Type, so an entry is 16 bytes on 64-bit and 8 on 32-bit.</summary>
    struct CF_CALLBACK_REGISTRATION { public int Type; public IntPtr Callback; }

    unsafe void Register(string root, string displayName, string iconPath, string version)
    {
        IntPtr inst = 0, info = 0, folder = 0, context = 0, manager = 0;
        try
        {
            using (var cls = new HString(ClsSyncRootInfo))
                Check(RoActivateInstance(cls.Ptr, out inst));
            Check(Marshal.QueryInterface(inst, in IID_IStorageProviderSyncRootInfo, out info));
            folder = FolderFromPath(root);
            // The ID is also stored as the context blob, so callbacks and tools can tell our root apart.
            context = Utf8Buffer(SyncRootId());

            PutString(info, 7, SyncRootId());                       // put_Id
            Put(info, 9, context);                                  // put_Context
            // StorageFolder's default interface is IStorageFolder, which is what put_Path takes.
            Put(info, 11, folder);                                  // put_Path
            PutString(info, 13, displayName);                       // put_DisplayNameResource
            // The icon resource is "path,index". A bare path is given index 0.
            PutString(info, 15, iconPath.Length == 0 || iconPath.Contains(',') ? iconPath : iconPath + ",0");
            PutInt(info, 17, 2);                                    // HydrationPolicy = Full
            PutInt(info, 19, 0);                                    // HydrationPolicyModifier = None
            // Files are never fetched on demand; the folder always holds the full content.
            PutInt(info, 21, 2);                                    // PopulationPolicy = AlwaysFull
            // A write clears the in-sync mark until the next Apply, whose cache compares the same
            // write time and marks the item again.
            PutInt(info, 23, 0x100 | 0x200);                        // InSyncPolicy = FileLastWriteTime | DirectoryLastWriteTime
            PutInt(info, 25, 0);                                    // HardlinkPolicy = None
            // WinRT booleans are one byte wide, so this setter does not go through PutInt.
            Check(((delegate* unmanaged[Stdcall]<IntPtr, byte, int>)Slot(info, 27))(info, 0)); // put_ShowSiblingsAsGroup
            PutString(info, 29, version);                           // put_Version
            PutInt(info, 31, 0);                                    // ProtectionMode = Unknown

            manager = Factory(ClsSyncRootManager, IID_IStorageProviderSyncRootManagerStatics);
            // Register also updates an existing registration with the same ID.
            Check(((delegate* unmanaged[Stdcall]<IntPtr, IntPtr, int>)Slot(manager, 6))(manager, info));
        }
        finally { Release(inst, info, folder, context, manager); }
    }

    unsafe void Connect(string root)
    {
        // A second Enable without Disable keeps the existing connection; connecting twice fails.
        if (_connection != 0) return;
        if (_callbacks == IntPtr.Zero)
        {
            // The table is allocated once and never freed: the platform may read it for as long as
            // any connection exists.
            var table = (CF_CALLBACK_REGISTRATION*)Marshal.AllocHGlobal(2 * sizeof(CF_CALLBACK_REGISTRATION));
            table[0] = new CF_CALLBACK_REGISTRATION
            {
                Type = CF_CALLBACK_TYPE_NOTIFY_DEHYDRATE,
                Callback = (IntPtr)(delegate* unmanaged[Stdcall]<CF_CALLBACK_INFO*, IntPtr, void>)&OnNotifyDehydrate,
            };
            table[1] = new CF_CALLBACK_REGISTRATION { Type = CF_CALLBACK_TYPE_NONE, Callback = IntPtr.Zero };
            _callbacks = (IntPtr)table;
        }
        long key;
        // The dehydrate callback only needs the keys and the file identity, not process info or
        // the full path.
        Check(CfConnectSyncRoot(root, _callbacks, IntPtr.Zero, CF_CONNECT_FLAG_NONE, &key));
        _connection = key;
    }

    unsafe void Unregister(string root)
    {
        IntPtr manager = 0;
        try
        {
            manager = Factory(ClsSyncRootManager, IID_IStorageProviderSyncRootManagerStatics);
            using var id = new HString(SyncRootId());
            int hr = ((delegate* unmanaged[Stdcall]<IntPtr, IntPtr, int>)Slot(manager, 7))(manager, id.Ptr);
            // A sync root that isn't registered (ERROR_NOT_FOUND) counts as unregistered.
            if (hr != unchecked((int)0x80070490)) Check(hr);
        }
        finally
        {
            Release(manager);
            // What cfapi keeps for the path goes too. Where there is nothing, as after the call
            // above, it fails, so the result is ignored.
            try { CfUnregisterSyncRoot(root); } catch { }
        }
    }

    /// <summary>Windows.Storage.StorageFolder.GetFolderFromPathAsync, waited on synchronously.</summary>
    static unsafe IntPtr FolderFromPath(string path)
    {
        IntPtr statics = 0, op = 0, async = 0;
        try
        {
            statics = Factory("Windows.Storage.StorageFolder", IID_IStorageFolderStatics);
            using (var hs = new HString(path))
                Check(((delegate* unmanaged[Stdcall]<IntPtr, IntPtr, IntPtr*, int>)Slot(statics, 6))(statics, hs.Ptr, &op));
            Check(Marshal.QueryInterface(op, in IID_IAsyncInfo, out async));
            // The worker thread is in the MTA and has no message loop, so polling get_Status is
            // simpler than a Completed handler.
            int status;
            while (true)
            {
                Check(((delegate* unmanaged[Stdcall]<IntPtr, int*, int>)Slot(async, 7))(async, &status));
                if (status != 0) break;                             // AsyncStatus.Started
                Thread.Sleep(10);
            }
            if (status != 1)                                        // not AsyncStatus.Completed
            {
                // Canceled (2) has no error code of its own and is reported as ERROR_CANCELLED.
                int err = unchecked((int)0x800704C7);
                if (status == 3) Check(((delegate* unmanaged[Stdcall]<IntPtr, int*, int>)Slot(async, 8))(async, &err));
                Marshal.ThrowExceptionForHR(err < 0 ? err : unchecked((int)0x80004005));
            }
            IntPtr folder;
            // GetResults is slot 8 of IAsyncOperation<StorageFolder> (after put_/get_Completed).
            Check(((delegate* unmanaged[Stdcall]<IntPtr, IntPtr*, int>)Slot(op, 8))(op, &folder));
            return folder;
        }
        finally { Release(statics, op, async); }
    }

    /// <summary>CryptographicBuffer.ConvertStringToBinary(s, BinaryStringEncoding.Utf8).</summary>
    static unsafe IntPtr Utf8Buffer(string s)
    {
        IntPtr statics = Factory("Windows.Security.Cryptography.CryptographicBuffer", IID_ICryptographicBufferStatics);
        try
        {
            using var hs = new HString(s);
            IntPtr buffer;
            Check(((delegate* unmanaged[Stdcall]<IntPtr, IntPtr, int, IntPtr*, int>)Slot(statics, 15))(statics, hs.Ptr, 0, &buffer));
            return buffer;
        }
        finally { Release(statics); }
    }

    /// <summary>A setter taking a pointer-sized value: an interface pointer or an HSTRING.</summary>
    static unsafe void Put(IntPtr obj, int slot, IntPtr value) =>
        Check(((delegate* unmanaged[Stdcall]<IntPtr, IntPtr, int>)Slot(obj, slot))(obj, value));

    static void PutString(IntPtr obj, int slot, string value)
    {
        // The setter copies the string, so the HSTRING can be deleted right after the call.
        using var hs = new HString(value);
        Put(obj, slot, hs.Ptr);
    }

    /// <summary>A setter taking a 32-bit enum or flags value.</summary>
    static unsafe void PutInt(IntPtr obj, int slot, int value) =>
        Check(((delegate* unmanaged[Stdcall]<IntPtr, int, int>)Slot(obj, slot))(obj, value));

    static void Release(params IntPtr[] ptrs)
    {
        foreach (var p in ptrs) if (p != IntPtr.Zero) Marshal.Release(p);
    }
}
