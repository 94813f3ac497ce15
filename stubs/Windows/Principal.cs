// Stand-in for Windows identities: System.Security.Principal.WindowsIdentity, SecurityIdentifier
// and WellKnownSidType, which throw PlatformNotSupportedException off Windows.
// Compiled only into builds that do not run on Windows (see Windows.targets); a Windows build uses
// the framework's types. The current user is the process's effective Unix user, named by the SID
// form S-1-22-1-<uid> that Samba gives Unix users; LocalSystem (S-1-5-18) stands for root.
using System.Runtime.InteropServices;

namespace System.Security.Principal;

/// <summary>
/// The well-known accounts the code names.
/// </summary>
internal enum WellKnownSidType
{
    LocalSystemSid = 22,
}

/// <summary>
/// An account, by its SID string.
/// </summary>
internal sealed class SecurityIdentifier
{
    internal SecurityIdentifier(string value) => Value = value;
    public SecurityIdentifier(WellKnownSidType sidType, SecurityIdentifier? domainSid) => Value = sidType switch
    {
        WellKnownSidType.LocalSystemSid => "S-1-5-18",
        _ => throw new ArgumentOutOfRangeException(nameof(sidType)),
    };

    public string Value { get; }
    public override string ToString() => Value;
}

/// <summary>
/// The user the process runs as.
/// </summary>
internal sealed class WindowsIdentity
{
    private WindowsIdentity(SecurityIdentifier user) => User = user;

    public SecurityIdentifier? User { get; }

    public static WindowsIdentity GetCurrent() => new(new SecurityIdentifier("S-1-22-1-" + geteuid()));

    [DllImport("libc", SetLastError = false)]
    private static extern uint geteuid();
}
