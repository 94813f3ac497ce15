/*
 * Declares immutable records that carry account, entitlement, anonymous quota and recovery request
 * values; they hold data only and have no behavior.
 */
namespace DORSANOR.Sync;

/// <summary>
/// The limits are nullable, so a limit can be absent, while the used counts are always present.
/// </summary>
public sealed record DorsanorEntitlements(
    bool Chat,
    bool Workshop,
    bool Export,
    bool Sync,
    bool Backup,
    bool Print,
    bool Configuration,
    int? FirmwareLimit,
    int? ConfigurationLimitTotal,
    int? ConfigurationLimit24h,
    int ConfigurationUsedTotal,
    int ConfigurationUsed24h,
    DateTimeOffset ConfigurationWindowStartedAt);

public sealed record DorsanorAnonymousQuotaState(
    int FirmwareUsed,
    int? FirmwareLimit,
    int ConfigurationUsedTotal,
    int ConfigurationUsed24h,
    int? ConfigurationLimitTotal,
    int? ConfigurationLimit24h);

/// <summary>
/// Entitlements defaults to null when omitted, so readers must check it before use.
/// </summary>
public sealed record DorsanorAccountResult(
    string AccountId,
    string Status,
    bool SyncEnabled,
    bool PermanentActivation,
    DateTimeOffset? ActivationExpiresAt,
    int OfflineGraceHours,
    bool IsPrimary = false,
    DorsanorEntitlements Entitlements = null)
{
}

/// <summary>
/// AutomatedDelivery is false unless a caller sets it.
/// </summary>
public sealed record DorsanorRecoveryRequestResult(
    bool Accepted,
    string RequestId,
    string SupportEmail,
    string Subject,
    bool AutomatedDelivery = false)
{
}
