using DORSANOR.Application;
using DORSANOR.Domain;
using DORSANOR.Sync;

namespace DORSANOR.Infrastructure;

// Commit is durable and synchronous. Drive synchronization is deliberately a
// best-effort trigger that cannot make an already-saved mutation fail.
public sealed class AutomaticSyncNotifier(DurableSyncChangeNotifier durable,
    ISyncControl sync,
    ISyncStateStore states,
    ISettingsStore settings,
    IAuditLog log) : IPersistentChangeNotifier, IDisposable
{
    /// <summary>
    /// Allows only one sync run at a time. Callers that cannot get it immediately skip instead of
    /// waiting.
    /// </summary>
    private readonly SemaphoreSlim gate = new(1, 1);
    /// <summary>
    /// Set to 1 by commits and retries so that a running trigger loops again instead of losing work
    /// that arrived while it held the gate.
    /// </summary>
    private int rerun;
    private int retryScheduled;
    // Readers can race the writer, so the revision is published through Interlocked.
    private long committedVersion;

    public long CommittedVersion => Interlocked.Read(ref committedVersion);

    public void Committed(string mutation)
    {
        // The version is incremented before notifying, so readers never observe a notification
        // older than the count.
        Interlocked.Increment(ref committedVersion);
        durable.Committed(mutation);
        Interlocked.Exchange(ref rerun, 1);
        // Fire-and-forget, so a sync failure never surfaces to the caller that saved the change.
        _ = Task.Run(() => TriggerAsync(mutation));
    }
    // Starts the remote poll once per process and attempts an immediate startup sync.
    public Task ResumePendingAsync()
    {
        // Exchange returns the old value, so only the first call starts the poll.
        if (Interlocked.Exchange(ref pollingStarted, 1) == 0)
            _ = Task.Run(() => RunAutomaticPollAsync(stopping.Token));
        _ = Task.Run(() => TryAutomaticSyncAsync("Startup"));
        return Task.CompletedTask;
    }

    private async Task RunAutomaticPollAsync(CancellationToken ct)
    {
        // A periodic poll is skipped entirely while another automatic sync is already in flight.
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(20));
        while (!ct.IsCancellationRequested)
        {
            try
            {
                if (!await timer.WaitForNextTickAsync(ct)) return;
                // No local mutation receipt is required.
                await TryAutomaticSyncAsync("RemotePoll");
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { return; }
            catch (Exception exception) { log.Write("AutomaticSync", "PollingDeferred", exception.GetType().Name); }
        }
    }
    private async Task TryAutomaticSyncAsync(string reason)
    {
        // Concurrent startup, polling or mutation triggers skip while another one holds the gate.
        if (!await gate.WaitAsync(0)) return;
        try
        {
            var configuration = await settings.LoadAsync();
            if (configuration.GoogleSyncEnabled && configuration.AutomaticSync && sync.IsConfigured &&
                await sync.IsSyncKeyConfiguredAsync(stopping.Token))
                await sync.SyncNowAsync(stopping.Token);
        }
        catch (OperationCanceledException) when (stopping.IsCancellationRequested) { }
        catch (Exception exception) { log.Write("AutomaticSync", "Deferred", reason + ":" + exception.GetType().Name); }
        finally
        {
            gate.Release();
            // A commit that found the gate held here left only the rerun flag; it is picked up now.
            if (Volatile.Read(ref rerun) == 1) _ = Task.Run(() => TriggerAsync("Rerun"));
        }
    }
    private async Task TriggerAsync(string mutation)
    {
        // When the gate is busy, the already-set rerun flag makes the current holder pick up this
        // mutation: a trigger loops again or, like a startup or poll sync, starts one when it ends.
        if (!await gate.WaitAsync(0)) return;
        try
        {
            do
            {
                Interlocked.Exchange(ref rerun, 0);
                // Coalesce bulk saves.
                await Task.Delay(500);
                var configuration = await settings.LoadAsync();
                // Durably mark the committed mutation even when Google sync is disabled or not
                // authenticated. A failed best-effort upload must be retried by sync-now or a
                // later listener startup instead of being silently forgotten.
                var pendingState = await states.LoadAsync();
                // Pending is recorded before any upload is attempted. A crash or a disabled sync
                // still leaves the change marked for a later sync.
                await states.SaveAsync(pendingState with { Pending = true, LastError = null });
                if (configuration.GoogleSyncEnabled && configuration.AutomaticSync && sync.IsConfigured)
                {
                    await sync.SyncNowAsync();
                    var after = await states.LoadAsync();
                    // A still-pending state with an error means the upload failed, so one delayed
                    // retry is queued.
                    if (after.Pending && after.LastError is not null) ScheduleRetry();
                }
            } while (Interlocked.Exchange(ref rerun, 0) == 1);
        }
        catch (Exception) { log.Write("AutomaticSync", "Deferred", null); }
        finally
        {
            gate.Release();
            // A commit after the last loop check found the gate still held; it is picked up now.
            if (Volatile.Read(ref rerun) == 1) _ = Task.Run(() => TriggerAsync("Rerun"));
        }
    }
    private void ScheduleRetry()
    {
        // At most one retry is outstanding at a time.
        if (Interlocked.Exchange(ref retryScheduled, 1) == 1) return;
        _ = Task.Run(async () =>
        {
            await Task.Delay(TimeSpan.FromMinutes(1));
            Interlocked.Exchange(ref retryScheduled, 0);
            // Sets rerun so that, if the gate is busy when the retry fires, the current holder
            // still loops once more.
            Interlocked.Exchange(ref rerun, 1);
            await TriggerAsync("AutomaticRetry");
        });
    }
    public void Dispose() => stopping.Cancel();
    private readonly CancellationTokenSource stopping = new();
    private int pollingStarted;
}
