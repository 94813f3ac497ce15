using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace DORSANOR.Infrastructure
{
    internal sealed record UnreadTicketReplyCount(int UnreadCount);

    /// <summary>
    /// ObjectHashes is excluded from JSON output by JsonIgnore, so serialized statistics carry only
    /// the five counts.
    /// </summary>
    internal sealed record InstallationLibraryStatistics(long FirmwareRecords, long ProjectRecords, long FirmwareObjects, long UniqueObjects, long Files, [property: JsonIgnore] IReadOnlyList<string>? ObjectHashes = null);
}
