using DORSANOR.Domain;
namespace DORSANOR.Application;
/// <summary>
/// None is member zero, so a default ErrorCode means no error; inserting members renumbers later
/// codes.
/// </summary>
public enum ErrorCode { None, InvalidInput, ChangedInput, AccessFailed, VaultFailure, PersistenceFailure, DestinationExists, SettingsFailure, MetadataConflict, EntitlementRequired, FirmwareLimitReached, ConfigurationTotalLimit, ConfigurationDailyLimit, AccountServiceUnavailable, AnonymousAccessBlocked, DeviceAccessConfirmationRequired, DeviceAccessBlocked }
public interface ILocalAccessPassword
{
    bool IsConfigured { get; }
    Task<bool> VerifyAsync(string password, CancellationToken ct = default);
    Task<LocalAccessVerification> VerifyWithStatusAsync(string password, CancellationToken ct = default);
    Task<LocalAccessLockoutStatus> LockoutStatusAsync(CancellationToken ct = default);
    Task SetAsync(string password, CancellationToken ct = default);
    Task<bool> ChangeAsync(string currentPassword, string newPassword, CancellationToken ct = default);
    Task<bool> DisableAsync(string currentPassword, CancellationToken ct = default);
    /// <summary>
    /// Unlike ChangeAsync and DisableAsync, recovery takes no current password.
    /// </summary>
    Task RecoverAsync(string newPassword, CancellationToken ct = default);
}
