namespace DORSANOR.Application;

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
