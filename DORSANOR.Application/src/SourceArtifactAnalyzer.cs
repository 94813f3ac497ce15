/*
 * Immutable records that together carry the result of analysing one source artifact.
 * SourceArtifactAnalysis joins the file facts, a content classification, metadata, solution
 * entries and per-field evidence under one filename and analyzer version.
 */
using System.Collections.Generic;
using DORSANOR.Domain;

namespace DORSANOR.Application;

/// <summary>
/// Only Size and Sha256 are required; leaving the rest unset gives Format "Unknown",
/// ConfidenceLevel.None and ChecksumStatus.NotValidated.
/// </summary>
public sealed record FileAnalysis(
    long Size,
    string Sha256,
    string Format = "Unknown",
    ConfidenceLevel Confidence = ConfidenceLevel.None,
    ChecksumStatus Checksum = ChecksumStatus.NotValidated);

public sealed record ArtifactClassification(ArtifactContentClass ContentClass,
                                            string Format,
                                            string Diagnostic = "");

/// <summary>
/// Each solution pairs a raw and a semantic label with a payload span, given as offset and length,
/// and a hash string for that payload.
/// </summary>
public sealed record SourceAnalysisSolution(int Ordinal,
                                            string RawLabel,
                                            string SemanticLabel,
                                            long PayloadOffset,
                                            long PayloadLength,
                                            string PayloadSha256);

public sealed record SourceAnalysisEvidence(string Field,
                                            string Value,
                                            EvidenceOrigin Origin,
                                            SourceEvidenceStatus Status,
                                            string Detail);

/// <summary>
/// Existing defaults to null when not passed, so readers must check it before use.
/// </summary>
public sealed record SourceArtifactAnalysis(
    string Filename,
    FileAnalysis File,
    ArtifactClassification Classification,
    string AnalyzerVersion,
    SourceArtifactMetadata Metadata,
    IReadOnlyList<SourceAnalysisSolution> Solutions,
    IReadOnlyList<SourceAnalysisEvidence> Evidence,
    string Diagnostic = "",
    SourceArtifactDetail Existing = null);
