namespace DORSANOR.Domain;

/// <summary>
/// Lineage link from a generated output variant back to source-line evidence.
/// </summary>
/// <param name="LineageId">Stable identifier for this lineage record.</param>
/// <param name="OutputVariantId">The generated solution variant (Firmware:output).</param>
/// <param name="TargetVariantId">The generation target (Firmware:INT) for sibling linkage.</param>
/// <param name="SourceArtifactId">Identity/source artifact that produced this output.</param>
/// <param name="SourceSolutionId">Input/parent firmware solution.</param>
/// <param name="Readiness">Generation readiness status.</param>
/// <param name="EvidenceStatus">Source evidence status at generation time.</param>
/// <param name="AnalyzerVersion">Analyzer version that produced this lineage.</param>
/// <param name="CreatedAt">When this lineage was recorded.</param>
public sealed record GeneratedSolutionLineage(
    Guid LineageId,
    Guid OutputVariantId,
    Guid? TargetVariantId,
    Guid SourceArtifactId,
    Guid SourceSolutionId,
    SourceGenerationReadiness Readiness,
    SourceEvidenceStatus EvidenceStatus,
    string AnalyzerVersion,
    DateTimeOffset CreatedAt
);
