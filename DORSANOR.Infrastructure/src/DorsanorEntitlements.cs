/*
 * Decides whether a DORSANOR feature may be used, and counts configuration runs and firmware
 * capacity against limits. Each public check first refreshes device access through the
 * device-access store. It then asks the sync server for signed-in or anonymous entitlements, and
 * falls back to cached device claims or the session's offline grace when the server cannot be
 * reached. Anonymous configuration runs are also counted in a per-user DPAPI-protected file, which
 * LoadUsageAsync reads and SaveUsageAsync rewrites. The localAccess field holds the last resolved
 * device claims and is shared by the refresh, the offline fallbacks and the revocation handlers,
 * which clear it.
 */
using System.Security.Cryptography;
using System.Text.Json;
using DORSANOR.Application;
using DORSANOR.Sync;

namespace DORSANOR.Infrastructure;

/// <summary>
/// Stored shape of the anonymous usage file: a running total of configuration runs plus the
/// timestamps of recent runs. Each save keeps only timestamps from the last 24 hours.
/// </summary>
internal sealed record AnonymousUsage(
    int ConfigurationTotal,
    IReadOnlyList<DateTimeOffset> ConfigurationEvents);

/// <summary>
/// The gate and localAccess belong to the instance, so configuration runs are serialized only among
/// calls on the same instance.
/// </summary>
internal sealed class DorsanorFeatureAccess : IDorsanorFeatureAccess
{
    /// <summary>
    /// Optional DPAPI entropy. Protect and Unprotect must get the same bytes, or an existing usage
    /// file fails to unprotect and is treated as tampered.
    /// </summary>
    private static readonly byte[] Entropy = "DORSANOR.Anonymous.Usage.v1"u8.ToArray();
    /// <summary>
    /// Local limits used without a session: 400 configuration runs in total and 2 in any rolling 24
    /// hours. The firmware limit goes into every decision that is not built from server
    /// entitlements.
    /// </summary>
    private const int AnonymousFirmwareLimit = 1000;
    private const int AnonymousConfigurationTotal = 400;
    private const int AnonymousConfigurationDaily = 2;
    private AppPaths paths;
    private DorsanorAccountSessionStore sessions;
    private ISyncControl sync;
    private IAuditLog audit;
    private ISourceArtifactStore sourceArtifacts;
    private LocalDeviceAccessStore deviceAccess;
    /// <summary>
    /// Single-slot semaphore held across all of ConsumeConfigurationAsync, so a check and its count
    /// happen as one step.
    /// </summary>
    private readonly SemaphoreSlim gate = new(1, 1);
    /// <summary>
    /// Last claims from the device-access store. It is null before any resolve and after a
    /// revocation, and the offline fallbacks then deny.
    /// </summary>
    private LocalAccessClaims? localAccess;

    public DorsanorFeatureAccess(
        AppPaths paths,
        DorsanorAccountSessionStore sessions,
        ISyncControl sync,
        IAuditLog audit,
        ISourceArtifactStore? sourceArtifacts = null,
        LocalDeviceAccessStore? deviceAccess = null)
    {
        this.paths = paths;
        this.sessions = sessions;
        this.sync = sync;
        this.audit = audit;
        // Both optional dependencies may be null, and each later use checks for null. Without
        // deviceAccess, refresh allows and offline entitlements come from the session's grace
        // window.
        this.sourceArtifacts = sourceArtifacts!;
        this.deviceAccess = deviceAccess!;
    }

    /// <summary>
    /// Maps the device-access result to a decision. No store allows. No claims means a connection
    /// is required. A refusal becomes ConnectionRequired for the two auth-required reasons and
    /// ServerAccessDenied for any other. The claims stay in localAccess for the offline fallbacks.
    /// </summary>
    public async Task<DorsanorFeatureDecision> RefreshDeviceAccessAsync(
        bool force = false,
        CancellationToken ct = default)
    {
        if (deviceAccess is null)
            return new DorsanorFeatureDecision(true, ErrorCode.None, AnonymousFirmwareLimit);
        localAccess = await deviceAccess.ResolveAsync(sync, force, ct);
        return localAccess is null
            ? new DorsanorFeatureDecision(false, ErrorCode.ConnectionRequired, AnonymousFirmwareLimit)
            : localAccess.Allowed
                ? new DorsanorFeatureDecision(true, ErrorCode.None, AnonymousFirmwareLimit)
                : new DorsanorFeatureDecision(
                    false,
                    localAccess.Reason is "DORSANOR_AUTH_REQUIRED" or "DORSANOR_ANONYMOUS_AUTH_REQUIRED"
                        ? ErrorCode.ConnectionRequired
                        : ErrorCode.ServerAccessDenied,
                    AnonymousFirmwareLimit);
    }

