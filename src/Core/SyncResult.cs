/*
 * Two plain classes carry data with no behaviour of their own: counts and outcome of a sync run,
 * and progress while it runs.
 */
using System.Text.Json;

namespace DalneRix.Core;

public sealed class SyncResult
{
    public int Downloaded, Uploaded, DeletedLocal, DeletedRemote, Conflicts, Skipped, Waiting;
    public List<(string Kind, string Rel, string By)> Remote = new();
    public bool StorageBlocked;
    /// <summary>
    /// Starts empty rather than null.
    /// </summary>
    public string Error = "";
    public bool Again;
}

public sealed class SyncProgress
{
    public long Done, Total;
    public string Folder = "";
    public string Phase = "";
    public string File = "";
}
