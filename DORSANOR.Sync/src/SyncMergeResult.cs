/*
 * Pairs a dataset with its conflicts; Succeeded is true only when none exist.
 */
namespace DORSANOR.Sync;

public sealed record SyncMergeResult(
    SyncDataset Dataset,
    IReadOnlyList<SyncConflict> Conflicts)
{
    public bool Succeeded => Conflicts.Count == 0;
}
