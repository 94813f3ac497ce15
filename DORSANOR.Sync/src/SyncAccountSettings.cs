/*
 * Immutable record of a user's name, workshop, note, UI culture, preference flags and protocol
 * version.
 */
namespace DORSANOR.Sync;

public sealed record SyncAccountSettings(string UserName, string Workshop, string Note, string UiCulture, bool AskExportDestination, bool CheckUpdates, bool AutomaticSync)
{
    public int ProtocolVersion { get; init; }
}
