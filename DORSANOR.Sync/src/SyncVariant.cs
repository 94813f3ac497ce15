/*
 * Immutable record for one firmware variant: its identifiers, state and label, plus sync flags,
 * recipient and owner device ids, and an optional archive time.
 */
using System.Text.Json.Serialization;
using DORSANOR.Domain;

namespace DORSANOR.Sync;

public sealed record SyncVariant(Guid VariantId, Guid FirmwareId, Guid BinaryId, Guid ProvenanceId, FirmwareState State, string Label)
{
    public bool PracticallyVerified { get; init; }
    /// <summary>
    /// Stays true unless explicitly set, including when incoming JSON omits it.
    /// </summary>
    public bool SyncEnabled { get; init; } = true;

    public string[] SyncRecipientDeviceIds { get; init; }
    public string? SyncOwnerDeviceId { get; init; }

    /// <summary>
    /// When serializing with System.Text.Json, a null ArchivedAt is left out entirely.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public DateTimeOffset? ArchivedAt { get; init; }
}
