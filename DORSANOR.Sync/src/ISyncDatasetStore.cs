using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace DORSANOR.Sync;

/// <summary>
/// Boundary between the sync engine and the local store. The host implements it; the engine stays free of
/// file-system and database concerns. Backup variants default to their normal counterparts.</summary>
public interface ISyncDatasetStore
{
    // -------- Payload staging --------

    /// <summary>Snapshot the store's current sync dataset.</summary>
    Task<SyncDataset> ExportAsync(CancellationToken ct = default);

    /// <summary>Stream a binary's plaintext bytes to <paramref name="destination"/>.</summary>
    Task CopyBinaryAsync(SyncBinaryDescriptor binary, Stream destination, CancellationToken ct = default);

    /// <summary>Stage a binary's plaintext read from <paramref name="plaintext"/> and return a store-owned
    /// storage key pointing at the staged copy.</summary>
    Task<string> StageBinaryAsync(SyncBinaryDescriptor binary, Stream plaintext, CancellationToken ct = default);

    /// <summary>Reconcile the local store against the merged dataset. <paramref name="stagedStorageKeys"/> maps
    /// binary ids to the storage keys returned by staging.</summary>
    Task ApplyAsync(
        SyncDataset merged,
        IReadOnlyDictionary<Guid, string> stagedStorageKeys,
        CancellationToken ct = default);

    // -------- Descriptor verification --------

    /// <summary>True when the store still holds the payload the descriptor refers to. Defaults to <c>true</c>.</summary>
    Task<bool> HasBinaryPayloadAsync(SyncBinaryDescriptor binary, CancellationToken ct = default)
        => Task.FromResult(true);

    // -------- Backup staging --------

    /// <summary>Stage a binary for a backup. Defaults to <see cref="StageBinaryAsync(SyncBinaryDescriptor, Stream, CancellationToken)"/>.</summary>
    Task<string> StageBackupBinaryAsync(SyncBinaryDescriptor binary, Stream plaintext, CancellationToken ct = default)
        => StageBinaryAsync(binary, plaintext, ct);

    // -------- Compressed backup staging --------

    /// <summary>True when the store can stage a binary from its already-compressed byte stream. Defaults to <c>false</c>.</summary> 
    bool SupportsCompressedBackupStaging => false;

    /// <summary>Stage a binary whose bytes are already a compressed stream. Not supported by default.</summary> 
    Task<string> StageCompressedBackupBinaryAsync(SyncBinaryDescriptor binary, Stream compressed, CancellationToken ct = default)
        => throw new NotSupportedException();

    /// <summary>Discard a staged backup binary identified by its storage key. Does nothing by default.</summary>
    Task DiscardBackupBinaryAsync(SyncBinaryDescriptor binary, string storageKey, CancellationToken ct = default)
        => Task.CompletedTask;

    /// <summary>Remove this device's managed shared data after a sync cycle. Does nothing by default.</summary>
    Task RemoveManagedSharedDataAsync(string currentDeviceId, CancellationToken ct = default)
        => Task.CompletedTask;

    // -------- Backup export and restore --------

    /// <summary>Backup export: defaults to <see cref="ExportAsync(CancellationToken)"/>.</summary>
    Task<SyncDataset> ExportBackupAsync(CancellationToken ct = default)
        => ExportAsync(ct);

    /// <summary>Backup binary stream: defaults to <see cref="CopyBinaryAsync(SyncBinaryDescriptor, Stream, CancellationToken)"/>.</summary>
    Task CopyBackupBinaryAsync(SyncBinaryDescriptor binary, Stream destination, CancellationToken ct = default)
        => CopyBinaryAsync(binary, destination, ct);

    /// <summary>Write this binary's already-compressed bytes to <paramref name="destination"/>, returning whether the
    /// store holds a compressed copy to serve. Defaults to <c>false</c>.</summary>
    Task<bool> CopyBackupCompressedBinaryAsync(
        SyncBinaryDescriptor binary,
        Stream destination,
        CancellationToken ct = default)
        => Task.FromResult(false);

    /// <summary>Backup restore apply: defaults to <see cref="ApplyAsync(SyncDataset, IReadOnlyDictionary{Guid, string}, CancellationToken)"/>.</summary>
    Task ApplyBackupAsync(
        SyncDataset merged,
        IReadOnlyDictionary<Guid, string> stagedStorageKeys,
        CancellationToken ct = default)
        => ApplyAsync(merged, stagedStorageKeys, ct);
}
