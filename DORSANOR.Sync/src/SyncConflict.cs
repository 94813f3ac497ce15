/*
 * Immutable record tying an entity, by type and Guid, to a reason.
 */
namespace DORSANOR.Sync;
public sealed record SyncConflict(
	string EntityType,
	Guid EntityId,
	string Reason);
