namespace DORSANOR.Domain;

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
