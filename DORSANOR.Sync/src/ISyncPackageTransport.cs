/*
 * Streams the local sync package out and merges incoming remote ones; committing a baseline is
 * optional.
 */
namespace DORSANOR.Sync;

public interface ISyncPackageTransport
{
    Task WriteLocalPackageAsync(Stream output, CancellationToken ct = default);
    Task<SyncMergeResult> MergeRemotePackageAsync(Stream input, CancellationToken ct = default);
    /// <summary>
    /// The default body completes at once, so implementers may omit it.
    /// </summary>
    Task CommitBaselineAsync(Stream package, CancellationToken ct = default) => Task.CompletedTask;
}
