/*
 * Holds a lease with received and observed times, an uptime value, and optional expiry and denial
 * fields.
 */
using System;
using DORSANOR.Sync;

namespace DORSANOR.Infrastructure;

internal sealed record LocalAccessCache(
    DorsanorLocalAccessLease Lease,
    DateTimeOffset ReceivedAt,
    DateTimeOffset ObservedAt,
    long Uptime,
    bool Expired = false,
    string? AcknowledgedDenial = null);
