namespace DORSANOR.Domain;

/// <summary>
/// Source evidence lifecycle status.
/// Tracks the stage of source-aware processing.
/// </summary>
public enum SourceEvidenceStatus
{
    /// <summary>No source line has been selected.</summary>
    Untagged,

    /// <summary>User selected a source line; not yet extracted.</summary>
    TaggedPending,

    /// <summary>Extraction succeeded; source line confirmed.</summary>
    Verified,

    /// <summary>Detected serial is not in the selected source line.</summary>
    Mismatch,

    /// <summary>Artifact or version is not supported by the software.</summary>
    Unsupported,

    /// <summary>Extraction failed or has not been attempted.</summary>
    Unsearched
}

/// <summary>
/// Generation readiness assessment for a derived artifact.
/// Answers "is it safe to generate?" not just "can we determine source?".
/// </summary>
public enum SourceGenerationReadiness
{
    /// <summary>Readiness has not been assessed yet.</summary>
    Unknown,

    /// <summary>Source line evidence exists but generation has not been attempted.</summary>
    SourceKnownUnprepared,

    /// <summary>All hardware pieces exist locally (header, shell, nv, firmware, axml).</summary>
    HardwarePiecesReady,

    /// <summary>Required software bundles, version data, or models are available.</summary>
    SoftwarePiecesAvailable,

    /// <summary>Prepared output fields are non-empty and memory is within limits.</summary>
    GenerationPrepared,

    /// <summary>Output element count and memory sizes have been verified.</summary>
    GenerationVerified,

    /// <summary>Readiness checks failed or pipeline is in an incomplete state.</summary>
    Blocked,

    /// <summary>Generation attempted but artifact failed verification.</summary>
    Failed
}

/// <summary>
/// A relation in the source-to-firmware relation graph.
/// </summary>
/// <param name="RelationId">Stable identifier for this relation.</param>
/// <param name="SourceArtifactId">Identity/source artifact (EEPROM, DB, Header).</param>
/// <param name="SourceSolutionId">Source/target firmware solution.</param>
/// <param name="FirmwareVariantId">Input/parent firmware variant.</param>
/// <param name="Status">Source evidence status.</param>
/// <param name="Reason">Human-readable reason for the status. Optional.</param>
/// <param name="AnalyzerVersion">Version of the analyzer that produced this evidence.</param>
/// <param name="CreatedAt">When this relation was created.</param>
/// <param name="UpdatedAt">When this relation was last updated.</param>
/// <param name="UserConfirmed">True when user explicitly confirmed the source line.</param>
public sealed record SourceFirmwareRelation(
    Guid RelationId,
    Guid SourceArtifactId,
    Guid SourceSolutionId,
    Guid FirmwareVariantId,
    SourceEvidenceStatus Status,
    string? Reason,
    string AnalyzerVersion,
    DateTimeOffset CreatedAt,
    DateTimeOffset UpdatedAt,
    bool UserConfirmed = false
);
