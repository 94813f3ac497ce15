namespace DORSANOR.Application;

/// <summary>
/// None is member zero, so a default ErrorCode means no error; inserting members renumbers later
/// codes.
/// </summary>
public enum ErrorCode
{
    /// <summary>
    /// None marks success; every other value is a failure reason.
    /// </summary>
    None,
    UnsupportedFormat,
    MalformedFile,
    MissingAnalysis,
    ExistingVariant,
    NotFound,
    IoFailure,
    SchemaFailure,
    CapacityExceeded,
    MissingFile,
    ConcurrentChange,
    CorruptDatabase,
    CopyFailure,
    RestoreFailure,
    BackupNotFound,
    InvalidInput,
    ChangedInput,
    AccessFailed,
    VaultFailure,
    PersistenceFailure,
    DestinationExists,
    SettingsFailure,
    MetadataConflict,
    EntitlementRequired,
    FirmwareLimitReached,
    ConfigurationTotalLimit,
    ConfigurationDailyLimit,
    AccountServiceUnavailable,
    AnonymousAccessBlocked,
    DeviceAccessConfirmationRequired,
    DeviceAccessBlocked,
    FilesystemUnsafe,
    PathOutsideVault,
    /// <summary>Protected local state (password, lockout) could not be read or written intact.</summary>
    IntegrityFailure,
    /// <summary>The operation is not available in the current state (e.g. a password already set).</summary>
    Unavailable,
    /// <summary>A stored record the edit must rewrite was not written.</summary>
    ReadOnly,
    // Names other parts use for the codes above; an alias keeps the number of its twin, and
    // ToString may give either name.
    Validation = InvalidInput,
    InvalidRequest = InvalidInput,
    ArtifactUnavailable = NotFound,
    UnknownFirmware = NotFound,
    SourceArtifactNotFound = NotFound,
    ImmutableObjectMissing = MissingFile,
    DatabaseFailure = PersistenceFailure,
    Integrity = SchemaFailure,
    StorageUnavailable = IoFailure,
    Storage = IoFailure,
    ProtectedStorageUnavailable = VaultFailure,
    LocationUnavailable = DestinationExists,
    SourceArtifactConflict = ChangedInput,
    InvalidSettings = SettingsFailure,
    LocalWorkingSetExhausted = EntitlementRequired,
    ConfigurationQuotaExhausted = ConfigurationTotalLimit,
    ConfigurationDailyQuotaExhausted = ConfigurationDailyLimit,
    ServerIntegrityRequired = AccountServiceUnavailable,
    ConnectionRequired = DeviceAccessConfirmationRequired,
    ServerAccessDenied = DeviceAccessBlocked
}

/// <summary>
/// Success is defined solely by Error being None, so a failed outcome may still carry a non-default
/// Value if constructed directly.
/// </summary>
public sealed record Outcome<T>(T Value, ErrorCode Error = ErrorCode.None)
{
    public bool Succeeded => Error == ErrorCode.None;

    /// <summary>
    /// Value is default for failures; callers must check Succeeded before reading it, since
    /// reference types yield null here.
    /// </summary>
    public static Outcome<T> Failure(ErrorCode error) => new(default!, error);
}

/// <summary>
/// The exception message is the enum name, so renaming an ErrorCode member changes the text
/// surfaced to callers.
/// </summary>
public sealed class OperationFailure(ErrorCode code) : Exception(code.ToString())
{
    public ErrorCode Code { get; } = code;
}
