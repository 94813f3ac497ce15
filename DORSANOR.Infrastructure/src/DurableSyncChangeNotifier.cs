using DORSANOR.Application;
using DORSANOR.Sync;

namespace DORSANOR.Infrastructure;

/// <summary>
/// Marks the sync state pending before Committed returns, so a change saved while sync is off,
/// offline or failing is still picked up by the next sync or the next start.
/// </summary>
public sealed class DurableSyncChangeNotifier(ISyncStateStore states, IAuditLog log) : IPersistentChangeNotifier
{
    public void Committed(string mutation)
    {
        // The update runs on the thread pool and is waited for, so the mark is on disk when the
        // caller continues and a caller's synchronization context cannot deadlock the wait.
        try { Task.Run(() => states.UpdateAsync(state => state with { Pending = true, LocalChangesPending = true, LocalChangeVersion = state.LocalChangeVersion + 1, LastError = null })).GetAwaiter().GetResult(); }
        // The mutation is already committed, so a failed mark is logged and never thrown; the
        // automatic trigger marks the state pending again.
        catch (Exception) { log.Write("SyncChange", "PendingMarkDeferred", mutation); }
    }
}
