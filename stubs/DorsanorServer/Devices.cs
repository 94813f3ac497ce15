// Stand-in for the DORSANOR server's account and device area (it replaces the real server's
// account state, the device list of an account, renaming a device, allowing or refusing its sync,
// blocking and restoring a secondary device, and the installations' activity reports). It answers
// from the accounts it keeps (Accounts.cs), which refuses a blocked device until the primary
// restores it. An activity report is kept as <data>/installations/<device key thumbprint>.json.
using System.Text.Json;

namespace DORSANOR.Stubs.DorsanorServer;

public sealed record DeviceUpdate(string? DisplayName, bool? SyncAllowed);
public sealed record DeviceInfo(string DeviceId, int DeviceNumber, string DisplayName, string ComputerName, bool IsPrimary, bool SyncAllowed,
    string AuthorizationStatus, string ConnectionStatus, DateTimeOffset CreatedAt, DateTimeOffset LastSeenAt, bool EnforcementPending);
public sealed record LibraryStatistics(long FirmwareRecords, long ProjectRecords, long FirmwareObjects, long UniqueObjects, long Files);
public sealed record InstallationActivity(DeviceProof Proof, LibraryStatistics Statistics);

internal sealed class Devices(string dataDirectory, Accounts accounts)
{
    /// <summary>A device seen within this time counts as online.</summary>
    private static readonly TimeSpan OnlineWindow = TimeSpan.FromMinutes(5);

    public void Map(IEndpointRouteBuilder app)
    {
        app.MapGet("/dorsanor/account", (HttpRequest request) => accounts.SignedIn(request, (account, device) => Results.Json(new
        {
            account.AccountId, account.Email, account.Status, account.SyncEnabled, PermanentActivation = false,
            ActivationExpiresAt = (DateTimeOffset?)null, Accounts.OfflineGraceHours, device.DeviceId, DeviceName = device.DisplayName,
            device.IsPrimary, Entitlements = Accounts.EntitlementsOf(account), DeviceNumber = device.Number,
            DeviceLimit = account.SyncDeviceLimit, DeviceSyncAllowed = device.SyncAllowed
        }, JsonSerializerOptions.Web)));
        var devices = app.MapGroup("/dorsanor/devices");
        devices.MapGet("", (HttpRequest request) => accounts.SignedIn(request, (account, device) => Results.Json(new
        {
            CurrentDeviceId = device.DeviceId, device.IsPrimary, DeviceLimit = account.SyncDeviceLimit, Devices = account.Devices.Select(Info)
        }, JsonSerializerOptions.Web)));
        devices.MapPatch("/{deviceId}", (HttpRequest request, string deviceId, DeviceUpdate body) => Change(request, deviceId, (caller, target) =>
        {
            // A device renames itself; the primary renames any device and decides on its sync.
            if (!caller.IsPrimary && (caller.DeviceId != target.DeviceId || body.SyncAllowed is not null)) return Accounts.Error(403, "DORSANOR_PRIMARY_REQUIRED");
            if (!string.IsNullOrWhiteSpace(body.DisplayName)) target.DisplayName = body.DisplayName.Trim();
            if (body.SyncAllowed is { } allowed) target.SyncAllowed = allowed;
            return null;
        }));
        devices.MapPost("/{deviceId}/block", (HttpRequest request, string deviceId) => Change(request, deviceId, (caller, target) =>
        {
            if (Secondary(caller, target) is { } refused) return refused;
            target.BlockedAt ??= DateTimeOffset.UtcNow;
            return null;
        }));
        devices.MapPost("/{deviceId}/restore", (HttpRequest request, string deviceId) => Change(request, deviceId, (caller, target) =>
        {
            if (Secondary(caller, target) is { } refused) return refused;
            target.BlockedAt = null;
            return null;
        }));
        app.MapPost("/dorsanor/installations/activity", (HttpRequest request, InstallationActivity body) =>
        {
            lock (accounts.Gate)
            {
                if (!Accounts.Verify(body.Proof, "activity")) return Accounts.Error(400, "DORSANOR_DEVICE_PROOF_INVALID");
                // Signed in, the report names the account as well.
                string? accountId = null;
                if (request.Headers.Authorization.Count > 0)
                {
                    if (accounts.Authenticate(request, out var account, out _) is { } refused) return refused;
                    accountId = account.AccountId;
                }
                var folder = Path.Combine(dataDirectory, "installations");
                Directory.CreateDirectory(folder);
                File.WriteAllText(Path.Combine(folder, body.Proof.Owner + ".json"), JsonSerializer.Serialize(new
                {
                    body.Proof.InstallationId, AccountId = accountId, body.Statistics, ReportedAt = DateTimeOffset.UtcNow
                }, JsonSerializerOptions.Web));
                return Results.NoContent();
            }
        });
    }

    /// <summary>
    /// Applies a change to a device of the caller's account and answers the device as it now is,
    /// or the refusal the change gave.
    /// </summary>
    private IResult Change(HttpRequest request, string deviceId, Func<Device, Device, IResult?> apply) => accounts.SignedIn(request, (account, caller) =>
    {
        if (account.Devices.FirstOrDefault(x => x.DeviceId == deviceId) is not { } target) return Accounts.Error(404, "DORSANOR_DEVICE_NOT_FOUND");
        if (apply(caller, target) is { } error) return error;
        accounts.Save(account);
        return Results.Json(Info(target));
    });

    /// <summary>
    /// Only the primary blocks or restores a device, and never itself.
    /// </summary>
    private static IResult? Secondary(Device caller, Device target)
        => !caller.IsPrimary ? Accounts.Error(403, "DORSANOR_PRIMARY_REQUIRED")
            : target.IsPrimary ? Accounts.Error(400, "DORSANOR_DEVICE_IS_PRIMARY")
            : null;

    /// <summary>
    /// A block is pending until the blocked device has called and been refused.
    /// </summary>
    private static DeviceInfo Info(Device device) => new(device.DeviceId, device.Number, device.DisplayName, device.ComputerName, device.IsPrimary,
        device.SyncAllowed, device.BlockedAt is null ? "AUTHORIZED" : "BLOCKED", device.LastSeenAt > DateTimeOffset.UtcNow - OnlineWindow ? "ONLINE" : "OFFLINE",
        device.CreatedAt, device.LastSeenAt, device.BlockedAt is { } blocked && device.LastSeenAt < blocked);
}
