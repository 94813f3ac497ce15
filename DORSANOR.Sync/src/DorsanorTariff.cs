/*
 * Immutable records describing a tariff: string-keyed name and description maps, an enabled flag,
 * optional price, currency and duration, a device limit, and nested feature flags with optional
 * numeric limits.
 */
namespace DORSANOR.Sync;

public sealed record DorsanorTariff(
    string Id,
    Dictionary<string,string> Names,
    Dictionary<string,string> Descriptions,
    bool Enabled,
    decimal? Price,
    string? Currency,
    int? DurationMonths,
    int DeviceLimit,
    DorsanorTariffPermissions Entitlements);

public sealed record DorsanorTariffPermissions(
    bool ChatEnabled,
    bool SyncEnabled,
    bool WorkshopEnabled,
    bool ExportEnabled,
    bool BackupEnabled,
    bool PrintEnabled,
    bool ConfigurationEnabled,
    int? FirmwareLimit,
    int? ConfigurationLimitTotal,
    int? ConfigurationLimit24h);

/// <summary>
/// Every field is a plain string, including the date of birth, so nothing here parses or validates
/// it.
/// </summary>
public sealed record DorsanorTariffRequest(
    string TariffId,
    string FirstName,
    string LastName,
    string DateOfBirth,
    string City,
    string Country,
    string Email,
    string Comment,
    string Locale);
