/*
 * Immutable record holding a recovery status, credential and optional expiry time.
 */
using System;

namespace DORSANOR.Sync;
public sealed record DorsanorRecoveryStatus(string Status, string Credential, DateTimeOffset? ExpiresAt);
