/*
 * Immutable records carry a binary inspection's findings, their evidence, layout observations and
 * diagnostics, and a stream wrapper serves bounded reads at absolute offsets.
 */
namespace DORSANOR.Application;

public sealed record BinaryEvidence(EvidenceType Type, long Offset, int Length, string Representation, string ProfileId, string ProfileVersion, string RuleId, string? RegionId = null);

public sealed record BinaryFinding(FindingType Type, string RawValue, string NormalizedValue, DORSANOR.Domain.ConfidenceLevel Confidence, IReadOnlyList<BinaryEvidence> Evidence, string? Qualifier = null);
public sealed record LayoutObservation(string Kind, long Offset, long Length);
public sealed record AnalysisDiagnostic(string Code, long? Offset = null, string? RuleId = null);
public sealed record BinaryInspection(IReadOnlyList<BinaryFinding> Findings, IReadOnlyList<LayoutObservation> Layout, IReadOnlyList<AnalysisDiagnostic> Diagnostics, bool Complete = true)
{
    /// <summary>
    /// Builds an inspection with no findings or layout, one diagnostic holding the given code, and
    /// Complete set to false.
    /// </summary>
    public static BinaryInspection Unavailable(string code) => new(Array.Empty<BinaryFinding>(), Array.Empty<LayoutObservation>(), [new AnalysisDiagnostic(code)], false);
}

public sealed class ReadOnlyStreamSource : IReadOnlyBinarySource
{
    private readonly Stream stream;
    public long Length { get; }
    /// <summary>
    /// Length comes from the caller, not the stream, and bounds every read; a stream that cannot
    /// read or seek, or a negative length, is rejected.
    /// </summary>
    public ReadOnlyStreamSource(Stream stream, long length) { if (!stream.CanRead || !stream.CanSeek || length < 0) throw new ArgumentException("Readable seekable source required."); this.stream = stream; Length = length; }
    public async ValueTask<int> ReadAsync(long offset, Memory<byte> destination, CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        // The whole destination must fit before Length: with Length 100 and offset 90, a 16-byte
        // buffer throws while a 10-byte one passes.
        if (offset < 0 || offset > Length || destination.Length > Length - offset) throw new ArgumentOutOfRangeException(nameof(offset));
        stream.Position = offset;
        // Returns the stream's own count, which may be below the buffer size.
        return await stream.ReadAsync(destination, ct);
    }
}
