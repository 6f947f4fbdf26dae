/*
 * Provides the Windows side of the platform interface. Secrets are protected with DPAPI, drive
 * letters are mapped to folders through DOS device definitions with per-user Explorer labels and
 * icons, and shell links serve as desktop shortcuts and the autostart entry. Notices, theme, tray
 * state and file dialogs are passed on to the TrayHost given to the constructor, and the Explorer
 * status display goes to an ExplorerStatus object created on first use. An update file must pass
 * WinVerifyTrust and a publisher-name check, and RunInstaller later calls OnQuitForUpdate. Most
 * methods swallow exceptions, so a failing shell or registry call does not stop the caller.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using DalneRix.Core;
using Microsoft.Win32;

namespace DalneRix.Windows;

internal sealed class WindowsPlatform : IPlatform
{
    private readonly TrayHost _tray;
    private readonly string _exeDir;
    /// <summary>
    /// Cache folder handed to IconComposer for the composed per-state shortcut icons.
    /// </summary>
    private static readonly string SymbolCache = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "DALNOZO-Transfer", "symbole");

    /// <summary>
    /// Created on first access through Explorer, which only Enable and Disable use. Until then
    /// Apply does nothing and the state reads "aus".
    /// </summary>
    private ExplorerStatus? _explorer;
    private ExplorerStatus Explorer => _explorer ??= new ExplorerStatus(Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "DALNOZO-Transfer", "explorer-status.log"));

    /// <summary>
    /// Falls back to dalnozo-ordner.ico without checking that it exists.
    /// </summary>
    private string OrdnerIcon => File.Exists(Path.Combine(_exeDir, "DALNOZO-Transfer-Ordner.ico"))
        ? Path.Combine(_exeDir, "DALNOZO-Transfer-Ordner.ico")
        : Path.Combine(_exeDir, "dalnozo-ordner.ico");

    public Action? OnQuitForUpdate { get; set; }

    public WindowsPlatform(TrayHost tray, string exeDir)
    {
        _tray = tray;
        _exeDir = exeDir;
    }

    // --- Secret-Schutz (DPAPI) ---
    private static byte[] Dpapi(byte[] data, bool protect)
    {
        // At least one byte is allocated, so empty input still gets a valid buffer. The input copy
        // is freed with FreeHGlobal and the system-allocated output with LocalFree.
        var inBlob = new Native.DATA_BLOB { cbData = data.Length, pbData = Marshal.AllocHGlobal(Math.Max(1, data.Length)) };
        var outBlob = new Native.DATA_BLOB();
        try
        {
            Marshal.Copy(data, 0, inBlob.pbData, data.Length);
            // The same flag value is passed in both directions. A failed call raises a
            // Win32Exception carrying the last error code.
            if (!(protect
                ? Native.CryptProtectData(ref inBlob, "DALNOZO-Transfer", IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, 1, ref outBlob)
                : Native.CryptUnprotectData(ref inBlob, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, 1, ref outBlob)))
                throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
            var result = new byte[outBlob.cbData];
            Marshal.Copy(outBlob.pbData, result, 0, outBlob.cbData);
            return result;
        }
        finally
        {
            Marshal.FreeHGlobal(inBlob.pbData);
            if (outBlob.pbData != IntPtr.Zero) Native.LocalFree(outBlob.pbData);
        }
    }

    /// <summary>
    /// Empty input stays empty. Otherwise the result is "dp:" followed by the Base64 of the
    /// protected UTF-8 bytes.
    /// </summary>
    public string Protect(string plain) =>
        string.IsNullOrEmpty(plain) ? "" : "dp:" + Convert.ToBase64String(Dpapi(Encoding.UTF8.GetBytes(plain), true));

    /// <summary>
    /// Reads three forms: "dp:" values are DPAPI-decrypted, "b64:" values are only Base64-decoded,
    /// and values without a known prefix are returned unchanged. For example, "b64:YWJj" gives
    /// "abc".
    /// </summary>
    public string Unprotect(string v)
    {
        if (string.IsNullOrEmpty(v)) return "";
        if (v.StartsWith("dp:")) return Encoding.UTF8.GetString(Dpapi(Convert.FromBase64String(v[3..]), false));
        if (v.StartsWith("b64:")) return Encoding.UTF8.GetString(Convert.FromBase64String(v[4..]));
        return v;
    }

    /// <summary>
    /// Hashes the MachineGuid from the 64-bit registry view, or the computer name when it cannot be
    /// read. The id is lower-cased and prefixed with "DALNOZO|" before SHA-256, giving 64
    /// lower-case hex characters for the same id.
    /// </summary>
    public string MachineHash()
    {
        string id = "";
        try
        {
            using var k = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)
                .OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            id = k?.GetValue("MachineGuid")?.ToString() ?? "";
        }
        catch { }
        if (id.Length == 0) id = Environment.MachineName;
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("DALNOZO|" + id.ToLowerInvariant()))).ToLowerInvariant();
    }

    public string ComputerName => Environment.MachineName;

    // --- Laufwerke ---
    public IReadOnlyList<string> FreeDriveLetters(IEnumerable<string> own)
    {
        // Bit 0 of the mask stands for A, so letter G is tested at bit 6.
        var used = Native.GetLogicalDrives();
        var wanted = own.ToHashSet(StringComparer.OrdinalIgnoreCase);
        var free = new List<string>();
        // Only G to Z are offered, in order. A used letter still counts as free when it appears in
        // own, compared case-insensitively, so letters the app holds itself can be reused.
        for (char l = 'G'; l <= 'Z'; l++)
            if (((used >> (l - 'A')) & 1) == 0 || wanted.Contains(l.ToString())) free.Add(l.ToString());
        return free;
    }

    /// <summary>
    /// Returns the device the letter points to, or null when the letter is undefined.
    /// </summary>
    private static string? CurrentTarget(string letter)
    {
        var sb = new StringBuilder(1024);
        return Native.QueryDosDeviceW(letter + ":", sb, sb.Capacity) > 0 ? sb.ToString() : null;
    }

    public bool MapDrive(string letter, string path, string label, out string error)
    {
        error = "";
        var current = CurrentTarget(letter);
        // A folder mapping is reported with the "\??\" prefix, so the wanted path is compared in
        // that form, ignoring case and trailing backslashes.
        var wanted = "\\??\\" + path;
        if (current != null)
        {
            // When the same mapping already exists, only the label and icon are refreshed and the
            // call succeeds.
            if (string.Equals(current.TrimEnd('\\'), wanted.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
            {
                SetDriveLabel(letter, label);
                return true;
            }
            error = $"Laufwerk {letter}: ist bereits belegt";
            return false;
        }
        // With no flags, the letter is defined as a mapping to path. On failure the error text
        // comes from the Win32 last error.
        if (!Native.DefineDosDeviceW(0, letter + ":", path))
        {
            error = new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error()).Message;
            return false;
        }
        SetDriveLabel(letter, label);
        // Tells the shell about the new drive so Explorer shows it.
        Native.SHChangeNotify(0x100, 5, letter + ":\\", IntPtr.Zero);
        return true;
    }

    /// <summary>Anzeigename im Explorer (Bezeichnung des Freigabepunkts; CurrentUser, kein Adminrecht nötig).</summary>
    private void SetDriveLabel(string letter, string label)
    {
        try
        {
            // Label and icon are written as default values of subkeys for this letter. Registry
            // errors are ignored, so a mapping can succeed without a label.
            using var k = Registry.CurrentUser.CreateSubKey($@"Software\Classes\Applications\Explorer.exe\Drives\{letter}");
            using (var dl = k.CreateSubKey("DefaultLabel")) dl.SetValue("", label);
            using (var ic = k.CreateSubKey("DefaultIcon")) ic.SetValue("", OrdnerIcon);
            // Explorer/Taskleiste informieren
            Native.SHChangeNotify(0x08000000, 0, null, IntPtr.Zero);
        }
        catch { }
    }

    public void UnmapDrive(string letter, string path)
    {
        var current = CurrentTarget(letter);
        // The definition is removed only while the letter still points to path, so a letter taken
        // over by another mapping keeps it. The label key is deleted and the shell is notified in
        // every case.
        if (current != null && current.TrimEnd('\\').EndsWith(path.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
            Native.DefineDosDeviceW(0x2 | 0x4, letter + ":", path); // remove definition
        try { Registry.CurrentUser.DeleteSubKeyTree($@"Software\Classes\Applications\Explorer.exe\Drives\{letter}", false); }
        catch { }
        Native.SHChangeNotify(0x80, 5, letter + ":\\", IntPtr.Zero);
    }

    // --- Desktop-Verknüpfungen ---
    private static string Desktop => Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);

    /// <summary>
    /// A non-empty state first asks IconComposer for a composed icon. If that fails or there is no
    /// state, ordner\&lt;icon&gt;.ico is tried, and OrdnerIcon is the last fallback.
    /// </summary>
    public void CreateDesktopLink(string name, string target, string icon = "", string state = "")
    {
        string? iconFile = null;
        if (state.Length > 0)
        {
            try
            {
                iconFile = IconComposer.Ensure(
                    Path.Combine(_exeDir, "ordner"),
                    SymbolCache, icon, state);
            }
            catch { iconFile = null; }
        }
        if (iconFile == null && icon.Length > 0)
        {
            var candidate = Path.Combine(_exeDir, "ordner", icon + ".ico");
            if (File.Exists(candidate)) iconFile = candidate;
        }
        // Unknown states add no text. For example, name "Projekte" with state "warn" gives the
        // description "Projekte – Dateien warten (DALNOZO-Transfer)".
        var stateText = state switch
        {
            "ok" => " – alles übertragen",
            "sync" => " – wird abgeglichen …",
            "warn" => " – Dateien warten",
            _ => "",
        };
        CreateLink(Path.Combine(Desktop, $"{name}.lnk"),
                   target, "",
                   $"{name}{stateText} (DALNOZO-Transfer)",
                   (iconFile != null && File.Exists(iconFile)) ? iconFile : OrdnerIcon);
        Native.SHChangeNotify(0x2000, 5, Path.Combine(Desktop, $"{name}.lnk"), IntPtr.Zero);
    }

    /// <summary>
    /// Builds the link through the shell's COM ShellLink object and saves it via IPersistFile. Any
    /// failure is swallowed, so callers cannot tell whether the file was written.
    /// </summary>
    private static void CreateLink(string file, string target, string args, string description, string icon)
    {
        try
        {
            var link = (Native.IShellLinkW)new Native.ShellLink();
            link.SetPath(target);
            if (args.Length > 0) link.SetArguments(args);
            link.SetDescription(description);
            link.SetIconLocation(icon, 0);
            // The working directory is set only for an existing file target, not for a folder.
            if (File.Exists(target)) link.SetWorkingDirectory(Path.GetDirectoryName(target)!);
            ((Native.IPersistFile)link).Save(file, true);
            Marshal.FinalReleaseComObject(link);
        }
        catch { }
    }

    public bool DesktopLinkExists(string name) => File.Exists(Path.Combine(Desktop, $"{name}.lnk"));
    public void RemoveDesktopLink(string name) { try { File.Delete(Path.Combine(Desktop, $"{name}.lnk")); } catch { } }

    public void DeleteToRecycleBin(string path)
    {
        // pFrom must end in two null characters because the shell reads it as a list of paths. The
        // flags send the item to the recycle bin without any dialog.
        var op = new Native.SHFILEOPSTRUCTW { wFunc = Native.FO_DELETE, pFrom = path + "\0\0", fFlags = Native.FOF_ALLOWUNDO | Native.FOF_NOCONFIRMATION | Native.FOF_SILENT | Native.FOF_NOERRORUI };
        // If the shell operation reports an error and the file is still there, it is deleted
        // permanently instead. A folder gets no such fallback.
        if (Native.SHFileOperationW(ref op) != 0 && File.Exists(path)) File.Delete(path);
    }

    public void SetAutostart(bool on)
    {
        var startup = Environment.GetFolderPath(Environment.SpecialFolder.Startup);
        var link = Path.Combine(startup, "DALNOZO-Transfer.lnk");
        try
        {
            if (on)
            {
                // An existing startup link is left as it is, not rewritten.
                if (!File.Exists(link))
                {
                    CreateLink(link, Path.Combine(_exeDir, "DALNOZO-Transfer.exe"), "--hintergrund", "DALNOZO-Transfer",
                        File.Exists(Path.Combine(_exeDir, "DALNOZO-Transfer-Symbol.ico"))
                            ? Path.Combine(_exeDir, "DALNOZO-Transfer-Symbol.ico")
                            : Path.Combine(_exeDir, "dalnozo.ico"));
                }
            }
            else if (File.Exists(link))
                File.Delete(link);
        }
        catch { }
        // Alte Run-Schlüssel aus früheren Versionen aufräumen
        try
        {
            using var run = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run", true);
            run?.DeleteValue("DALNOZO-Transfer", false);
        }
        catch { }
    }

    public void OpenFolder(string path)
    {
        try { Process.Start(new ProcessStartInfo("explorer.exe", $"\"{path}\"") { UseShellExecute = true }); }
        catch { }
    }

    /// <summary>
    /// Checks Edge's App Paths entry for the current user, then for the machine, then the default
    /// install folders. Returns the first path that exists, or null.
    /// </summary>
    private static string? FindEdge()
    {
        foreach (var root in new[] { Registry.CurrentUser, Registry.LocalMachine })
        {
            try
            {
                using var k = root.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\msedge.exe");
                var p = k?.GetValue("")?.ToString();
                if (p != null && File.Exists(p)) return p;
            }
            catch { }
        }
        foreach (var root in new[] { Environment.SpecialFolder.ProgramFilesX86, Environment.SpecialFolder.ProgramFiles })
        {
            var p = Path.Combine(Environment.GetFolderPath(root), @"Microsoft\Edge\Application\msedge.exe");
            if (File.Exists(p)) return p;
        }
        return null;
    }

    public void OpenUrlAppWindow(string url)
    {
        var edge = FindEdge();
        var data = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DALNOZO-Transfer", "fenster");
        try
        {
            if (edge != null)
            {
                // Eigener Profilordner → eigenes Edge-Fenster
                var psi = new ProcessStartInfo(edge) { UseShellExecute = false };
                // ArgumentList passes each option as its own argument, so a URL with spaces or
                // quotes needs no manual quoting.
                foreach (var a in new[] { $"--app={url}", "--window-size=1100,780", $"--user-data-dir={data}", "--no-first-run", "--no-default-browser-check", "--disable-features=Translate,msEdgeSidebarV2", "--lang=de" })
                    psi.ArgumentList.Add(a);
                Process.Start(psi);
            }
            else Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); // Fallback: Standardbrowser
        }
        catch { }
    }

    public void ShowNotice(Notice n) => _tray.Show(n);
    public void SetTheme(string theme) => _tray.Theme = theme;

    // --- Explorer-Statusanzeige ---
    public void ExplorerStatusEnable(string root, string version)
    {
        // Does nothing on systems where ExplorerStatus is unsupported. The icon falls back to
        // dalnozo.ico when the symbol file is missing.
        if (!ExplorerStatus.Supported) return;
        var icon = Path.Combine(_exeDir, "DALNOZO-Transfer-Symbol.ico");
        Explorer.Enable(root, "DALNOZO-Transfer", File.Exists(icon) ? icon : Path.Combine(_exeDir, "dalnozo.ico"), version);
    }

    public void ExplorerStatusApply(IReadOnlyList<(string path, bool dir, bool synced)> items)
    {
        // Uses the field directly, so items are applied only once an instance exists and is
        // active.
        if (_explorer?.Active == true) _explorer.Apply(items);
    }

    public void ExplorerStatusDisable(string root, bool wait = false)
    {
        if (!ExplorerStatus.Supported) return;
        Explorer.Disable(root, wait);
    }

    /// <summary>
    /// Reports "aus" before any instance exists, the last error while setup is not yet active, and
    /// "aktiv" with any error once active.
    /// </summary>
    public string ExplorerStatusState => ExplorerStatus.Supported
        ? (_explorer == null ? "aus" : !_explorer.Active ? (_explorer.LastError.Length > 0 ? $"nicht möglich: {_explorer.LastError}" : "wird eingerichtet …")
                                            : (_explorer.LastError.Length > 0 ? $"aktiv – {_explorer.LastError}" : "aktiv"))
        : "erst ab Windows 10 (Version 1709) möglich";

    // --- Sicherungsstatus (für TalriZa) ---
    public void PublishBackupInfo(IReadOnlyDictionary<string, string> values)
    {
        try
        {
            using var k = Registry.CurrentUser.CreateSubKey(@"Software\TalriZa\DALNOZO-Transfer");
            foreach (var kv in values) k.SetValue(kv.Key, kv.Value);
            // Each call also stores the UTC time in invariant ISO 8601 form. Values from earlier
            // calls that are not passed again stay in place.
            k.SetValue("Updated", DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", System.Globalization.CultureInfo.InvariantCulture));
        }
        catch { }
    }

    public void CloseNotice(string key) => _tray.Close(key);
    public void SetTrayState(NoticeLevel level, string tooltip) => _tray.SetState(level, tooltip);

    // --- Dateiauswahl ---
    public string? PickSaveFile(string suggestedName, string filter) =>
        _tray.FileDialog(true, suggestedName, filter, "Einstellungen exportieren");
    public string? PickOpenFile(string filter) =>
        _tray.FileDialog(false, "", filter, "Sicherungsdatei auswählen");

    // --- Update: Signatur prüfen ---
    public bool VerifySignature(string file, out string error)
    {
        // The file info is copied to unmanaged memory because WINTRUST_DATA refers to it by
        // pointer, and finally frees it. Any exception, such as a file without a readable
        // certificate, ends in false with its message.
        var fileInfo = new Native.WINTRUST_FILE_INFO { cbStruct = Marshal.SizeOf<Native.WINTRUST_FILE_INFO>(), pcwszFilePath = file };
        var ptr = Marshal.AllocHGlobal(Marshal.SizeOf<Native.WINTRUST_FILE_INFO>());
        try
        {
            Marshal.StructureToPtr(fileInfo, ptr, false);
            var data = new Native.WINTRUST_DATA
            {
                cbStruct = Marshal.SizeOf<Native.WINTRUST_DATA>(),
                dwUIChoice = Native.WTD_UI_NONE,
                fdwRevocationChecks = 0,
                dwUnionChoice = Native.WTD_CHOICE_FILE,
                pFile = ptr,
                dwStateAction = 0,
                dwProvFlags = 0x0000_0040
            };
            var action = Native.WINTRUST_ACTION_GENERIC_VERIFY_V2;
            // Zero means the signature verified. The unsigned result is reported apart from every
            // other failure code.
            int r = Native.WinVerifyTrust(new IntPtr(-1), ref action, ref data);
            if (r == unchecked((int)0x800B0100))
            {
                error = "Die Datei ist nicht signiert.";
                return false; // unsigniert
            }
            if (r != 0)
            {
                error = $"Die Signatur der Datei ist ungültig (Code 0x{r:X8}).";
                return false;
            }
            // Herausgeber muss TalriZa sein
            using var cert = new X509Certificate2(X509Certificate.CreateFromSignedFile(file));
            // Collects each single-valued organization entry of the subject, plus its simple name.
            var names = cert.SubjectName.EnumerateRelativeDistinguishedNames()
                .Where(n => !n.HasMultipleElements && n.GetSingleElementType().Value == "2.5.4.10")
                .Select(n => n.GetSingleElementValue()).Append(cert.GetNameInfo(X509NameType.SimpleName, false));
            // The publisher check compares the simple name and each organization (O) of the
            // subject as a whole, case-insensitive. Either of the two names is accepted.
            if (!names.Any(n => string.Equals(n, "TalriZa", StringComparison.OrdinalIgnoreCase) ||
                                string.Equals(n, "Lanbelia", StringComparison.OrdinalIgnoreCase)))
            {
                error = $"Das Update stammt nicht von TalriZa ({cert.Subject}).";
                return false;
            }
            error = "";
            return true;
        }
        catch (Exception e) { error = e.Message; return false; }
        finally { Marshal.FreeHGlobal(ptr); }
    }

    public void RunInstaller(string file, string args)
    {
        // If starting the installer fails, the exception reaches the caller and no quit is
        // scheduled. Otherwise OnQuitForUpdate runs once after 1.5 seconds, if it is set.
        Process.Start(new ProcessStartInfo(file, args) { UseShellExecute = true });
        // Installer beendet das Programm – wir schließen trotzdem sauber, damit die Datei frei wird
        _ = Task.Delay(1500).ContinueWith(_ => OnQuitForUpdate?.Invoke());
    }
}
