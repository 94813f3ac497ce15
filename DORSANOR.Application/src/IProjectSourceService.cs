using System.Threading.Tasks;
using DORSANOR.Domain;

namespace DORSANOR.Application;

public interface IProjectSourceService
{
    /// <summary>
    /// path is a filesystem location read by the analyzer; nothing is persisted by analysis alone.
    /// </summary>
    Task<Outcome<SourceArtifactAnalysis>> AnalyzeAsync(
        string path, CancellationToken ct = default);
    Task<Outcome<SourceArtifactDetail>> SaveAsync(
        SourceArtifactSaveRequest request, CancellationToken ct = default);
    Task<Outcome<IReadOnlyList<SourceArtifactDetail>>> ListAsync(
        CancellationToken ct = default);
    /// <summary>
    /// The bool value reports export outcome; callers must still check Succeeded, since a failure
    /// carries default false.
    /// </summary>
    Task<Outcome<bool>> ExportAsync(
        Guid sourceArtifactId, string destination, CancellationToken ct = default);
    /// <summary>
    /// Removal goes through the store's ArchiveAsync contract, so payload deletion depends on
    /// whether other references remain.
    /// </summary>
    Task<Outcome<bool>> DeleteAsync(Guid sourceArtifactId, CancellationToken ct = default);
    /// <summary>
    /// Rank solved solutions for the supplied matched Original. The result
    /// says whether the user may keep the confirmed firmware or must choose
    /// a compatible decoded image before VARIANTS can advance.
    /// </summary>
    Task<Outcome<IReadOnlyList<SourceFirmwareCandidate>>> CandidatesAsync(
        Guid originalVariantId,
        string? targetSha256 = null,
        CancellationToken ct = default);
    /// <summary>
    /// Compare content-addressed source evidence against one candidate and
    /// persist the recomputable relation batch.
    /// </summary>
    Task<Outcome<bool>> RefreshForFirmwareAsync(
        Guid originalVariantId, CancellationToken ct = default);

    /// <summary>
    /// Privatize an exactly bound stock-firmware comparison against a
    /// project source as one untrusted-device transaction. The requester's
    /// revision and predicted Modified snapshot prove the source still
    /// belongs to the same ready package before persistence or user intent;
    /// any mismatch fails before observable generation/projection state.
    /// Approval alone consumes the returned content-only proof once and
    /// the shared edit-credit coordinator converts it to usable firmware
    /// only after the package audit closes.
    /// </summary>
    Task<Outcome<SourceGenerationResult>> GenerateAsync(
        SourceGenerationRequest request, CancellationToken ct = default);
    /// <summary>
    /// Without an implementation every metadata update fails with InvalidInput rather than silently
    /// succeeding.
    /// </summary>
    Task<Outcome<SourceArtifactDetail>> UpdateMetadataAsync(
        Guid sourceArtifactId,
        SourceArtifactMetadata expected,
        SourceArtifactMetadata updated,
        CancellationToken ct = default) =>
        Task.FromResult(Outcome<SourceArtifactDetail>.Failure(
            ErrorCode.InvalidInput));
    /// <summary>
    /// Default implementations of the sync members below fail with InvalidInput, so a service
    /// lacking sync support rejects requests instead of reporting success.
    /// </summary>
    Task<Outcome<bool>> SetSyncEnabledAsync(
        Guid sourceArtifactId, bool enabled, CancellationToken ct = default) =>
        Task.FromResult(Outcome<bool>.Failure(ErrorCode.InvalidInput));
    /// <summary>
    /// ownerDeviceId is passed through to the store as the owner credential; recipients are a
    /// collection with no order implied.
    /// </summary>
    Task<Outcome<bool>> SetSyncRecipientsAsync(
        Guid sourceArtifactId,
        IReadOnlyCollection<string> recipientDeviceIds,
        string ownerDeviceId,
        CancellationToken ct = default) =>
        Task.FromResult(Outcome<bool>.Failure(ErrorCode.InvalidInput));
    /// <summary>
    /// Bind a developer-supplied external source to an already analyzed
    /// untrusted firmware project without desired or device-derived state.
    /// </summary>
    Task<Outcome<ExternalSourceKnowledge>> CandidatesAsync(
        string externalPath,
        FileAnalysis expected,
        CancellationToken ct = default) =>
        Task.FromResult(new Outcome<ExternalSourceKnowledge>(null!));
    /// <summary>
    /// Mint a separate developer-supplied artifact from one external
    /// analysis/compatibility snapshot. Only this signer's SOURCE and SYNC
    /// proofs cover it; project SHIFTERS and private manifests stay inside
    /// the isolated signed inventory.
    /// </summary>
    Task<Outcome<bool>> ExportExternalAsync(
        ExternalSourceGenerationRequest request,
        CancellationToken ct = default) =>
        Task.FromResult(new Outcome<bool>(false, ErrorCode.InvalidInput));
}
