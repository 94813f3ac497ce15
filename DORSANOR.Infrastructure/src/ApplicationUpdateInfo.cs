namespace DORSANOR.Infrastructure;

/// <summary>
/// The signed update manifest the server publishes for one release.
/// </summary>
public sealed record ApplicationUpdateInfo(
    string Version,
    string ReleaseId,
    long Size,
    string Sha256,
    string FileName,
    DateTimeOffset PublishedAt,
    string SignatureAlgorithm,
    string Signature)
{
    /// <summary>
    /// Standard or gap-fill; scope and architectures are not part of the signed text.
    /// </summary>
    public ApplicationUpdateScope UpdateScope { get; init; }
    /// <summary>
    /// Architecture names as DorsanorReleaseArchitecture spells them; an empty list supports none.
    /// </summary>
    public IReadOnlyList<string> Architectures { get; init; } = [];

    public bool SupportsArchitecture(DorsanorReleaseArchitecture architecture)
        => Architectures.Contains(architecture.ToString(), StringComparer.OrdinalIgnoreCase);
}

/// <summary>
/// A downloaded and verified installer in the updates folder.
/// </summary>
public sealed record DownloadedApplicationUpdate(ApplicationUpdateInfo Update, string LauncherPath);

public enum ApplicationUpdateScope { Standard, GapFill }

public enum DorsanorReleaseArchitecture { WindowsX64 }

public enum AppUpdateErrorCode
{
    InvalidTrustedKeys,
    KeyIdMismatch,
    InvalidSignature,
    DowngradePrevented,
    TimestampNotTrusted,
    TimestampOutsideWindow,
    TimestampInvalid,
    AuthorizationRequired,
    DownloadUnauthorized,
    DownloadHashMismatch,
    DownloadSizeMismatch,
    DownloadFailed,
    DownloadRemovalFailed,
    InstallerLaunchFailed
}

/// <summary>
/// An update failure with the reason the bootstrapper maps to its exit code.
/// </summary>
public sealed class AppUpdateException(AppUpdateErrorCode code, string message) : Exception(message)
{
    public AppUpdateErrorCode Code { get; } = code;
}

/// <summary>
/// The manifest the server sent is empty or malformed.
/// </summary>
public sealed class ReleaseValidationException(string message) : Exception(message);

/// <summary>
/// The local state kept to resume a download cannot be used.
/// </summary>
public sealed class ResumeMetadataException(string message) : Exception(message);
