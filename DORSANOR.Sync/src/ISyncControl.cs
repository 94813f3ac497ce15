/*
 * Declares the contract for account, device, sync, support and chat operations, plus the progress
 * and registration records they return. Only StateAsync, ConnectAsync, SyncNowAsync and
 * DisconnectAsync must be implemented. Every other member has a default body: operations that need
 * a server return a faulted task with NotSupportedException, reads return null, empty lists or
 * zero, and side-effect calls complete without doing anything. ISyncStateStore lets
 * implementations persist SyncState and provides a default load-modify-save helper built from its
 * two abstract methods.
 */
using System.Runtime.CompilerServices;


using System.IO.Compression;
using System.Net.Http.Headers;
using System.Net.Security;
using System.Net.Sockets;
using System.Net.Http;

using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;
using System.Security.Authentication;
using System.Text.Json;
using DORSANOR.Application;
using DORSANOR.Domain;

namespace DORSANOR.Sync;

/// <summary>Управление синхронизацией и её состояние.</summary>
public interface ISyncControl
{
    /// <summary>
    /// Required member; it and the next three are the only ones with no default body, so every
    /// implementation must supply them.
    /// </summary>
    Task<SyncState> StateAsync(CancellationToken ct = default);
    Task ConnectAsync(string passphrase, CancellationToken ct = default);
    Task SyncNowAsync(CancellationToken ct = default);
    Task DisconnectAsync(CancellationToken ct = default);
    /// <summary>
    /// By default an implementation reports no restriction, so callers that check this flag proceed
    /// unless an implementation overrides it.
    /// </summary>
    bool IsDeviceAccessRestricted => false;
    void LocalAccessDecisionConfirmed() { }
    /// <summary>
    /// The default reports failure through a faulted task rather than a synchronous throw, so the
    /// exception only surfaces when the task is awaited; the same pattern is used by every
    /// NotSupportedException default below.
    /// </summary>
    Task<DorsanorLocalAccessLease> GetLocalAccessLeaseAsync(CancellationToken ct = default)
        => Task.FromException<DorsanorLocalAccessLease>(new NotSupportedException());
    /// <summary>
    /// Defaults to true, so implementations that don't override it are treated as configured.
    /// </summary>
    bool IsConfigured => true;
    /// <summary>
    /// The default completes immediately without any check, so awaiting it never fails unless it is
    /// overridden.
    /// </summary>
    Task AuthorizeAsync(CancellationToken ct = default) => Task.CompletedTask;
    Task<DorsanorRegistrationChallenge> StartRegistrationAsync(string email, string password, string locale, CancellationToken ct = default, bool administratorApproval = false)
        => Task.FromException<DorsanorRegistrationChallenge>(new NotSupportedException());
    Task<DorsanorRegistrationChallenge> ResendRegistrationAsync(string challengeId, CancellationToken ct = default)
        => Task.FromException<DorsanorRegistrationChallenge>(new NotSupportedException());
    Task<DorsanorAccountResult> VerifyRegistrationAsync(string challengeId, string code, CancellationToken ct = default)
        => Task.FromException<DorsanorAccountResult>(new NotSupportedException());
    Task<DorsanorAccountResult> LoginAsync(string email, string password, string deviceName, CancellationToken ct = default)
        => Task.FromException<DorsanorAccountResult>(new NotSupportedException());
    Task<DorsanorRecoveryRequestResult> RequestPasswordRecoveryAsync(string email, string locale, CancellationToken ct = default)
        => Task.FromException<DorsanorRecoveryRequestResult>(new NotSupportedException());
    Task<bool> RedeemPasswordRecoveryAsync(string credential, CancellationToken ct = default)
        => Task.FromException<bool>(new NotSupportedException());
    Task<DorsanorRecoveryStatus> GetPasswordRecoveryStatusAsync(CancellationToken ct = default)
        => Task.FromException<DorsanorRecoveryStatus>(new NotSupportedException());
    /// <summary>
    /// Reads such as this one and GetDevicesAsync return null by default instead of faulting, so
    /// callers must handle a null account.
    /// </summary>
    Task<DorsanorAccountState?> GetAccountAsync(CancellationToken ct = default) => Task.FromResult<DorsanorAccountState?>(null);
    Task<DorsanorDeviceRegistry?> GetDevicesAsync(CancellationToken ct = default) => Task.FromResult<DorsanorDeviceRegistry?>(null);
    Task<DorsanorDeviceInfo> UpdateDeviceAsync(string deviceId, string? displayName = null, bool? syncAllowed = null, CancellationToken ct = default)
        => Task.FromException<DorsanorDeviceInfo>(new NotSupportedException());
    Task<DorsanorDeviceInfo> BlockSecondaryAsync(string deviceId, CancellationToken ct = default)
        => Task.FromException<DorsanorDeviceInfo>(new NotSupportedException());
    Task<DorsanorDeviceInfo> RestoreSecondaryAsync(string deviceId, CancellationToken ct = default)
        => Task.FromException<DorsanorDeviceInfo>(new NotSupportedException());
    Task<DorsanorEntitlements?> GetEntitlementsAsync(CancellationToken ct = default) => Task.FromResult<DorsanorEntitlements?>(null);
    Task<DorsanorEntitlements?> GetAnonymousEntitlementsAsync(CancellationToken ct = default) => Task.FromResult<DorsanorEntitlements?>(null);
    Task<DorsanorEntitlements> ConsumeConfigurationAsync(CancellationToken ct = default)
        => Task.FromException<DorsanorEntitlements>(new NotSupportedException());
    Task<DorsanorAnonymousQuotaState> ReserveAnonymousFirmwareAsync(
        IReadOnlyCollection<string> currentSha256s,
        IReadOnlyCollection<string> candidateSha256s,
        CancellationToken ct = default)
        => Task.FromException<DorsanorAnonymousQuotaState>(new NotSupportedException());
    Task<DorsanorAnonymousQuotaState> ConsumeAnonymousConfigurationAsync(
        int localConfigurationTotal,
        int localConfigurationRecent,
        CancellationToken ct = default)
        => Task.FromException<DorsanorAnonymousQuotaState>(new NotSupportedException());
    /// <summary>
    /// Logout falls back to DisconnectAsync, so an implementation that only provides the required
    /// members still gets a working logout.
    /// </summary>
    Task LogoutAsync(CancellationToken ct = default) => DisconnectAsync(ct);
    Task RequestSyncAsync(int requestedDeviceCount, CancellationToken ct = default) => Task.FromException(new NotSupportedException());
    /// <summary>
    /// Reports that no key is configured unless overridden.
    /// </summary>
    Task<bool> IsSyncKeyConfiguredAsync(CancellationToken ct = default) => Task.FromResult(false);
    /// <summary>
    /// The default discards the reporter, so no progress callbacks are raised unless an
    /// implementation stores and invokes it.
    /// </summary>
    void SetProgressReporter(Action<SyncProgress>? reporter) { }
    Task<IReadOnlyList<DorsanorSupportTicket>> GetTicketsAsync(CancellationToken ct = default) => Task.FromResult<IReadOnlyList<DorsanorSupportTicket>>([]);
    /// <summary>
    /// The cached list defaults to empty, while GetTariffsAsync on the next line faults, so callers
    /// can read the cache without handling NotSupportedException.
    /// </summary>
    Task<IReadOnlyList<DorsanorTariff>> GetCachedTariffsAsync(CancellationToken ct = default) => Task.FromResult<IReadOnlyList<DorsanorTariff>>([]);
    Task<IReadOnlyList<DorsanorTariff>> GetTariffsAsync(CancellationToken ct = default) => Task.FromException<IReadOnlyList<DorsanorTariff>>(new NotSupportedException());
    /// <summary>
    /// Unlike the anonymous variant above, which faults by default, the account reservation
    /// completes silently when not overridden.
    /// </summary>
    Task ReserveAccountFirmwareAsync(
        IReadOnlyCollection<string> currentSha256s,
        IReadOnlyCollection<string> candidateSha256s,
        CancellationToken ct = default) => Task.CompletedTask;
    Task<DorsanorSupportTicket> RequestTariffAsync(DorsanorTariffRequest request, CancellationToken ct = default)
        => Task.FromException<DorsanorSupportTicket>(new NotSupportedException());
    Task<DorsanorSupportTicket> CreateTicketAsync(string subject, string message, string locale, CancellationToken ct = default) => Task.FromException<DorsanorSupportTicket>(new NotSupportedException());
    Task<DorsanorSupportTicket> ReplyTicketAsync(string ticketId, string message, CancellationToken ct = default) => Task.FromException<DorsanorSupportTicket>(new NotSupportedException());
    Task<DorsanorSupportAttachment> UploadTicketFileAsync(string ticketId, string messageId, string path, CancellationToken ct = default)
        => Task.FromException<DorsanorSupportAttachment>(new NotSupportedException());
    /// <summary>
    /// Zero unread replies by default, consistent with GetTicketsAsync returning an empty list.
    /// </summary>
    Task<int> GetUnreadTicketRepliesAsync(CancellationToken ct = default) => Task.FromResult(0);
    Task ReportInstallationActivityAsync(CancellationToken ct = default) => Task.CompletedTask;
    Task MarkTicketReadAsync(string ticketId, CancellationToken ct = default) => Task.CompletedTask;
    /// <summary>
    /// The default ignores messageIds and marks the whole ticket read, which by default is itself a
    /// completed no-op.
    /// </summary>
    Task MarkTicketMessagesReadAsync(string ticketId, IReadOnlyList<string> messageIds, CancellationToken ct = default)
        => MarkTicketReadAsync(ticketId, ct);
    Task DownloadTicketFileAsync(string attachmentId, string destination, CancellationToken ct = default) => Task.FromException(new NotSupportedException());
    /// <summary>
    /// Returns a fresh default chat state on each call, with an empty string and an empty list,
    /// rather than null or a fault.
    /// </summary>
    Task<DorsanorChatState> GetChatStateAsync(string masterName, CancellationToken ct = default) => Task.FromResult(new DorsanorChatState(false, false, string.Empty, [], 0));
    Task<IReadOnlyList<DorsanorChatMessage>> GetChatMessagesAsync(string contactDeviceId, CancellationToken ct = default) => Task.FromResult<IReadOnlyList<DorsanorChatMessage>>([]);
    Task<DorsanorChatMessage> SendChatMessageAsync(string contactDeviceId, string text, CancellationToken ct = default) => Task.FromException<DorsanorChatMessage>(new NotSupportedException());
    Task<DorsanorChatMessage> SendChatFileAsync(string contactDeviceId, string path, string text, CancellationToken ct = default) => Task.FromException<DorsanorChatMessage>(new NotSupportedException());
    Task DownloadChatFileAsync(string messageId, string destination, CancellationToken ct = default) => Task.FromException(new NotSupportedException());
    Task MarkChatReadAsync(string contactDeviceId, CancellationToken ct = default) => Task.CompletedTask;
    Task DeleteChatMessageAsync(string messageId, CancellationToken ct = default) => Task.FromException(new NotSupportedException());
    Task ClearChatAsync(string contactDeviceId, CancellationToken ct = default) => Task.FromException(new NotSupportedException());
}

