/*
 * Declares artifact content classes and asynchronous contracts for classifying a named stream and
 * for analyzing it in one format.
 */
namespace DORSANOR.Application;

public enum ArtifactContentClass { FirmwareImage, ProjectSource, CalibrationSource, UnknownArtifact, Unsupported }

public interface ISourceArtifactAnalyzer
{
    string Format { get; }
    string AnalyzerVersion { get; }
    /// <summary>
    /// Receives a prior FileAnalysis besides the stream and filename.
    /// </summary>
    Task<SourceArtifactAnalysis> AnalyzeAsync(Stream input, string filename, FileAnalysis file, CancellationToken ct = default);
}
public interface IArtifactClassifier
{
    Task<ArtifactClassification> ClassifyAsync(Stream input, string filename, CancellationToken ct = default);
}