    /// <summary>
    /// Device access gates every feature, and Logout needs nothing beyond it. A revoked or blocked
    /// device or a suspended account drops the cached claims, so the next refresh must resolve them
    /// again.
    /// </summary>
    public async Task<DorsanorFeatureDecision> CheckAsync(DorsanorFeature feature, CancellationToken ct = default)
    {
        var current = await RefreshDeviceAccessAsync(false, ct);
        if (!current.Allowed || feature == DorsanorFeature.Logout)
            return current;
        try { return await CheckFeatureAsync(feature, ct); }
        catch (DorsanorServerException ex) when (ex.Code is "DORSANOR_DEVICE_REVOKED" or "DORSANOR_DEVICE_SECURITY_BLOCKED" or "DORSANOR_ACCOUNT_SUSPENDED")
        {
            if (deviceAccess is not null) await deviceAccess.InvalidateAsync(ct);
            localAccess = null;
            return new DorsanorFeatureDecision(
                false, ErrorCode.ServerAccessDenied, AnonymousFirmwareLimit);
        }
    }

    /// <summary>
    /// Checks Configuration and then counts one run, under the gate so two runs cannot both take
    /// the last allowance. A signed-in run is counted by the server; an anonymous run is counted
    /// in the local counter and, with a server, by the server as well. A run the server cannot
    /// count is refused.
    /// </summary>
    public async Task<DorsanorFeatureDecision> ConsumeConfigurationAsync(CancellationToken ct = default)
    {
        await gate.WaitAsync(ct);
        try
        {
            var decision = await CheckAsync(DorsanorFeature.Configuration, ct);
            if (!decision.Allowed) return decision;
            // The server's counters include this run, so a count past a limit refuses it.
            DorsanorFeatureDecision Counted(int? total, int usedTotal, int? daily, int used24h) =>
                total is { } limit && usedTotal > limit ? new(false, ErrorCode.ConfigurationQuotaExhausted, decision.FirmwareLimit)
                : daily is { } dailyLimit && used24h > dailyLimit ? new(false, ErrorCode.ConfigurationDailyQuotaExhausted, decision.FirmwareLimit)
                : decision;
            try
            {
                // Signed-in runs are counted only by the server; the local file is left untouched.
                if (await sessions.LoadAsync(ct) is not null)
                {
                    var entitlements = await sync.ConsumeConfigurationAsync(ct);
                    return Counted(entitlements.ConfigurationLimitTotal, entitlements.ConfigurationUsedTotal, entitlements.ConfigurationLimit24h, entitlements.ConfigurationUsed24h);
                }
                var usage = await LoadUsageAsync(ct);
                var now = DateTimeOffset.UtcNow;
                // Keeps only events inside the rolling 24-hour window. For example, with events
                // 30h and 2h ago, recent holds just the 2h one, and the saved list becomes that
                // one plus now.
                var recent = usage.ConfigurationEvents.Where(x => x > now.AddHours(-24)).ToArray();
                if (sync.IsConfigured)
                {
                    // The server receives the local counts. A refusal returns before the local
                    // file is written, so a refused run is not counted locally.
                    var quota = await sync.ConsumeAnonymousConfigurationAsync(usage.ConfigurationTotal, recent.Length, ct);
                    var counted = Counted(quota.ConfigurationLimitTotal, quota.ConfigurationUsedTotal, quota.ConfigurationLimit24h, quota.ConfigurationUsed24h);
                    if (!counted.Allowed) return counted;
                }
                // Anonymous runs are kept in the local counter, which the server is told of as
                // well; events older than 24 hours are dropped.
                await SaveUsageAsync(new AnonymousUsage(usage.ConfigurationTotal + 1, [.. recent, now]), ct);
                return decision;
            }
            catch (Exception ex) when (ex is DorsanorServerException or HttpRequestException or TaskCanceledException)
            {
                // A network failure, timeout, cancellation or server error while counting refuses
                // the run, so no run goes ahead uncounted. An OperationFailure from a tampered
                // usage file is not caught here and propagates.
                audit.Write("Configuration", "NotCounted", ex.GetType().Name);
                return new DorsanorFeatureDecision(false, ErrorCode.ConnectionRequired, decision.FirmwareLimit);
            }
        }
        finally { gate.Release(); }
    }

