using DORSANOR.Application;
using DORSANOR.Sync;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace DORSANOR.Infrastructure;

/// <summary>
/// The client of the DORSANOR server: accounts and sessions, entitlements and quotas, the
/// local-access lease, password recovery, devices, support tickets, chat, tariffs, and record sync of the library through per-record AES-GCM change records
/// (DatasetRecords) with their recipients, binaries by SHA-256, a durable queue and a baseline.
/// </summary>
internal sealed class DorsanorServerSyncControl(
    HttpClient http,
    DorsanorServerConfiguration configuration,
    AppPaths paths,
    DorsanorAccountSessionStore sessions,
    DorsanorDeviceKeyStore deviceKeys,
    ISyncStateStore states,
    ISyncKeyStore keys,
    ISyncDatasetStore datasets,
    ISyncRestoreCoordinator restore,
    LibraryLogoSyncStore logos,
    SyncAppliedNotifier applied,
    IAuditLog audit,
    DorsanorRecoveryRequestStore recoveries,
    SqliteMetadataRepository library) : ISyncControl
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// A push refused because another device changed one of its records is retried from a fresh
    /// pull this many times in one run.
    /// </summary>
    private const int PushAttempts = 3;
    private readonly SemaphoreSlim gate = new(1, 1);
    private Action<SyncProgress>? reporter;
    private volatile bool restricted;

    public bool IsConfigured => configuration.IsConfigured;

    /// <summary>
    /// Set when the server refuses this device (revoked, blocked or suspended account); cleared
    /// once the local access store holds a fresh signed decision.
    /// </summary>
    public bool IsDeviceAccessRestricted => restricted;

    public void LocalAccessDecisionConfirmed() => restricted = false;

    public void SetProgressReporter(Action<SyncProgress>? reporter) => this.reporter = reporter;

    public Task<SyncState> StateAsync(CancellationToken ct = default) => states.LoadAsync(ct);

    public async Task<bool> IsSyncKeyConfiguredAsync(CancellationToken ct = default)
    {
        var key = await keys.LoadAsync(ct);
        if (key is null) return false;
        CryptographicOperations.ZeroMemory(key);
        return true;
    }

    public Task<DorsanorRegistrationChallenge> StartRegistrationAsync(string email, string password, string locale, CancellationToken ct = default, bool administratorApproval = false)
        => SendAsync<DorsanorRegistrationChallenge>(HttpMethod.Post, "dorsanor/accounts/register", new RegistrationRequest(email.Trim(), password, locale, administratorApproval), null, ct);

    public Task<DorsanorRegistrationChallenge> ResendRegistrationAsync(string challengeId, CancellationToken ct = default)
        => SendAsync<DorsanorRegistrationChallenge>(HttpMethod.Post, "dorsanor/accounts/register/" + Uri.EscapeDataString(challengeId) + "/resend", null, null, ct);

    /// <summary>
    /// Creates the account; it opens no session, LoginAsync does.
    /// </summary>
    public Task<DorsanorAccountResult> VerifyRegistrationAsync(string challengeId, string code, CancellationToken ct = default)
        => SendAsync<DorsanorAccountResult>(HttpMethod.Post, "dorsanor/accounts/register/" + Uri.EscapeDataString(challengeId) + "/verify", new VerificationRequest(code.Trim()), null, ct);

    /// <summary>
    /// Binds this device's key to the account and stores the session. Signing in to another
    /// account first ends the sync of the previous one, whose key and baseline do not apply.
    /// </summary>
    public async Task<DorsanorAccountResult> LoginAsync(string email, string password, string deviceName, CancellationToken ct = default)
    {
        var proof = await ProofAsync("login", ct);
        var login = await SendAsync<LoginResponse>(HttpMethod.Post, "dorsanor/accounts/login", new LoginRequest(email.Trim(), password, deviceName, Environment.MachineName, proof), null, ct);
        var previous = await sessions.LoadAsync(ct);
        if (previous is not null && previous.AccountId != login.AccountId) await DisconnectAsync(ct);
        await sessions.SaveAsync(new DorsanorAccountSession(login.AccessToken, login.AccountId, login.DeviceId, login.Email, login.SyncEnabled,
            DateTimeOffset.UtcNow, login.OfflineGraceHours, login.Entitlements, login.DeviceKeyBound, login.DeviceSubjectBound, login.ActivationExpiresAt), ct);
        audit.Write("DorsanorAccount", "LoggedIn", login.AccountId);
        return new DorsanorAccountResult(login.AccountId, login.Status, login.SyncEnabled, login.PermanentActivation, login.ActivationExpiresAt,
            login.OfflineGraceHours, login.IsPrimary, login.Entitlements);
    }

    /// <summary>
    /// The server is told when it can be reached; the local session, sync key and baseline end
    /// either way.
    /// </summary>
    public async Task LogoutAsync(CancellationToken ct = default)
    {
        var session = await sessions.LoadAsync(ct);
        if (session is not null)
        {
            try { using var _ = await SendCoreAsync(HttpMethod.Post, "dorsanor/accounts/logout", null, session, ct); }
            catch (Exception e) when (e is DorsanorServerException or HttpRequestException || e is TaskCanceledException && !ct.IsCancellationRequested)
            { audit.Write("DorsanorAccount", "LogoutNotDelivered", e is DorsanorServerException server ? server.Code : e.GetType().Name); }
            await sessions.ClearIfCurrentAsync(session, CancellationToken.None);
            audit.Write("DorsanorAccount", "LoggedOut", session.AccountId);
        }
        await DisconnectAsync(ct);
    }

    /// <summary>
    /// Null without a session. The answer is kept in the session with the time it was verified,
    /// which bounds the offline grace.
    /// </summary>
    public async Task<DorsanorEntitlements?> GetEntitlementsAsync(CancellationToken ct = default)
    {
        if (await sessions.LoadAsync(ct) is not { } session) return null;
        var entitlements = await SendAsync<DorsanorEntitlements>(HttpMethod.Get, "dorsanor/entitlements", null, session, ct);
        await sessions.RefreshIfCurrentAsync(session, current => current with { Entitlements = entitlements, VerifiedAt = DateTimeOffset.UtcNow }, ct);
        return entitlements;
    }

    public async Task<DorsanorEntitlements?> GetAnonymousEntitlementsAsync(CancellationToken ct = default)
        => await SendAsync<DorsanorEntitlements>(HttpMethod.Post, "dorsanor/anonymous/entitlements", await ProofAsync("anonymous", ct), null, ct);

    /// <summary>
    /// Counts one configuration run on the account; the counters returned include it.
    /// </summary>
    public async Task<DorsanorEntitlements> ConsumeConfigurationAsync(CancellationToken ct = default)
    {
        var session = await RequireSessionAsync(ct);
        var entitlements = await SendAsync<DorsanorEntitlements>(HttpMethod.Post, "dorsanor/entitlements/configuration", null, session, ct);
        await sessions.RefreshIfCurrentAsync(session, current => current with { Entitlements = entitlements, VerifiedAt = DateTimeOffset.UtcNow }, ct);
        return entitlements;
    }

    public async Task<DorsanorAnonymousQuotaState> ReserveAnonymousFirmwareAsync(
        IReadOnlyCollection<string> currentSha256s,
        IReadOnlyCollection<string> candidateSha256s,
        CancellationToken ct = default)
        => await SendAsync<DorsanorAnonymousQuotaState>(HttpMethod.Post, "dorsanor/anonymous/firmware",
            new AnonymousFirmwareRequest(await ProofAsync("anonymous", ct), currentSha256s, candidateSha256s), null, ct);

    /// <summary>
    /// The local counters go along, so the server never counts fewer runs than this device has.
    /// </summary>
    public async Task<DorsanorAnonymousQuotaState> ConsumeAnonymousConfigurationAsync(
        int localConfigurationTotal,
        int localConfigurationRecent,
        CancellationToken ct = default)
        => await SendAsync<DorsanorAnonymousQuotaState>(HttpMethod.Post, "dorsanor/anonymous/configuration",
            new AnonymousConfigurationRequest(await ProofAsync("anonymous", ct), localConfigurationTotal, localConfigurationRecent), null, ct);

    /// <summary>
    /// Completes when the server reserved the new hashes for the account; a refusal arrives as
    /// DorsanorServerException.
    /// </summary>
    public Task ReserveAccountFirmwareAsync(
        IReadOnlyCollection<string> currentSha256s,
        IReadOnlyCollection<string> candidateSha256s,
        CancellationToken ct = default)
        => SendSignedInAsync(HttpMethod.Post, "dorsanor/entitlements/firmware", new FirmwareReservation(currentSha256s, candidateSha256s), ct);

    /// <summary>
    /// Asks for the signed local-access lease of this device (and account, when signed in); the
    /// caller verifies it.
    /// </summary>
    public async Task<DorsanorLocalAccessLease> GetLocalAccessLeaseAsync(CancellationToken ct = default)
        => await SendAsync<DorsanorLocalAccessLease>(HttpMethod.Post, "dorsanor/devices/local-access", await ProofAsync("local-access", ct), await sessions.LoadAsync(ct), ct);

    /// <summary>
    /// Asks the server to enable record sync on the account for the given number of devices.
    /// </summary>
    public async Task RequestSyncAsync(int requestedDeviceCount, CancellationToken ct = default)
    {
        var session = await RequireSessionAsync(ct);
        var access = await SendAsync<SyncAccess>(HttpMethod.Post, "dorsanor/sync/request", new SyncRequest(requestedDeviceCount), session, ct);
        await sessions.RefreshIfCurrentAsync(session, current => current with { SyncEnabled = access.SyncEnabled }, ct);
        await states.UpdateAsync(state => state with { AccountId = session.AccountId, ActiveDevices = access.ActiveDevices, AwaitingDevices = access.AwaitingDevices }, ct);
    }

    /// <summary>
    /// Asks for a credential that resets the local access password. The request is bound to this
    /// installation and to a nonce kept on the device, so a credential issued for another request
    /// or device does not redeem here; a new request replaces the one before.
    /// </summary>
    public async Task<DorsanorRecoveryRequestResult> RequestPasswordRecoveryAsync(string email, string locale, CancellationToken ct = default)
    {
        var proof = await ProofAsync("recovery", ct);
        var nonce = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
        var result = await SendAsync<DorsanorRecoveryRequestResult>(HttpMethod.Post, "dorsanor/recovery", new RecoveryRequest(email.Trim(), locale, nonce, proof), null, ct);
        await recoveries.SaveAsync(new DorsanorRecoveryRequestState(result.RequestId, proof.InstallationId, nonce), ct);
        audit.Write("DorsanorRecovery", "Requested", result.RequestId);
        return result;
    }

    public async Task<DorsanorRecoveryStatus> GetPasswordRecoveryStatusAsync(CancellationToken ct = default)
    {
        var request = await recoveries.LoadAsync(ct) ?? throw new DorsanorServerException("DORSANOR_RECOVERY_NOT_FOUND");
        var status = await SendAsync<RecoveryStatusBody>(HttpMethod.Post, RecoveryPath(request) + "/status", await ProofAsync("recovery", ct), null, ct);
        return new DorsanorRecoveryStatus(status.Status, status.Credential ?? "", status.ExpiresAt);
    }

    /// <summary>
    /// True when the credential is signed with the server's recovery key for this device's pending
    /// request and the server takes it as used; the request then ends. A credential that does not
    /// verify gives false and leaves the request pending.
    /// </summary>
    public async Task<bool> RedeemPasswordRecoveryAsync(string credential, CancellationToken ct = default)
    {
        if (await recoveries.LoadAsync(ct) is not { } request) return false;
        credential = credential.Trim();
        if (!RecoveryCredentialVerifier.Verify(credential, request.DeviceId, request.RequestId, request.Nonce, configuration.RecoveryPublicKeyPem))
        {
            audit.Write("DorsanorRecovery", "CredentialRejected", request.RequestId);
            return false;
        }
        using (await SendCoreAsync(HttpMethod.Post, RecoveryPath(request) + "/redeem", JsonContent.Create(new RecoveryRedemption(await ProofAsync("recovery", ct), credential), options: Json), null, ct)) { }
        recoveries.Clear();
        audit.Write("DorsanorRecovery", "Redeemed", request.RequestId);
        return true;
    }

    /// <summary>
    /// Queries answer null, empty or zero without a session; actions need one.
    /// </summary>
    public Task<DorsanorAccountState?> GetAccountAsync(CancellationToken ct = default) => QueryAsync<DorsanorAccountState?>("dorsanor/account", null, ct);

    public Task<DorsanorDeviceRegistry?> GetDevicesAsync(CancellationToken ct = default) => QueryAsync<DorsanorDeviceRegistry?>("dorsanor/devices", null, ct);

    /// <summary>
    /// A null value leaves that setting as it is. A device renames itself; the primary renames any
    /// device and allows or refuses its sync.
    /// </summary>
    public async Task<DorsanorDeviceInfo> UpdateDeviceAsync(string deviceId, string? displayName = null, bool? syncAllowed = null, CancellationToken ct = default)
        => await SendAsync<DorsanorDeviceInfo>(HttpMethod.Patch, DevicePath(deviceId), new DeviceUpdate(displayName?.Trim(), syncAllowed), await RequireSessionAsync(ct), ct);

    /// <summary>
    /// Only the primary blocks a secondary device; the server refuses the blocked device
    /// (DORSANOR_DEVICE_REVOKED) until the primary restores it.
    /// </summary>
    public async Task<DorsanorDeviceInfo> BlockSecondaryAsync(string deviceId, CancellationToken ct = default)
        => await SendAsync<DorsanorDeviceInfo>(HttpMethod.Post, DevicePath(deviceId) + "/block", null, await RequireSessionAsync(ct), ct);

    public async Task<DorsanorDeviceInfo> RestoreSecondaryAsync(string deviceId, CancellationToken ct = default)
        => await SendAsync<DorsanorDeviceInfo>(HttpMethod.Post, DevicePath(deviceId) + "/restore", null, await RequireSessionAsync(ct), ct);

    /// <summary>
    /// Tickets belong to the account, so every device of it sees them.
    /// </summary>
    public Task<IReadOnlyList<DorsanorSupportTicket>> GetTicketsAsync(CancellationToken ct = default) => QueryAsync<IReadOnlyList<DorsanorSupportTicket>>("dorsanor/tickets", [], ct);

    public async Task<DorsanorSupportTicket> CreateTicketAsync(string subject, string message, string locale, CancellationToken ct = default)
        => await SendAsync<DorsanorSupportTicket>(HttpMethod.Post, "dorsanor/tickets", new TicketRequest(subject.Trim(), message, locale), await RequireSessionAsync(ct), ct);

    public async Task<DorsanorSupportTicket> ReplyTicketAsync(string ticketId, string message, CancellationToken ct = default)
        => await SendAsync<DorsanorSupportTicket>(HttpMethod.Post, TicketPath(ticketId) + "/replies", new TicketReply(message), await RequireSessionAsync(ct), ct);

    public Task<DorsanorSupportAttachment> UploadTicketFileAsync(string ticketId, string messageId, string path, CancellationToken ct = default)
        => SendFileAsync<DorsanorSupportAttachment>(TicketPath(ticketId) + "/messages/" + Uri.EscapeDataString(messageId) + "/attachments", path, null, ct);

    public Task DownloadTicketFileAsync(string attachmentId, string destination, CancellationToken ct = default)
        => DownloadFileAsync("dorsanor/tickets/attachments/" + Uri.EscapeDataString(attachmentId), destination, ct);

    /// <summary>
    /// Replies from support the account has not read yet, over all its tickets.
    /// </summary>
    public async Task<int> GetUnreadTicketRepliesAsync(CancellationToken ct = default)
        => (await QueryAsync<UnreadTicketReplyCount?>("dorsanor/tickets/unread", null, ct))?.UnreadCount ?? 0;

    public Task MarkTicketReadAsync(string ticketId, CancellationToken ct = default) => SendSignedInAsync(HttpMethod.Post, TicketPath(ticketId) + "/read", null, ct);

    public Task MarkTicketMessagesReadAsync(string ticketId, IReadOnlyList<string> messageIds, CancellationToken ct = default)
        => SendSignedInAsync(HttpMethod.Post, TicketPath(ticketId) + "/messages/read", new TicketMessageIds(messageIds), ct);

    /// <summary>
    /// The list as last fetched; empty before the first fetch.
    /// </summary>
    public async Task<IReadOnlyList<DorsanorTariff>> GetCachedTariffsAsync(CancellationToken ct = default)
        => await ReadJsonAsync<List<DorsanorTariff>>(paths.DorsanorTariffs, ct) ?? [];

    /// <summary>
    /// Tariffs need no session; the answer is kept for GetCachedTariffsAsync.
    /// </summary>
    public async Task<IReadOnlyList<DorsanorTariff>> GetTariffsAsync(CancellationToken ct = default)
    {
        var tariffs = await SendAsync<List<DorsanorTariff>>(HttpMethod.Get, "dorsanor/tariffs", null, null, ct);
        await WriteJsonAsync(paths.DorsanorTariffs, tariffs, ct);
        return tariffs;
    }

    /// <summary>
    /// The request reaches support as a ticket of the account.
    /// </summary>
    public async Task<DorsanorSupportTicket> RequestTariffAsync(DorsanorTariffRequest request, CancellationToken ct = default)
        => await SendAsync<DorsanorSupportTicket>(HttpMethod.Post, "dorsanor/tariffs/request", request, await RequireSessionAsync(ct), ct);

    /// <summary>
    /// Tells the server the name this device's user goes by in the chat and returns the contacts:
    /// the primary talks with every device that is not blocked, a secondary with the primary.
    /// Without a session the chat is unavailable.
    /// </summary>
    public async Task<DorsanorChatState> GetChatStateAsync(string masterName, CancellationToken ct = default)
        => await sessions.LoadAsync(ct) is { } session
            ? await SendAsync<DorsanorChatState>(HttpMethod.Post, "dorsanor/chat/state", new ChatStateRequest(masterName.Trim()), session, ct)
            : new DorsanorChatState(false, false, string.Empty, [], 0);

    public Task<IReadOnlyList<DorsanorChatMessage>> GetChatMessagesAsync(string contactDeviceId, CancellationToken ct = default)
        => QueryAsync<IReadOnlyList<DorsanorChatMessage>>(ChatPath(contactDeviceId) + "/messages", [], ct);

    public async Task<DorsanorChatMessage> SendChatMessageAsync(string contactDeviceId, string text, CancellationToken ct = default)
        => await SendAsync<DorsanorChatMessage>(HttpMethod.Post, ChatPath(contactDeviceId) + "/messages", new ChatText(text), await RequireSessionAsync(ct), ct);

    public Task<DorsanorChatMessage> SendChatFileAsync(string contactDeviceId, string path, string text, CancellationToken ct = default)
        => SendFileAsync<DorsanorChatMessage>(ChatPath(contactDeviceId) + "/files", path, text, ct);

    public Task DownloadChatFileAsync(string messageId, string destination, CancellationToken ct = default)
        => DownloadFileAsync("dorsanor/chat/files/" + Uri.EscapeDataString(messageId), destination, ct);

    public Task MarkChatReadAsync(string contactDeviceId, CancellationToken ct = default) => SendSignedInAsync(HttpMethod.Post, ChatPath(contactDeviceId) + "/read", null, ct);

    /// <summary>
    /// Deleting and clearing take messages out of this device's view of the conversation; the
    /// other device keeps its own.
    /// </summary>
    public Task DeleteChatMessageAsync(string messageId, CancellationToken ct = default)
        => SendSignedInAsync(HttpMethod.Delete, "dorsanor/chat/messages/" + Uri.EscapeDataString(messageId), null, ct);

    public Task ClearChatAsync(string contactDeviceId, CancellationToken ct = default) => SendSignedInAsync(HttpMethod.Delete, ChatPath(contactDeviceId) + "/messages", null, ct);

    /// <summary>
    /// Reports the library's counts (not its hashes) under this installation's device proof, and
    /// the account when signed in.
    /// </summary>
    public async Task ReportInstallationActivityAsync(CancellationToken ct = default)
    {
        var statistics = await library.InstallationStatisticsAsync(ct, false);
        using var _ = await SendCoreAsync(HttpMethod.Post, "dorsanor/installations/activity",
            JsonContent.Create(new InstallationActivity(await ProofAsync("activity", ct), statistics), options: Json), await sessions.LoadAsync(ct), ct);
    }

    /// <summary>
    /// The key comes from the passphrase and the account, so every device of the account that is
    /// given the same passphrase reads the others' records. A failed first sync clears it again.
    /// </summary>
    public async Task ConnectAsync(string passphrase, CancellationToken ct = default)
    {
        var session = await RequireSessionAsync(ct);
        var key = PortableSyncKey.Derive(passphrase, SHA256.HashData(Encoding.UTF8.GetBytes("DORSANOR server sync key v1\n" + session.AccountId))[..16]);
        try { await keys.SaveAsync(key, ct); }
        finally { CryptographicOperations.ZeroMemory(key); }
        try
        {
            await states.UpdateAsync(state => state with { Pending = true, LocalChangesPending = true }, ct);
            await SyncAsync(true, ct);
        }
        catch { await keys.ClearAsync(CancellationToken.None); throw; }
    }

    /// <summary>
    /// Failures are recorded in the sync state (offline for transport failures) and not thrown,
    /// as the automatic trigger expects.
    /// </summary>
    public Task SyncNowAsync(CancellationToken ct = default) => SyncAsync(false, ct);

    /// <summary>
    /// Clears the key, the queue and the baseline, so a later connect starts from an empty
    /// ancestor; the account session stays.
    /// </summary>
    public async Task DisconnectAsync(CancellationToken ct = default)
    {
        await gate.WaitAsync(ct);
        try
        {
            await keys.ClearAsync(ct);
            File.Delete(paths.ServerSyncQueue);
            File.Delete(paths.ServerSyncBaseline);
            await states.UpdateAsync(state => state with { RemoteRevision = null, Pending = false, Conflict = false, Conflicts = null, LastError = null, Offline = false, RemoteSize = 0 }, ct);
        }
        finally { gate.Release(); }
    }

    private async Task SyncAsync(bool rethrow, CancellationToken ct)
    {
        await gate.WaitAsync(ct);
        try
        {
            await using var _ = await restore.EnterSyncAsync(ct);
            var started = await states.LoadAsync(ct);
            try
            {
                var session = await RequireSessionAsync(ct);
                var key = await keys.LoadAsync(ct) ?? throw new InvalidOperationException("Portable sync key is not configured.");
                SyncOutcome outcome;
                try
                {
                    for (var attempt = 1; ; attempt++)
                    {
                        try { outcome = await CycleAsync(session, started.DeviceId, key, ct); break; }
                        catch (DorsanorServerException e) when (e.Code == "DORSANOR_SYNC_CONFLICT" && attempt < PushAttempts)
                        { audit.Write("ServerSync", "PushRetried", attempt.ToString(System.Globalization.CultureInfo.InvariantCulture)); }
                    }
                }
                finally { CryptographicOperations.ZeroMemory(key); }
                // A conflict keeps the changes pending and pushes nothing until it is resolved.
                if (outcome.Conflicts.Count > 0)
                {
                    await states.UpdateAsync(state => state with { Pending = true, Conflict = true, Conflicts = outcome.Conflicts, LastError = string.Join("; ", outcome.Conflicts.Select(x => x.Reason)), Offline = false }, CancellationToken.None);
                    return;
                }
                // A change committed while the run was under way stays pending for the next run.
                await states.UpdateAsync(state => state with
                {
                    RemoteRevision = outcome.Revision.ToString(System.Globalization.CultureInfo.InvariantCulture),
                    Pending = state.LocalChangeVersion != started.LocalChangeVersion,
                    LocalChangesPending = state.LocalChangeVersion != started.LocalChangeVersion,
                    LastSuccessfulSync = DateTimeOffset.UtcNow,
                    LastError = null, Conflict = false, Conflicts = null, Offline = false,
                    AccountId = session.AccountId, ActiveDevices = outcome.ActiveDevices, AwaitingDevices = outcome.AwaitingDevices
                }, CancellationToken.None);
                reporter?.Invoke(new SyncProgress(1, 1, "complete", outcome.AwaitingDevices));
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch (Exception error)
            {
                // Only transport failures count as offline; the state is saved even when the
                // caller's token is already cancelled.
                var offline = error is HttpRequestException or TimeoutException or TaskCanceledException;
                await states.UpdateAsync(state => state with { Pending = true, LastError = error.Message, Offline = offline }, CancellationToken.None);
                audit.Write("ServerSync", "Failed", error is DorsanorServerException server ? server.Code : error.GetType().Name);
                if (rethrow) throw;
            }
        }
        finally { gate.Release(); }
    }

    /// <summary>
    /// One run: push a queue left by an interrupted run, pull what other devices sent here since
    /// the baseline's revision, merge three ways, fetch missing payloads and apply, then queue,
    /// upload and push this device's changes. The baseline is the dataset as the server holds it
    /// for this device, at the revision of the last pulled change.
    /// </summary>
    private async Task<SyncOutcome> CycleAsync(DorsanorAccountSession session, string deviceId, byte[] key, CancellationToken ct)
    {
        var baseline = await ReadJsonAsync<SyncDataset>(paths.ServerSyncBaseline, ct) ?? DatasetRecords.Empty(deviceId);
        // The queue's change ids make a repeated push harmless; a refused one is dropped, and the
        // diff below finds its changes again in the local data.
        if (await ReadJsonAsync<ServerQueue>(paths.ServerSyncQueue, ct) is { Changes.Count: > 0 } leftover)
        {
            try
            {
                await PushAsync(session, leftover, ct);
                baseline = DatasetRecords.Apply(baseline, Pushed(leftover.Changes, baseline.BaseRevision), key);
                await WriteJsonAsync(paths.ServerSyncBaseline, baseline, ct);
            }
            catch (DorsanorServerException e) when (e.Code == "DORSANOR_SYNC_CONFLICT") { audit.Write("ServerSync", "QueueDropped", e.Code); }
            File.Delete(paths.ServerSyncQueue);
        }
        var pulled = await SendAsync<ServerChanges>(HttpMethod.Get, "dorsanor/sync/changes?after=" + baseline.BaseRevision.ToString(System.Globalization.CultureInfo.InvariantCulture), null, session, ct);
        var remote = DatasetRecords.Apply(baseline, pulled.Changes, key);
        var local = await datasets.ExportAsync(ct) with { LibraryLogos = await logos.ExportAsync(ct) };
        var merge = SyncMerge.ThreeWay(baseline, local, remote);
        if (!merge.Succeeded) return new(remote.BaseRevision, pulled.ActiveDevices, pulled.AwaitingDevices, merge.Conflicts);
        var merged = merge.Dataset;

        // Payloads the local side lacks, matched by SHA-256, are fetched and staged before the
        // apply, which needs every binary an active record names.
        var binaries = merged.Binaries.Where(x => !local.Binaries.Any(y => y.Sha256.Equals(x.Sha256, StringComparison.OrdinalIgnoreCase))).ToArray();
        var missingLogos = await logos.MissingAsync(merged.LibraryLogos, ct);
        var total = binaries.Length + missingLogos.Count;
        var done = 0;
        var staged = new Dictionary<Guid, string>();
        var stagedLogos = new Dictionary<Guid, string>();
        try
        {
            foreach (var binary in binaries)
            {
                using var plaintext = new MemoryStream(await DownloadAsync(session, binary.Sha256, binary.Size, key, ct), false);
                var storageKey = await datasets.StageBinaryAsync(binary, plaintext, ct);
                if (storageKey is not null) staged[binary.BinaryId] = storageKey;
                reporter?.Invoke(new SyncProgress(++done, total, "download", pulled.AwaitingDevices));
            }
            foreach (var logo in missingLogos)
            {
                using var plaintext = new MemoryStream(await DownloadAsync(session, logo.Sha256, logo.Size, key, ct), false);
                stagedLogos[logo.AssetId] = await logos.StageAsync(logo, plaintext, ct);
                reporter?.Invoke(new SyncProgress(++done, total, "download", pulled.AwaitingDevices));
            }
            if (DatasetRecords.HasChanges(local, merged) || stagedLogos.Count > 0)
            {
                await datasets.ApplyAsync(merged, staged, ct);
                await logos.ApplyAsync(merged.LibraryLogos, stagedLogos, ct);
                applied.Publish();
                audit.Write("ServerSync", "Applied", pulled.Changes.Count.ToString(System.Globalization.CultureInfo.InvariantCulture));
            }
        }
        catch { await logos.DiscardAsync(stagedLogos, CancellationToken.None); throw; }

        var changes = DatasetRecords.Diff(remote, merged, remote.BaseRevision, key);
        if (changes.Count > 0)
        {
            // Queue and baseline are written before anything leaves, so an interrupted run resumes
            // with the same change ids against the same ancestor.
            var queue = new ServerQueue(changes);
            await WriteJsonAsync(paths.ServerSyncQueue, queue, ct);
            await WriteJsonAsync(paths.ServerSyncBaseline, remote, ct);
            var uploads = changes.Where(x => x.Operation == "upsert" && x.EntityType is "Binary" or "LibraryLogo").ToArray();
            for (var i = 0; i < uploads.Length; i++)
            {
                if (uploads[i].EntityType == "Binary")
                {
                    var binary = merged.Binaries.Single(x => x.BinaryId.ToString("N") == uploads[i].EntityId);
                    // Binaries this device owns go to the recipients its own records name; others
                    // keep the scope of every record that uses them.
                    var (owned, recipients) = DatasetRecords.RecipientsForOwnedBinary(merged, binary.BinaryId, session.DeviceId);
                    if (!owned) recipients = DatasetRecords.RecipientsForBinary(merged, binary.BinaryId);
                    await UploadAsync(session, binary.Sha256, recipients, stream => datasets.CopyBinaryAsync(binary, stream, ct), key, ct);
                }
                else
                {
                    var logo = merged.LibraryLogos.Single(x => DatasetRecords.LibraryLogoEntityId(x) == uploads[i].EntityId);
                    await UploadAsync(session, logo.Sha256, null, stream => logos.CopyAsync(logo, stream, ct), key, ct);
                }
                reporter?.Invoke(new SyncProgress(i + 1, uploads.Length + 1, "upload", pulled.AwaitingDevices));
            }
            await PushAsync(session, queue, ct);
        }
        await WriteJsonAsync(paths.ServerSyncBaseline, DatasetRecords.Apply(remote, Pushed(changes, remote.BaseRevision), key), ct);
        File.Delete(paths.ServerSyncQueue);
        return new(remote.BaseRevision, pulled.ActiveDevices, pulled.AwaitingDevices, []);
    }

    /// <summary>
    /// Pushed changes as the server now holds them for this device, at the given revision, so the
    /// baseline takes them in without moving past changes not yet pulled.
    /// </summary>
    private static IEnumerable<ServerChange> Pushed(IEnumerable<ServerQueuedChange> changes, long revision)
        => changes.Select(x => new ServerChange(x.EntityType, x.EntityId, x.Operation, revision.ToString(System.Globalization.CultureInfo.InvariantCulture), x.Ciphertext));

    private async Task PushAsync(DorsanorAccountSession session, ServerQueue queue, CancellationToken ct)
    {
        using var _ = await SendCoreAsync(HttpMethod.Post, "dorsanor/sync/changes", JsonContent.Create(queue, options: Json), session, ct);
    }

    /// <summary>
    /// Payloads travel sealed under the sync key (nonce, tag, ciphertext), bound to their
    /// SHA-256; the server stores them by that hash with the devices allowed to fetch them (null
    /// is every device of the account).
    /// </summary>
    private async Task UploadAsync(DorsanorAccountSession session, string sha256, IReadOnlyList<string>? recipients, Func<Stream, Task> copy, byte[] key, CancellationToken ct)
    {
        byte[] plain;
        using (var buffer = new MemoryStream()) { await copy(buffer); plain = buffer.ToArray(); }
        var content = new ByteArrayContent(Seal(plain, sha256, key));
        content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
        CryptographicOperations.ZeroMemory(plain);
        var path = "dorsanor/sync/binaries/" + sha256.ToUpperInvariant();
        if (recipients is not null) path += "?recipients=" + Uri.EscapeDataString(string.Join(',', recipients));
        using var _ = await SendCoreAsync(HttpMethod.Put, path, content, session, ct);
    }

    private async Task<byte[]> DownloadAsync(DorsanorAccountSession session, string sha256, long size, byte[] key, CancellationToken ct)
    {
        using var response = await SendCoreAsync(HttpMethod.Get, "dorsanor/sync/binaries/" + sha256.ToUpperInvariant(), null, session, ct);
        var plain = Open(await response.Content.ReadAsByteArrayAsync(ct), sha256, key);
        // The hash names the payload, so a payload that does not hash to it is refused.
        if (plain.LongLength != size || !Convert.ToHexString(SHA256.HashData(plain)).Equals(sha256, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("A synchronized payload does not match its SHA-256.");
        return plain;
    }

    private static byte[] Seal(byte[] plain, string sha256, byte[] key)
    {
        var nonce = RandomNumberGenerator.GetBytes(12);
        var tag = new byte[16];
        var cipher = new byte[plain.Length];
        using var gcm = new AesGcm(key, 16);
        gcm.Encrypt(nonce, plain, cipher, tag, PayloadContext(sha256));
        return [.. nonce, .. tag, .. cipher];
    }

    private static byte[] Open(byte[] data, string sha256, byte[] key)
    {
        if (data.Length < 28) throw new CryptographicException("A synchronized payload is truncated.");
        var plain = new byte[data.Length - 28];
        using var gcm = new AesGcm(key, 16);
        gcm.Decrypt(data.AsSpan(0, 12), data.AsSpan(28), data.AsSpan(12, 16), plain, PayloadContext(sha256));
        return plain;
    }

    private static byte[] PayloadContext(string sha256) => Encoding.UTF8.GetBytes("DORSANOR-SYNC-PAYLOAD-V1\n" + sha256.ToUpperInvariant());

    /// <summary>
    /// Proves the request comes from the holder of this device's key: the signature covers the
    /// purpose, the key's thumbprint, the installation, the device subject and the time.
    /// </summary>
    private async Task<DeviceProof> ProofAsync(string purpose, CancellationToken ct)
    {
        var key = await deviceKeys.GetOrCreateAsync(ct);
        var installation = (await states.LoadAsync(ct)).DeviceId;
        var subject = AnonymousDeviceIdentity.GetSubjectId();
        var timestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        var signed = Encoding.UTF8.GetBytes($"DORSANOR-DEVICE-PROOF-V1\n{purpose}\n{key.Thumbprint}\n{installation}\n{subject}\n{timestamp}");
        return new DeviceProof(key.Thumbprint, key.PublicKey, installation, subject, timestamp, Convert.ToBase64String(key.Sign(signed)));
    }

    private async Task<T> QueryAsync<T>(string path, T none, CancellationToken ct)
        => await sessions.LoadAsync(ct) is { } session ? await SendAsync<T>(HttpMethod.Get, path, null, session, ct) : none;

    private async Task SendSignedInAsync(HttpMethod method, string path, object? body, CancellationToken ct)
    {
        using var _ = await SendCoreAsync(method, path, body is null ? null : JsonContent.Create(body, body.GetType(), options: Json), await RequireSessionAsync(ct), ct);
    }

    /// <summary>
    /// The file goes as multipart form data: "file" with its name, and "text" when given.
    /// </summary>
    private async Task<T> SendFileAsync<T>(string path, string file, string? text, CancellationToken ct)
    {
        var session = await RequireSessionAsync(ct);
        await using var input = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read);
        using var form = new MultipartFormDataContent();
        if (text is not null) form.Add(new StringContent(text), "text");
        form.Add(new StreamContent(input), "file", Path.GetFileName(file));
        return await SendAsync<T>(HttpMethod.Post, path, form, session, ct);
    }

    /// <summary>
    /// Written beside the destination and moved over it once whole.
    /// </summary>
    private async Task DownloadFileAsync(string path, string destination, CancellationToken ct)
    {
        using var response = await SendCoreAsync(HttpMethod.Get, path, null, await RequireSessionAsync(ct), ct);
        var temporary = destination + ".part";
        try
        {
            await using (var output = new FileStream(temporary, FileMode.Create, FileAccess.Write, FileShare.None))
                await response.Content.CopyToAsync(output, ct);
            File.Move(temporary, destination, true);
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }

    private static string RecoveryPath(DorsanorRecoveryRequestState request) => "dorsanor/recovery/" + Uri.EscapeDataString(request.RequestId);
    private static string DevicePath(string deviceId) => "dorsanor/devices/" + Uri.EscapeDataString(deviceId);
    private static string TicketPath(string ticketId) => "dorsanor/tickets/" + Uri.EscapeDataString(ticketId);
    private static string ChatPath(string contactDeviceId) => "dorsanor/chat/" + Uri.EscapeDataString(contactDeviceId);

    private async Task<DorsanorAccountSession> RequireSessionAsync(CancellationToken ct)
        => await sessions.LoadAsync(ct) ?? throw new DorsanorServerException("DORSANOR_AUTH_REQUIRED");

    private async Task<T> SendAsync<T>(HttpMethod method, string path, object? body, DorsanorAccountSession? session, CancellationToken ct)
    {
        using var response = await SendCoreAsync(method, path, body as HttpContent ?? (body is null ? null : JsonContent.Create(body, body.GetType(), options: Json)), session, ct);
        try { return await response.Content.ReadFromJsonAsync<T>(Json, ct) ?? throw new DorsanorServerException("DORSANOR_SERVER_REQUEST_FAILED"); }
        catch (JsonException) { throw new DorsanorServerException("DORSANOR_SERVER_REQUEST_FAILED"); }
    }

    /// <summary>
    /// A refusal arrives as DorsanorServerException with the server's code ({"code": ...}), or
    /// DORSANOR_SERVER_REQUEST_FAILED when the answer names none. A refused token ends the session
    /// it belonged to; a refused device marks access restricted.
    /// </summary>
    private async Task<HttpResponseMessage> SendCoreAsync(HttpMethod method, string path, HttpContent? content, DorsanorAccountSession? session, CancellationToken ct)
    {
        if (!configuration.IsConfigured) throw new DorsanorServerException("DORSANOR_SERVER_NOT_CONFIGURED");
        using var request = new HttpRequestMessage(method, new Uri(configuration.BaseUri!, path)) { Content = content };
        if (session is not null) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", session.AccessToken);
        var response = await http.SendAsync(request, ct);
        if (response.IsSuccessStatusCode) return response;
        using (response)
        {
            string? code = null;
            try { code = (await response.Content.ReadFromJsonAsync<ServerError>(Json, ct))?.Code; }
            catch (JsonException) { }
            if (string.IsNullOrWhiteSpace(code)) code = response.StatusCode == HttpStatusCode.Unauthorized ? "DORSANOR_AUTH_REQUIRED" : "DORSANOR_SERVER_REQUEST_FAILED";
            if (code is "DORSANOR_DEVICE_REVOKED" or "DORSANOR_DEVICE_SECURITY_BLOCKED" or "DORSANOR_ACCOUNT_SUSPENDED") restricted = true;
            if (code == "DORSANOR_AUTH_REQUIRED" && session is not null) await sessions.ClearIfCurrentAsync(session, CancellationToken.None);
            throw new DorsanorServerException(code);
        }
    }

    private static async Task<T?> ReadJsonAsync<T>(string path, CancellationToken ct) where T : class
    {
        if (!File.Exists(path)) return null;
        await using var input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        return await JsonSerializer.DeserializeAsync<T>(input, Json, ct);
    }

    /// <summary>
    /// Written beside the final name, flushed and moved over it, so a reader finds the old file or
    /// the whole new one.
    /// </summary>
    private static async Task WriteJsonAsync<T>(string path, T value, CancellationToken ct)
    {
        var temporary = path + ".tmp";
        try
        {
            await using (var output = new FileStream(temporary, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                await JsonSerializer.SerializeAsync(output, value, Json, ct);
                output.Flush(true);
            }
            File.Move(temporary, path, true);
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }

    private sealed record SyncOutcome(long Revision, int ActiveDevices, int AwaitingDevices, IReadOnlyList<SyncConflict> Conflicts);
}

/// <summary>The bodies the DORSANOR server reads and answers (JSON, camelCase).</summary>
internal sealed record ServerError(string? Code);
internal sealed record DeviceProof(string Owner, string PublicKey, string InstallationId, string SubjectId, long Timestamp, string Signature);
internal sealed record RegistrationRequest(string Email, string Password, string Locale, bool AdministratorApproval);
internal sealed record VerificationRequest(string Code);
internal sealed record LoginRequest(string Email, string Password, string DeviceName, string ComputerName, DeviceProof Proof);
internal sealed record LoginResponse(string AccessToken, string AccountId, string DeviceId, string Email, string Status, bool SyncEnabled,
    bool PermanentActivation, DateTimeOffset? ActivationExpiresAt, int OfflineGraceHours, bool IsPrimary, DorsanorEntitlements Entitlements,
    bool DeviceKeyBound, bool DeviceSubjectBound);
internal sealed record FirmwareReservation(IReadOnlyCollection<string> CurrentSha256s, IReadOnlyCollection<string> CandidateSha256s);
internal sealed record AnonymousFirmwareRequest(DeviceProof Proof, IReadOnlyCollection<string> CurrentSha256s, IReadOnlyCollection<string> CandidateSha256s);
internal sealed record AnonymousConfigurationRequest(DeviceProof Proof, int LocalConfigurationTotal, int LocalConfigurationRecent);
internal sealed record SyncRequest(int RequestedDeviceCount);
internal sealed record SyncAccess(bool SyncEnabled, int DeviceLimit, int ActiveDevices, int AwaitingDevices);
internal sealed record ServerChanges(IReadOnlyList<ServerChange> Changes, int ActiveDevices, int AwaitingDevices);
internal sealed record RecoveryRequest(string Email, string Locale, string Nonce, DeviceProof Proof);
internal sealed record RecoveryStatusBody(string Status, string? Credential, DateTimeOffset? ExpiresAt);
internal sealed record RecoveryRedemption(DeviceProof Proof, string Credential);
internal sealed record DeviceUpdate(string? DisplayName, bool? SyncAllowed);
internal sealed record TicketRequest(string Subject, string Message, string Locale);
internal sealed record TicketReply(string Message);
internal sealed record TicketMessageIds(IReadOnlyList<string> MessageIds);
internal sealed record ChatStateRequest(string MasterName);
internal sealed record ChatText(string Text);
internal sealed record InstallationActivity(DeviceProof Proof, InstallationLibraryStatistics Statistics);
