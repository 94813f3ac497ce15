/*
 * Declares what a local access password can do: be checked, report its lockout state, and be set,
 * changed or turned off.
 */
using DORSANOR.Domain;
namespace DORSANOR.Application;
public interface ILocalAccessPassword
{
    bool IsConfigured { get; }
    Task<bool> VerifyAsync(string password, CancellationToken ct = default);
    /// <summary>
    /// Returns a LocalAccessVerification instead of the bare bool that VerifyAsync gives.
    /// </summary>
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
