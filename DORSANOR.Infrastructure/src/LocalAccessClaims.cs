/*
 * Holds local access claim fields: identities, issue and expiry times, an allow decision with its
 * reason, and entitlements.
 */
using System;
using DORSANOR.Sync;

namespace DORSANOR.Infrastructure;

/// <summary>
/// The two trailing entitlement fields are optional and default to null.
/// </summary>
internal sealed record LocalAccessClaims(
    string Purpose,
    string Owner,
    string InstallationId,
    string SubjectId,
    string AccountId,
    DateTimeOffset IssuedAt,
    DateTimeOffset ExpiresAt,
    bool Allowed,
    string Reason,
    DorsanorEntitlements Entitlements,
    DateTimeOffset? EntitlementsExpireAt = null,
    DorsanorEntitlements? ExpiredEntitlements = null);