    /// <summary>
    /// Refuses with FirmwareLimitReached when the candidates would take the library, firmware and
    /// source artifacts together, past the firmware limit. New hashes are then reserved on the
    /// server; an unreachable server leaves the local limit as the check.
    /// </summary>
    public async Task EnsureFirmwareCapacityAsync(
        IReadOnlyCollection<string> currentSha256s,
        IReadOnlyCollection<string> candidateSha256s,
        CancellationToken ct = default)
    {
        // The held set is the caller's hashes plus the stored source-artifact hashes, compared
        // case-insensitively.
        var decision = await CheckAsync(DorsanorFeature.Firmware, ct);
        if (!decision.Allowed) throw new OperationFailure(decision.Error);
        var current = currentSha256s.ToHashSet(StringComparer.OrdinalIgnoreCase);
        if (sourceArtifacts is not null) current.UnionWith(await sourceArtifacts.ListHashesAsync(ct));
        // Counts distinct candidates not yet held. For example, current {a,b} and candidates
        // {B,c,c} give added = 1: B matches b, and c counts once.
        var added = candidateSha256s.Where(x => !current.Contains(x)).Distinct(StringComparer.OrdinalIgnoreCase).Count();
        // Hashes already stored take no new place, so they pass even at the limit.
        if (added == 0) return;
        // With limit 1000, 999 held and 2 new, 1001 > 1000 refuses. A null limit skips the local
        // check.
        if (decision.FirmwareLimit is { } limit && current.Count + added > limit)
            throw new OperationFailure(ErrorCode.FirmwareLimitReached);
        // Without a configured server, the local check is the only one.
        if (!sync.IsConfigured) return;
        try
        {
            // Account reservations refuse by throwing from the server. Anonymous reservations
            // return usage, which is compared with the server's limit here.
            if (await sessions.LoadAsync(ct) is not null)
                await sync.ReserveAccountFirmwareAsync(current, candidateSha256s, ct);
            else if (await sync.ReserveAnonymousFirmwareAsync(current, candidateSha256s, ct) is { FirmwareLimit: { } serverLimit } quota && quota.FirmwareUsed > serverLimit)
                throw new OperationFailure(ErrorCode.FirmwareLimitReached);
        }
        catch (DorsanorServerException ex)
        {
            // A server refusal of any code surfaces as ServerAccessDenied.
            audit.Write("FirmwareCapacity", "Refused", ex.Code);
            throw new OperationFailure(ErrorCode.ServerAccessDenied);
        }
        catch (Exception ex) when (ex is HttpRequestException || ex is TaskCanceledException && !ct.IsCancellationRequested)
        {
            // An unreachable server, or a timeout the caller did not request, only defers the
            // reservation and leaves the local check standing. A cancellation by the caller
            // propagates.
            audit.Write("FirmwareCapacity", "ReservationDeferred", ex.GetType().Name);
        }
    }

