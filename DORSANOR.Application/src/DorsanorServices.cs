using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;
using DORSANOR.Domain;

namespace DORSANOR.Application;

/// <summary>
/// A decision built with only Allowed still reports EntitlementRequired and a limit of 1000, so
/// allowed results carry a non-None error unless one is passed.
/// </summary>
public sealed record DorsanorFeatureDecision(
    bool Allowed,
    ErrorCode Error = ErrorCode.EntitlementRequired,
    int? FirmwareLimit = 1000);

public interface IDorsanorFeatureAccess
{
    /// <summary>
    /// Ask the device-scoped adapter whether this device may use the
    /// feature. The local edit/edited/full state is the neutral
    /// fallback only when no entitlement adapter is installed. That
    /// state allows ordinary use but contributes no monetization.
    /// </summary>
    Task<DorsanorFeatureDecision> CheckAsync(
        DorsanorFeature feature, CancellationToken ct = default);

    /// <summary>
    /// Acquire a guaranteed, unowned check for a prepared target. Prepared
    /// writes and VARIANTS source repair both use this before mutation, and
    /// the returned grant is retained until the trusted path finishes.
    /// </summary>
    Task<DorsanorFeatureDecision> ConsumeConfigurationAsync(
        CancellationToken ct = default);

    /// <summary>
    /// Both collections are SHA-256 hex strings; the contract returns no value, so a capacity
    /// breach can only surface as an exception.
    /// </summary>
    Task EnsureFirmwareCapacityAsync(
        IReadOnlyCollection<string> currentSha256s,
        IReadOnlyCollection<string> candidateSha256s,
        CancellationToken ct = default);
    /// <summary>
    /// Without an override this ignores force and just rechecks LocalUse, so implementers wanting a
    /// forced refresh must supply their own body.
    /// </summary>
    Task<DorsanorFeatureDecision> RefreshDeviceAccessAsync(
        bool force = false,
        CancellationToken ct = default) =>
        CheckAsync(DorsanorFeature.LocalUse, ct);
}
