/*
 * Immutable value holding an owner, account, nonce and denial reason.
 */
namespace DORSANOR.Infrastructure;

internal sealed record LocalAccessDenial(
    string Owner,
    string AccountId,
    string Nonce,
    string Reason);
