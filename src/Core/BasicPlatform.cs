using System.Security.Cryptography;
using System.Text;

namespace DalneRix.Core;

/// <summary>Was der GUI-Anwender drücken kann – plattformneutral beschrieben.</summary>
public sealed record NoticeButton(string Text, Action OnClick, bool Primary = false);

/// <summary>Eine Systemmitteilung, die ersetzt oder zurückgenommen werden kann.</summary>
/// <param name="Key">Kennung zum Zurücknehmen, wenn der Anlass wegfällt.</param>
/// <param name="AutoCloseSeconds">0 = bleibt, bis gedrückt wird.</param>
public sealed record Notice(string Key, string Title, string Text, NoticeLevel Level,
    IReadOnlyList<NoticeButton> Buttons, int AutoCloseSeconds = 0)
{
    /// <summary>Wird gerufen, wenn die Mitteilung geschlossen wird.</summary>
    public Action? OnClosed { get; init; }
}

/// <summary>Plattformneutrale Standard-Implementierung, die Zustände nur im Speicher hält.</summary>
public class BasicPlatform : IPlatform
{
    /// <summary>
    /// Only Base64 with a "b64:" marker, not encryption; Unprotect reverses it exactly, so any
    /// round trip gives back the input.
    /// </summary>
    public virtual string Protect(string plain) =>
        "b64:" + Convert.ToBase64String(Encoding.UTF8.GetBytes(plain));

    public virtual string Unprotect(string v)
    {
        // Values without the "b64:" prefix are returned unchanged, so plain text stored earlier
        // still reads back; a malformed Base64 body after the prefix throws FormatException.
        if (!v.StartsWith("b64:")) return v;
        return Encoding.UTF8.GetString(Convert.FromBase64String(v[4..]));
    }

    /// <summary>
    /// The hash depends on machine name and install directory, so moving the program folder changes
    /// it; output is 64 lowercase hex characters.
    /// </summary>
    public virtual string MachineHash() =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(
            "DALNOZO|" + Environment.MachineName + "|" + AppDomain.CurrentDomain.BaseDirectory))).ToLowerInvariant();

    public virtual string ComputerName => Environment.MachineName;

    /// <summary>
    /// Offers G to Z in order; a letter already mapped here is still listed when it is in own, so a
    /// caller can reuse its own letters. Example: with G mapped and own empty, the list starts at
    /// H.
    /// </summary>
    public virtual IReadOnlyList<string> FreeDriveLetters(IEnumerable<string> own) =>
        "GHIJKLMNOPQRSTUVWXYZ".Select(c => c.ToString())
            .Where(l => !Drives.ContainsKey(l) || own.Contains(l))
            .ToList();

    /// <summary>
    /// Always succeeds and overwrites any existing mapping for the letter; path and label are not
    /// checked.
    /// </summary>
    public virtual bool MapDrive(string letter, string path, string label, out string error)
    {
        Drives[letter] = path;
        error = "";
        return true;
    }

    public virtual void UnmapDrive(string letter, string path) => Drives.Remove(letter);

    /// <summary>
    /// Links is a set, so a repeat call keeps one entry but replaces its icon and state.
    /// </summary>
    public virtual void CreateDesktopLink(string name, string target, string icon = "", string state = "")
    {
        Links.Add(name);
        LinkIcons[name] = icon;
        LinkStates[name] = state;
    }

    /// <summary>
    /// Icon and state entries stay behind after removal.
    /// </summary>
    public virtual void RemoveDesktopLink(string name) => Links.Remove(name);

    public virtual bool DesktopLinkExists(string name) => Links.Contains(name);

    /// <summary>
    /// Deletes permanently with no recycle bin; a directory is removed recursively, and a missing
    /// path is silently ignored.
    /// </summary>
    public virtual void DeleteToRecycleBin(string path)
    {
        if (Directory.Exists(path))
        {
            Directory.Delete(path, true);
            return;
        }
        if (File.Exists(path)) File.Delete(path);
    }

    public virtual void SetAutostart(bool on) { }

    public virtual void OpenFolder(string path) { }

    public virtual void OpenUrlAppWindow(string url) => Console.WriteLine("Fenster: " + url);

    public virtual void ShowNotice(Notice n)
    {
        // Locked because notices may arrive from several threads; nothing here removes entries,
        // and CloseNotice does not touch the list.
        lock (Notices) Notices.Add(n);
    }

    public virtual void CloseNotice(string key) { }

    public virtual void SetTrayState(NoticeLevel level, string tooltip) { }

    public virtual string? PickSaveFile(string suggestedName, string filter) => null;

    public virtual string? PickOpenFile(string filter) => null;

    /// <summary>
    /// Always fails here, so an installer is never treated as verified on this platform.
    /// </summary>
    public virtual bool VerifySignature(string file, out string error)
    {
        error = "Signaturprüfung nur unter Windows.";
        return false;
    }

    public virtual void RunInstaller(string file, string args) { }

    public virtual void SetTheme(string theme) => Theme = theme;

    public bool ExplorerOn { get; private set; }

    public virtual void ExplorerStatusEnable(string root, string version) => ExplorerOn = true;

    /// <summary>
    /// Ignored until ExplorerStatusEnable has run; items are keyed by path, so a duplicate path
    /// keeps the last synced value and dir is dropped.
    /// </summary>
    public virtual void ExplorerStatusApply(IReadOnlyList<(string path, bool dir, bool synced)> items)
    {
        if (!ExplorerOn) return;
        foreach (var item in items)
            ExplorerItems[item.path] = item.synced;
    }

    /// <summary>
    /// Clearing the items means a later Enable starts from an empty list until Apply runs again.
    /// </summary>
    public virtual void ExplorerStatusDisable(string root, bool wait = false)
    {
        ExplorerOn = false;
        ExplorerItems.Clear();
    }

    public virtual string ExplorerStatusState => ExplorerOn ? "aktiv" : "aus";

    /// <summary>
    /// Merges into the existing values; keys not in the new set are kept.
    /// </summary>
    public virtual void PublishBackupInfo(IReadOnlyDictionary<string, string> values)
    {
        foreach (var kv in values)
            BackupRegistry[kv.Key] = kv.Value;
    }

    public List<Notice> Notices { get; } = new();
    public Dictionary<string, string> Drives { get; } = new();
    public HashSet<string> Links { get; } = new();
    public Dictionary<string, string> LinkIcons { get; } = new();
    public Dictionary<string, string> LinkStates { get; } = new();
    public string Theme { get; private set; } = "system";
    public Dictionary<string, string> BackupRegistry { get; } = new();
    public Dictionary<string, bool> ExplorerItems { get; } = new();
}