    /// <summary>
    /// Decides one feature after device access has passed. Without a session it asks for anonymous
    /// entitlements when a server is configured, and otherwise applies local rules. With a session
    /// it uses account entitlements, with an offline fallback.
    /// </summary>
    private async Task<DorsanorFeatureDecision> CheckFeatureAsync(DorsanorFeature feature, CancellationToken ct)
    {
        var session = await sessions.LoadAsync(ct);
        if (session is null)
        {
            if (sync.IsConfigured)
            {
                try
                {
                    var effective = await sync.GetAnonymousEntitlementsAsync(ct);
                    // A sign-in may finish while the anonymous request is in flight. In that case
                    // the check restarts through CheckAsync as a signed-in one.
                    if (await sessions.LoadAsync(ct) is not null)
                        return await CheckAsync(feature, ct);
                    if (effective is null)
                        return new DorsanorFeatureDecision(false, ErrorCode.ServerIntegrityRequired, AnonymousFirmwareLimit);
                    if (feature == DorsanorFeature.Configuration && effective.Configuration)
                    {
                        // Uses >= because these counters exclude the run about to happen. For
                        // example, with limit 2 and used 2, the run is refused. The post-count
                        // check in ConsumeConfigurationAsync uses > instead.
                        if (effective.ConfigurationLimitTotal is { } total && effective.ConfigurationUsedTotal >= total)
                            return new DorsanorFeatureDecision(false, ErrorCode.ConfigurationQuotaExhausted, AnonymousFirmwareLimit);
                        if (effective.ConfigurationLimit24h is { } daily && effective.ConfigurationUsed24h >= daily)
                            return new DorsanorFeatureDecision(false, ErrorCode.ConfigurationDailyQuotaExhausted, AnonymousFirmwareLimit);
                    }
                    return Decision(feature, effective);
                }
                catch (DorsanorServerException ex) when (ex.Code is "DORSANOR_ANONYMOUS_ACCESS_BLOCKED"
                    or "DORSANOR_DEVICE_REVOKED" or "DORSANOR_DEVICE_SECURITY_BLOCKED")
                {
                    // Blocking or revocation clears the cached claims. The error code depends on
                    // whether a device-access store is in use.
                    if (deviceAccess is not null) await deviceAccess.InvalidateAsync(ct);
                    localAccess = null;
                    return new DorsanorFeatureDecision(
                        false,
                        deviceAccess is null ? ErrorCode.AnonymousAccessBlocked : ErrorCode.ServerAccessDenied,
                        AnonymousFirmwareLimit);
                }
                catch (Exception ex) when (ex is DorsanorServerException or HttpRequestException or TaskCanceledException)
                {
                    // On other server or network failures, the last allowed device claims serve as
                    // entitlements; without them the feature is refused.
                    return localAccess?.Allowed == true
                        ? Decision(feature, localAccess.Entitlements)
                        : new DorsanorFeatureDecision(false, ErrorCode.ServerIntegrityRequired, AnonymousFirmwareLimit);
                }
            }
            // No server configured: firmware, workshop, export and backup are allowed,
            // configuration is allowed within the local quotas, and any other feature is refused.
            if (feature == DorsanorFeature.Firmware)
                return new DorsanorFeatureDecision(true, ErrorCode.LocalWorkingSetExhausted, AnonymousFirmwareLimit);
            if (feature is DorsanorFeature.Workshop or DorsanorFeature.Export or DorsanorFeature.Backup)
                return new DorsanorFeatureDecision(true, ErrorCode.LocalWorkingSetExhausted, AnonymousFirmwareLimit);
            if (feature != DorsanorFeature.Configuration)
                return new DorsanorFeatureDecision(false, ErrorCode.LocalWorkingSetExhausted, AnonymousFirmwareLimit);
            var usage = await LoadUsageAsync(ct);
            var dailyUsed = usage.ConfigurationEvents.Count(x => x > DateTimeOffset.UtcNow.AddHours(-24));
            // For example, a total of 400 refuses from then on, while a total of 10 with 2 runs in
            // the last 24 hours refuses until the older run ages out.
            if (usage.ConfigurationTotal >= AnonymousConfigurationTotal)
                return new DorsanorFeatureDecision(false, ErrorCode.ConfigurationQuotaExhausted, AnonymousFirmwareLimit);
            if (dailyUsed >= AnonymousConfigurationDaily)
                return new DorsanorFeatureDecision(false, ErrorCode.ConfigurationDailyQuotaExhausted, AnonymousFirmwareLimit);
            return new DorsanorFeatureDecision(true, ErrorCode.LocalWorkingSetExhausted, AnonymousFirmwareLimit);
        }
        var entitlements = await ResolveEntitlementsAsync(session, ct);
        // Null means the online call failed and no offline entitlements were available or the
        // grace had run out.
        if (entitlements is null)
            return new DorsanorFeatureDecision(false, ErrorCode.LocalWorkingSetExhausted, AnonymousFirmwareLimit);
        return Decision(feature, entitlements);
    }

    /// <summary>
    /// Maps a feature to its entitlement flag. Firmware passes here because its cap travels in
    /// FirmwareLimit. Any feature not listed is refused.
    /// </summary>
    private static DorsanorFeatureDecision Decision(DorsanorFeature feature, DorsanorEntitlements entitlements)
    {
        var allowed = feature switch
        {
            DorsanorFeature.Chat => entitlements.Chat,
            DorsanorFeature.Workshop => entitlements.Workshop,
            DorsanorFeature.Export => entitlements.Export,
            DorsanorFeature.Sync => entitlements.Sync,
            DorsanorFeature.Backup => entitlements.Backup,
            DorsanorFeature.Print => entitlements.Print,
            DorsanorFeature.Configuration => entitlements.Configuration,
            DorsanorFeature.Firmware => true,
            _ => false
        };
        return new DorsanorFeatureDecision(
            allowed,
            allowed ? ErrorCode.None : ErrorCode.LocalWorkingSetExhausted,
            entitlements.FirmwareLimit);
    }