/// <summary>Прогресс фоновой синхронизации настроек.</summary>
public sealed record SyncProgress(
    int Completed,
    int Total,
    string Phase,
    int WaitingDevices = 0,
    int ConflictCount = 0)
{
    /// <summary>
    /// Capped at 99 until Phase is "complete" and Completed reaches Total, so the bar never shows
    /// 100 before completion is reported. Example: Completed 199 of 200 gives floor(99.5) = 99, and
    /// Completed 200 of 200 in phase "sync" computes 100 but is clamped to 99. Completed 200 of 200
    /// in phase "complete" gives 100. Total 0 or less gives 0 and avoids dividing by zero, and a
    /// negative Completed clamps to 0.
    /// </summary>
    public int Percent => Total > 0
        ? Phase != "complete" || Completed < Total
            ? Math.Clamp((int)Math.Floor(Completed * 100d / Total), 0, 99)
            : 100
        : 0;
}

/// <summary>
/// Carries the identifier that ResendRegistrationAsync and VerifyRegistrationAsync take, along with
/// the expiry and the earliest time a resend is allowed.
/// </summary>
public sealed record DorsanorRegistrationChallenge(string ChallengeId, DateTimeOffset ExpiresAt, DateTimeOffset ResendAvailableAt);

/// <summary>Payload and signature of the account's local access lease.</summary>
public sealed record DorsanorLocalAccessLease(string Payload, string Signature);

/// <summary>Хранилище состояния синхронизации.</summary>
public interface ISyncStateStore
{
    Task<SyncState> LoadAsync(CancellationToken ct = default);
    Task SaveAsync(SyncState state, CancellationToken ct = default);

    /// <summary>
    /// Default read-modify-write helper: it loads the current state, applies update, saves the
    /// result and returns the same instance it saved.
    /// </summary>
    async Task<SyncState> UpdateAsync(Func<SyncState, SyncState> update, CancellationToken ct = default)
    {
        var current = await LoadAsync(ct);
        // If update throws, SaveAsync is never reached, so the stored state is left unchanged.
        var updated = update(current);
        // Saving before returning means the caller receives a state that has already been
        // persisted, and a failed save propagates instead of returning the new value.
        await SaveAsync(updated, ct);
        return updated;
    }
}
