namespace DORSANOR.Domain;

/// <summary>
/// A stored source file (project or calibration source) with the metadata read from it or edited
/// by the user. Archived records stay stored but are no longer listed or edited.
/// </summary>
public sealed record SourceArtifact(
    Guid SourceArtifactId,
    Guid BinaryId,
    Guid ProvenanceId,
    SourceArtifactKind Kind,
    string Format,
    string AnalyzerVersion,
    SourceArtifactMetadata Metadata,
    DateTimeOffset CreatedAt,
    DateTimeOffset UpdatedAt,
    bool Archived)
{
    /// <summary>Sync selection, as on FirmwareVariant.</summary>
    public bool SyncEnabled { get; init; } = true;
    public string[]? SyncRecipientDeviceIds { get; init; }
    public string? SyncOwnerDeviceId { get; init; }
}

/// <summary>
/// One version held inside a source artifact: its payload is the byte range
/// [PayloadOffset, PayloadOffset + PayloadLength) of the artifact file, with that range's SHA-256.
/// </summary>
public sealed record SourceArtifactSolution(
    Guid SolutionId,
    Guid SourceArtifactId,
    int Ordinal,
    string RawLabel,
    string SemanticLabel,
    long PayloadOffset,
    long PayloadLength,
    string PayloadSha256);

/// <summary>
/// One field value found in, or asserted for, a source artifact; SolutionId is set when the value
/// belongs to one contained version only.
/// </summary>
public sealed record SourceArtifactEvidence(
    Guid EvidenceId,
    Guid SourceArtifactId,
    Guid? SolutionId,
    string Field,
    string Value,
    EvidenceOrigin Origin,
    SourceEvidenceStatus Status,
    string Detail,
    string AnalyzerVersion,
    DateTimeOffset CreatedAt);