    /// <summary>
    /// Network failures, timeouts and the generic request-failed server code fall back to offline
    /// entitlements. Other server codes propagate to the caller.
    /// </summary>
    private async Task<DorsanorEntitlements?> ResolveEntitlementsAsync(DorsanorAccountSession session, CancellationToken ct)
    {
        try { return await sync.GetEntitlementsAsync(ct); }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            return OfflineEntitlements(session);
        }
        catch (DorsanorServerException ex) when (ex.Code == "DORSANOR_SERVER_REQUEST_FAILED")
        {
            return OfflineEntitlements(session);
        }
    }

    /// <summary>
    /// With a device-access store, only allowed claims for the same account count. Otherwise
    /// session entitlements last until the earlier of VerifiedAt plus the grace hours (a negative
    /// value counts as zero) and the activation expiry. For example, verified at 10:00 with 72
    /// grace hours and activation ending at 10:00 the next day gives the next day's 10:00.
    /// </summary>
    private DorsanorEntitlements? OfflineEntitlements(DorsanorAccountSession session)
    {
        if (deviceAccess is not null)
        {
            return localAccess?.Allowed == true && localAccess.AccountId == session.AccountId
                ? localAccess.Entitlements
                : null;
        }
        var hardLimit = session.VerifiedAt.AddHours(Math.Max(0, session.OfflineGraceHours));
        if (session.ActivationExpiresAt is { } activationExpires && activationExpires < hardLimit)
            hardLimit = activationExpires;
        if (session.Entitlements is not null && DateTimeOffset.UtcNow <= hardLimit)
        {
            audit.Write("Entitlements", "OfflineGrace", hardLimit.ToString("O"));
            return session.Entitlements;
        }
        audit.Write("Entitlements", "OfflineGraceExpired", hardLimit.ToString("O"));
        return null;
    }

    /// <summary>
    /// A missing file means no usage yet. A file that fails to unprotect, or that deserializes to
    /// null, is treated as tampered and refuses configuration. Both buffers are zeroed afterwards.
    /// </summary>
    private async Task<AnonymousUsage> LoadUsageAsync(CancellationToken ct)
    {
        if (!File.Exists(paths.DorsanorAnonymousUsage))
            return new AnonymousUsage(0, Array.Empty<DateTimeOffset>());
        var cipher = await File.ReadAllBytesAsync(paths.DorsanorAnonymousUsage, ct);
        try
        {
            var clear = ProtectedData.Unprotect(cipher, Entropy, DataProtectionScope.CurrentUser);
            try
            {
                return JsonSerializer.Deserialize<AnonymousUsage>(clear)
                    ?? throw new CryptographicException();
            }
            finally { CryptographicOperations.ZeroMemory(clear); }
        }
        catch (CryptographicException)
        {
            audit.Write("AnonymousUsage", "TamperDetected");
            throw new OperationFailure(ErrorCode.ConfigurationQuotaExhausted);
        }
        finally { CryptographicOperations.ZeroMemory(cipher); }
    }

    /// <summary>
    /// Writes to a .new file and then moves it over the real one, so an interrupted write leaves
    /// the previous counts in place. The finally deletes any leftover temporary file.
    /// </summary>
    private async Task SaveUsageAsync(AnonymousUsage usage, CancellationToken ct)
    {
        var clear = JsonSerializer.SerializeToUtf8Bytes(usage);
        var temporary = paths.DorsanorAnonymousUsage + ".new";
        try
        {
            var encrypted = ProtectedData.Protect(clear, Entropy, DataProtectionScope.CurrentUser);
            try
            {
                await File.WriteAllBytesAsync(temporary, encrypted, ct);
                File.Move(temporary, paths.DorsanorAnonymousUsage, true);
            }
            finally { CryptographicOperations.ZeroMemory(encrypted); }
        }
        finally
        {
            CryptographicOperations.ZeroMemory(clear);
            if (File.Exists(temporary)) File.Delete(temporary);
        }
    }
}
