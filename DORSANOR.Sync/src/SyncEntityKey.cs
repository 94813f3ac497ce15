/*
 * Value-type key of entity type and string id; equality compares both parts.
 */
namespace DORSANOR.Sync;

public readonly record struct SyncEntityKey(
    string EntityType,
    string EntityId);
