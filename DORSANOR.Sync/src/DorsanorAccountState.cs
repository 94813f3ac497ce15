/*
 * Immutable records hold an account's activation state and its devices' details, compared by
 * value.
 */
using System;

namespace DORSANOR.Sync;
/// <summary>
/// Omitted trailing arguments give null entitlements, device number 0, a device limit of 1 and sync
/// allowed.
/// </summary>
public sealed record DorsanorAccountState(string AccountId, string Email, string Status, bool SyncEnabled, bool PermanentActivation, DateTimeOffset? ActivationExpiresAt, int OfflineGraceHours, string DeviceId, string DeviceName, bool IsPrimary, DorsanorEntitlements? Entitlements = null, int DeviceNumber = 0, int DeviceLimit = 1, bool DeviceSyncAllowed = true);

/// <summary>
/// EnforcementPending is false unless passed.
/// </summary>
public sealed record DorsanorDeviceInfo(string DeviceId, int DeviceNumber, string DisplayName, string ComputerName, bool IsPrimary, bool SyncAllowed, string AuthorizationStatus, string ConnectionStatus, DateTimeOffset CreatedAt, DateTimeOffset LastSeenAt, bool EnforcementPending = false);
