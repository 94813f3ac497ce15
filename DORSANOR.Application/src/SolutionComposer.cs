/*
 * Declares the contracts for composing firmware solutions from a library original: querying which
 * base stages and additional functions are available, matching a selection against ready
 * solutions, and exporting a demo or generating a new one. The records carry those options,
 * selections and match results. A separate import session contract covers looking up binaries by
 * hash, validating requests, saving records and committing.
 */
namespace DORSANOR.Application;

using DORSANOR.Domain;

public interface ISolutionComposer
{
    /// <summary>
    /// Both target parameters are optional and default to null.
    /// </summary>
    Task<Outcome<SolutionComposerAvailability>> AvailabilityAsync(Guid originalVariantId, string? targetOriginalSha256 = null, Guid? targetVariantId = null, CancellationToken ct = default);
    Task<Outcome<SolutionComposerMatch>> MatchAsync(SolutionComposerSelection selection, CancellationToken ct = default);
    Task<Outcome<bool>> ExportDemoAsync(SolutionComposerSelection selection, string destination, CancellationToken ct = default);
    /// <summary>
    /// Unless overridden, this resolves to a failed outcome with InvalidInput, so implementers
    /// without generation reject every request without throwing.
    /// </summary>
    Task<Outcome<Guid>> GenerateAsync(SolutionComposerSelection selection, string filename, CancellationToken ct = default) => Task.FromResult(Outcome<Guid>.Failure(ErrorCode.InvalidInput));
}

/// <summary>
/// The trailing reference fields are optional; ReferenceOriginalKnown stays false unless set.
/// </summary>
public sealed record SolutionComposerOption(
    Guid VariantId,
    string ModificationName,
    string VersionLabel,
    bool IsBaseStage,
    string DisplayName,
    Guid? DifferenceBaseVariantId = null,
    Guid? ReferenceOriginalComponentId = null,
    bool ReferenceOriginalKnown = false);

public sealed record SolutionComposerAvailability(
    LibraryEntry Original,
    IReadOnlyList<SolutionComposerOption> BaseStages,
    IReadOnlyList<SolutionComposerOption> AdditionalFunctions,
    string TargetOriginalSha256 = "")
{
    /// <summary>
    /// Both lists start as empty arrays, so consumers can enumerate them even when an initializer
    /// omits them.
    /// </summary>
    public IReadOnlyList<SourceFirmwareCandidate> SourceCandidates { get; init; } = Array.Empty<SourceFirmwareCandidate>();
    public IReadOnlyList<SolutionComposerOption> AppliedOptions { get; init; } = Array.Empty<SolutionComposerOption>();
    public Guid? TargetVariantId { get; init; }
}

public sealed record SolutionComposerSelection(
    Guid OriginalVariantId,
    Guid? BaseStageVariantId,
    IReadOnlyList<Guid> AdditionalFunctionVariantIds,
    string TargetOriginalSha256 = "")
{
    /// <summary>
    /// Init-only and outside the positional list, so it is absent from deconstruction and must be
    /// set with an object initializer.
    /// </summary>
    public Guid? TargetVariantId { get; init; }
}

/// <summary>
/// BlockingReason stays null unless a reason is given.
/// </summary>
public sealed record SolutionComposerMatch(IReadOnlyList<LibraryEntry> ReadySolutions, bool CanGenerateDemo, string? BlockingReason = null);

public interface IImportSession : IAsyncDisposable
{
    Task<BinaryObject?> FindAsync(string hash, CancellationToken ct);
    Task ValidateRequestAsync(ImportRequest request, CancellationToken ct);
    Task SaveLinksAsync(Guid variantId, Guid provenanceId, ImportRequest request, CancellationToken ct);
    Task SaveAsync(BinaryObject binary, bool isNew, ProvenanceRecord provenance, FirmwareRecord? firmware, FirmwareVariant variant, IReadOnlyList<SolutionVariant> solutions, CancellationToken ct);
    Task CommitAsync(CancellationToken ct);
    /// <summary>
    /// Unless overridden, the label is request.VariantLabel with surrounding whitespace trimmed,
    /// e.g. " v2 " becomes "v2".
    /// </summary>
    Task<string> ResolveAutomaticVersionLabelAsync(BinaryObject binary, ImportRequest request, CancellationToken ct) => Task.FromResult(request.VariantLabel.Trim());
    /// <summary>
    /// Unless overridden, this yields null.
    /// </summary>
    Task<Guid?> ReactivateAsync(BinaryObject binary, ProvenanceRecord provenance, ImportRequest request, CancellationToken ct) => Task.FromResult<Guid?>(null);
    /// <summary>
    /// This default and the two below return a faulted task carrying OperationFailure(InvalidInput)
    /// instead of throwing synchronously, so the error surfaces when the task is awaited.
    /// </summary>
    Task SaveBundleFileAsync(FirmwareBundleFile component, BinaryObject binary, bool isNew, ProvenanceRecord provenance, CancellationToken ct) => Task.FromException(new OperationFailure(ErrorCode.InvalidInput));
    Task SaveGeneratedLineageAsync(GeneratedSolutionLineage lineage, CancellationToken ct) => Task.FromException(new OperationFailure(ErrorCode.InvalidInput));
    Task SaveDerivedRelationshipAsync(Guid outputVariantId, Guid sourceVariantId, CancellationToken ct) => Task.FromException(new OperationFailure(ErrorCode.InvalidInput));
}
