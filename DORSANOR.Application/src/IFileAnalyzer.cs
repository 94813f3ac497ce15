namespace DORSANOR.Application;

public interface IFileAnalyzer
{
    /// <summary>
    /// Unlike InspectAsync, this has no default and is required of every analyzer.
    /// </summary>
    Task<FileAnalysis> AnalyzeAsync(Stream input, CancellationToken ct = default);
    /// <summary>
    /// Produce a non-authoritative telemetry projection. Failure is reported
    /// as structured absence; it must not change the operation's success.
    /// </summary>
    Task<BinaryInspection> InspectAsync(
        IReadOnlyBinarySource input,
        CancellationToken ct = default) =>
        Task.FromResult(BinaryInspection.Unavailable("InspectionNotSupported"));
}
