using DORSANOR.Domain;

namespace DORSANOR.Application;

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
    InvalidInput
}
