using System.Collections.Generic;

namespace DORSANOR.Infrastructure
{
    /// <summary>
    /// Optional device lists default to null, so positional construction can omit them;
    /// RevokeUnlisted defaults to false.
    /// </summary>
    internal sealed record ServerQueuedChange(string ChangeId, string EntityType, string EntityId, string Operation, long BaseVersion, string Ciphertext, IReadOnlyList<string>? RecipientDeviceIds = null, IReadOnlyList<string>? RevokedDeviceIds = null, bool RevokeUnlisted = false);
}
