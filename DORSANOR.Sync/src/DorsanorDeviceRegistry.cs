/*
 * Holds the known devices and works out which authorized devices the current device may send to,
 * based on its primary role.
 */
namespace DORSANOR.Sync;

public sealed record DorsanorDeviceRegistry(
    string CurrentDeviceId,
    bool IsPrimary,
    int DeviceLimit,
    IReadOnlyList<DorsanorDeviceInfo> Devices)
{
    public int RegisteredCount => Devices.Count;

    /// <summary>
    /// Primary devices target authorized non-primary devices, and non-primary devices target
    /// authorized primaries; the status match is exact and case-sensitive.
    /// </summary>
    public IReadOnlyList<DorsanorDeviceInfo> EligibleRecipients =>
        IsPrimary
            ? Devices.Where(x => !x.IsPrimary && x.AuthorizationStatus == "AUTHORIZED").ToArray()
            : Devices.Where(x => x.IsPrimary && x.AuthorizationStatus == "AUTHORIZED").ToArray();
}
