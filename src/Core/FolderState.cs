using System.Text.Json;
using System.Text.Json.Serialization;

namespace DalneRix.Core;

/// <summary>Status eines Ordners für den Upload.</summary>
public sealed class FolderState
{
    /// <summary>
    /// The last processed sequence number; starts at 0 for a new folder.
    /// </summary>
    public long LastSeq { get; set; }
    public Dictionary<string, FileState> Files { get; set; } = new();

    public List<string> PendingChanges { get; set; } = new();
}
