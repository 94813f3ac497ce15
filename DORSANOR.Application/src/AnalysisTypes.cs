/*
 * Immutable records that carry data between analysis steps: one file's full analysis result, which
 * can embed knowledge about an external source artifact, plus a request to generate output from
 * such a source and the generation outcome.
 */
using DORSANOR.Domain;

namespace DORSANOR.Application;

public sealed record SourceGenerationResult(
    Guid OutputVariantId,
    Guid BinaryId,
    string Sha256,
    SourceGenerationReadiness Readiness);

public sealed record ExternalSourceKnowledge(
    SourceArtifactMetadata Metadata,
    IReadOnlyList<SourceFirmwareCandidate> Candidates,
    SourceEvidenceStatus MatchStatus = SourceEvidenceStatus.None,
    string MatchReason = "",
    UserMetadata? IdentifiedMetadata = null)
{
    /// <summary>
    /// Not a positional parameter, so it is set only through an object initializer or a
    /// with-expression and is otherwise null.
    /// </summary>
    public SourceArtifactSolution? ExactVersion { get; init; }
}

public sealed record ExternalSourceGenerationRequest(
    Guid SourceArtifactId,
    Guid SourceSolutionId,
    string TargetPath,
    FileAnalysis Expected,
    bool AcknowledgeExperimental,
    string Destination);

/// <summary>
/// Only the first four members are required; every later one defaults to null, so readers must
/// null-check each before use.
/// </summary>
public sealed record AnalysisResult(
    string Filename,
    FileAnalysis File,
    MatchCategory Match,
    IReadOnlyList<LibraryEntry> Variants,
    BinaryInspection? Inspection = null,
    BinaryObject? KnownBinary = null,
    IReadOnlyList<LibraryEntry>? HistoricalVariants = null,
    IReadOnlyList<FirmwareDatabaseVariant>? FirmwareDatabaseVariants = null,
    IReadOnlyList<FirmwareBundleFileDetail>? BundleMatches = null,
    IReadOnlyList<FirmwareBundleFileDetail>? BundleFiles = null,
    IReadOnlyList<FirmwareRepresentationMatch>? RepresentationMatches = null,
    ExternalSourceKnowledge? SourceKnowledge = null);
