using System.Collections.Generic;

namespace DORSANOR.Infrastructure
{
    /// <summary>
    /// Version and BaseVersion are strings here, unlike the long BaseVersion when queuing;
    /// BaseVersion defaults to "0", DeviceId to empty.
    /// </summary>
    internal sealed record ServerChange(string EntityType, string EntityId, string Operation, string Version, string Ciphertext, string DeviceId = "", string BaseVersion = "0");

    internal sealed record ServerQueue(IReadOnlyList<ServerQueuedChange> Changes);
}
