/*
 * Immutable snapshot of one device's sync status; every field but DeviceId has a default, so
 * callers set only what they know.
 */
namespace DORSANOR.Sync;
public sealed record SyncState(
	string DeviceId,
	string? RemoteRevision = null,
	bool Pending = false,
	DateTimeOffset? LastSuccessfulSync = null,
	string? LastError = null,
	bool Conflict = false,
	bool Offline = false,
	long RemoteSize = 0,
	int AwaitingDevices = 0,
	int ActiveDevices = 0,
	string? AccountId = null,
	bool? LocalChangesPending = null,
	IReadOnlyList<SyncConflict>? Conflicts = null,
	long LocalChangeVersion = 0)
{
	/// <summary>
	/// Outside the positional parameters, so it is set only by initializer or with-expression.
	/// </summary>
	public int SourceBackfillProtocol { get; init; } = 0;
}
