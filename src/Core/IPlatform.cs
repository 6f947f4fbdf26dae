using System.Collections.Generic;

namespace DalneRix.Core;

/// <summary>
/// Ordered by severity; SetTrayState takes one level for the whole tray, so callers pick the most
/// severe pending condition.
/// </summary>
public enum NoticeLevel { Info, Ok, Warn, Error }

/// <summary>
/// Everything OS-specific lives behind this interface, so the transfer logic in Core
/// stays platform-neutral. Each OS model lives in its own, self-contained directory and
/// implements only this interface — from loading config to drawing pixels — along with
/// the chrome inside it:
///   Windows — src/Windows/ (WindowsPlatform); BasicPlatform in Core is the platform-neutral one
/// </summary>
public interface IPlatform
{
    /// <summary>DPAPI-protects a secret (at-rest storage in config.json).</summary>
    string Protect(string plain);

    /// <summary>Unprotects a secret. Returns "" on failure — never throws.</summary>
    string Unprotect(string protectedValue);

    // ---- machine identity -------------------------------------------------------
    string MachineHash();
    /// <summary>
    /// Distinct from MachineHash: this is the display name, while the hash serves as the stable
    /// identity.
    /// </summary>
    string ComputerName { get; }

    // ---- network drives -------------------------------------------------------
    /// <summary>Free drive letters, in preference order (for the USB side's drive list).</summary>
    IReadOnlyList<string> FreeDriveLetters(IEnumerable<string> ownLetters);

    /// <summary>Connects \\server\share to the drive letter. On failure, error carries the reason.</summary>
    bool MapDrive(string letter, string path, string label, out string error);

    /// <summary>
    /// Takes the path as well as the letter, so the implementation can identify the connection it
    /// made and not only the letter.
    /// </summary>
    void UnmapDrive(string letter, string path);

    // ---- desktop icons / shortcuts ---------------------------------------------
    void CreateDesktopLink(string name, string target, string icon = "", string state = "");
    /// <summary>
    /// Links are addressed by name alone, so CreateDesktopLink, RemoveDesktopLink and
    /// DesktopLinkExists must agree on how a name maps to a file.
    /// </summary>
    void RemoveDesktopLink(string name);
    bool DesktopLinkExists(string name);
    /// <summary>
    /// Goes to the recycle bin rather than deleting permanently, so deletions requested from the
    /// other side stay recoverable.
    /// </summary>
    void DeleteToRecycleBin(string path);

    // ---- OS-level integration ---------------------------------------------------
    void SetAutostart(bool on);
    void OpenFolder(string path);
    /// <summary>
    /// Opens the URL as an app-style window rather than a normal browser tab.
    /// </summary>
    void OpenUrlAppWindow(string url);

    // ---- notifications ----------------------------------------------------------
    void ShowNotice(Notice n);
    /// <summary>
    /// The key matches the notice it closes, so notices are expected to carry a stable key rather
    /// than being fire-and-forget.
    /// </summary>
    void CloseNotice(string key);
    void SetTrayState(NoticeLevel level, string tooltip);

    // ---- file dialogs -----------------------------------------------------------
    string PickSaveFile(string suggestedName, string filter);
    /// <summary>
    /// Callers should treat an empty or cancelled result as no selection, as with PickSaveFile.
    /// </summary>
    string PickOpenFile(string filter);

    // ---- updates ----------------------------------------------------------------
    bool VerifySignature(string file, out string error);

    /// <summary>The installer runs OUTSIDE the desktop context (parent process has no desktop).</summary>
    void RunInstaller(string file, string args);

    // ---- appearance / other side ------------------------------------------------
    void SetTheme(string theme);

    /// <summary>
    /// Publishes where and when the emergency backup was last written, for other programs to
    /// read; values published before stay unless a new value replaces them.
    /// </summary>
    void PublishBackupInfo(IReadOnlyDictionary<string, string> values);

    // ---- sync state of the files in Explorer --------------------------------------
    /// <summary>Registers the sync folder root with Explorer, carrying the program version, so
    /// that Explorer shows each entry's sync state.</summary>
    void ExplorerStatusEnable(string root, string version);

    /// <summary>Marks each entry (path, dir, synced) in Explorer as synced or not.</summary>
    void ExplorerStatusApply(IReadOnlyList<(string path, bool dir, bool synced)> items);

    /// <summary>Removes the registration (and, when wait, waits until Explorer has released the handlers).</summary>
    void ExplorerStatusDisable(string root, bool wait = false);

    /// <summary>The state shown on the page: "aktiv", "aus", or why it isn't possible.</summary>
    string ExplorerStatusState { get; }
}
