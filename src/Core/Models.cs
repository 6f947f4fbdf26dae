namespace DalneRix.Core;

/// <summary>Persistente, NICHT geheimhaltungs­pflichtige Konfiguration (Secrets liegen geschützt daneben).</summary>
public sealed class AppConfig
{
    /// <summary>
    /// This is the format version of the stored config.
    /// </summary>
    public int V { get; set; } = 1;
    public string ServerUrl { get; set; } = "";          // Server-Adresse (keine Secrets)
    public string InstallId { get; set; } = "";
    public string TokenProtected { get; set; } = "";     // DPAPI (geräte­gebunden, nicht user­bound)
    public string PrivateKeyProtected { get; set; } = ""; // DPAPI(user), getrennt vom Token
    public string PublicKey { get; set; } = "";
    public string PcName { get; set; } = "";
    public List<FolderConfig> Folders { get; set; } = [];
    public UserSettings Settings { get; set; } = new();
    public Dictionary<string, string> PcAliases { get; set; } = new(); // pcInstallId → lokaler Name
    /// <summary>
    /// Concurrent changes are resolved by the higher revision. Keep incrementing it on every
    /// settings change.
    /// </summary>
    public int SettingsRev { get; set; }                 // Konto-weite Version (Last-Write-Wins)
    public DateTime? LastExportUtc { get; set; }
    public DateTime? LastAutoBackupUtc { get; set; }
    public bool FirstFolderOffered { get; set; }         // Ordner+Laufwerk-Angebot nach Erstanmeldung
    public string AutoBackupSig { get; set; } = "";      // Signatur des zuletzt gesicherten Zustands
}

public sealed class FolderConfig
{
    public string Id { get; set; } = "";                 // Server-folderId
    public string Name { get; set; } = "";
    /// <summary>
    /// Values are strings, so the JSON keeps the listed spellings. Unknown values are not rejected
    /// here.
    /// </summary>
    public string Role { get; set; } = "owner";          // owner|write|read
    public string LocalPath { get; set; } = "";
    /// <summary>
    /// This is the last processed server sequence number for this folder.
    /// </summary>
    public long LastSeq { get; set; }
    public bool Linked { get; set; }                     // Liste ↔ lokaler Ordner verknüpft
    public bool Auto { get; set; }                       // Auto-Sync ohne Rückfrage
    public string Drive { get; set; } = "";              // Wechseldatenträger (leer = fest)
    public string KeyProtected { get; set; } = "";       // DPAPI(user) base64
    /// <summary>
    /// Values are strings, so the JSON keeps the listed spellings. Unknown values are not rejected
    /// here.
    /// </summary>
    public string Status { get; set; } = "active";       // active|renamed_pending|key_reset
    public string DisplayName { get; set; } = "";        // Original­name für Server-Slot (Klartext am Server, v1)
    public string LocalName { get; set; } = "";          // gewünschter lokaler Name (Normalisieren)
    public string Icon { get; set; } = "";               // Icon-Kennung (Dateiname ohne .ico)
}

public sealed class UserSettings
{
    public bool Autostart { get; set; } = true;
    public int WarnPercent { get; set; } = 80;
    public bool UpdateCheck { get; set; } = true;
    public bool UpdateAuto { get; set; }
    public bool NotifyNewFiles { get; set; }
    public bool DesktopStatus { get; set; } = true;
    public bool ExplorerStatus { get; set; } = true;
    public string Theme { get; set; } = "system";
    public int AutoBackupDays { get; set; } = 7;
}

/// <summary>Lokal indizierte Dateisicht (Klartext-Pfad nur lokal; am Server nur Ciphertext/Metadaten).</summary>
public sealed class FileState
{
    /// <summary>
    /// This must match the output of Crypto.NormPath, so comparisons work across case and slash
    /// style.
    /// </summary>
    public string Path { get; set; } = "";               // relativ, normalisiert gespeichert
    /// <summary>
    /// The PathId is derived from the folder key. A new folder key changes every PathId.
    /// </summary>
    public string PathId { get; set; } = "";
    public string Hash { get; set; } = "";               // Klartext-Hash (lokal berechnet)
    public long Size { get; set; }
    /// <summary>
    /// Size and MtimeTicks can detect local changes without rehashing.
    /// </summary>
    public long MtimeTicks { get; set; }
    public bool Dir { get; set; }
    public int Version { get; set; }
}

public sealed class FileMeta // was der Server als sealed meta speichert
{
    /// <summary>
    /// The short names keep the sealed JSON small. Renaming them changes the serialized keys and
    /// breaks reading existing metadata.
    /// </summary>
    public string P { get; set; } = "";  // Klartext-Pfad
    public long S { get; set; }
    public long M { get; set; }
    public bool D { get; set; }
    public string H { get; set; } = "";  // Klartext-Hash
    public string By { get; set; } = ""; // PC-Name (für Verlauf)
}

/// <summary>24h-Verlaufseintrag (nur lokal, kein Inhalt).</summary>
public sealed class LocalEvent
{
    public DateTime Utc { get; set; } = DateTime.UtcNow;
    public string Kind { get; set; } = "file";
    public string Folder { get; set; } = "";
    public string Text { get; set; } = "";
}

public sealed class ServerInfo
{
    public string Url { get; set; } = Default;
    public const string Default = "https://server.example/transfer";
}
