using DORSANOR.Domain;

namespace DORSANOR.Application;

public interface ISourceArtifactStore
{
    /// <summary>
    /// Lookup by content hash; null means no binary with that hash is stored.
    /// </summary>
    Task<BinaryObject?> FindBinaryAsync(string sha256, CancellationToken ct = default);
    Task<SourceArtifactDetail?> FindByHashAsync(
        string sha256, CancellationToken ct = default);
    Task<SourceArtifactDetail?> GetAsync(Guid sourceArtifactId, CancellationToken ct = default);
    Task<IReadOnlyList<SourceArtifactDetail>> ListAsync(CancellationToken ct = default);
    /// <summary>
    /// Hashes are deduplicated case-insensitively, so "AB.." and "ab.." count once; the default
    /// loads every artifact and may be costly for large stores.
    /// </summary>
    async Task<IReadOnlyList<string>> ListHashesAsync(CancellationToken ct = default) =>
        (await ListAsync(ct)).Select(x => x.Binary.Sha256)
        .Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
    /// <summary>
    /// isNewBinary tells the store whether the payload row must be created or already exists;
    /// passing the wrong value desynchronizes binary and artifact rows.
    /// </summary>
    Task SaveAsync(
        SourceArtifact artifact,
        BinaryObject binary,
        bool isNewBinary,
        ProvenanceRecord provenance,
        IReadOnlyList<SourceArtifactSolution> solutions,
        IReadOnlyList<SourceArtifactEvidence> evidence,
        CancellationToken ct = default);
    /// <summary>
    /// Compare-and-swap only artifact/solution decision rows and their
    /// content-addressed evidence. Payload, identity, relations, recency,
    /// and rematch batches remain untouched; any stale conflict persists
    /// nothing and returns an error to fail closed.
    /// </summary>
    Task UpdateMetadataAsync(
        Guid sourceArtifactId,
        SourceArtifactMetadata expected,
        SourceArtifactMetadata updated,
        IReadOnlyList<SourceArtifactEvidence> evidence,
        CancellationToken ct = default) =>
        Task.FromException(new OperationFailure(ErrorCode.InvalidInput));
    /// <summary>
    /// Replaces the full relation set for the artifact; an empty list clears all relations.
    /// </summary>
    Task ReplaceRelationsAsync(
        Guid sourceArtifactId,
        IReadOnlyList<SourceFirmwareRelation> relations,
        CancellationToken ct = default);
    /// <summary>
    /// Returns null when nothing was archived; BinaryStillUsed reports whether other references to
    /// the binary still exist, which decides whether its payload may be deleted.
    /// </summary>
    Task<(BinaryObject Binary, bool BinaryStillUsed)?> ArchiveAsync(
        Guid sourceArtifactId,
        CancellationToken ct = default);
    /// <summary>
    /// Persist only the desired-sync fields; require m(S) and the usable
    /// local R_S set to be unchanged from the requester's verified
    /// revision A so stale recipient work cannot remain pending beside a
    /// disabled source.
    /// </summary>
    Task SetSyncEnabledAsync(
        Guid sourceArtifactId, bool enabled, CancellationToken ct = default) =>
        Task.FromException(new OperationFailure(ErrorCode.InvalidInput));
    /// <summary>
    /// Persist validated recipients and the opaque owner credential while
    /// rejecting stale batches, absent/archived artifacts, and inconsistent
    /// sync intent under one storage transaction.
    /// </summary>
    Task SetSyncRecipientsAsync(
        Guid sourceArtifactId,
        IReadOnlyCollection<string> recipientDeviceIds,
        string ownerDeviceId,
        CancellationToken ct = default) =>
        Task.FromException(new OperationFailure(ErrorCode.InvalidInput));
}
