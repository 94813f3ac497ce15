// Stand-in for Windows folder ACLs: System.Security.AccessControl.DirectorySecurity,
// FileSystemAccessRule, FileSystemRights, InheritanceFlags, PropagationFlags, AccessControlType
// and the System.IO.FileSystemAclExtensions.SetAccessControl extension on DirectoryInfo, which
// throw PlatformNotSupportedException off Windows.
// Compiled only into builds that do not run on Windows (see Windows.targets); a Windows build uses
// the framework's types. Applying an ACL sets the folder's Unix mode: the owner's rights become the
// user bits, a protected ACL (no inherited grants) clears the group and other bits, and a grant to
// LocalSystem needs no bits because root passes them. A folder restricted to its owner gets 0700,
// which also closes everything below it, as the inherited ACL does on Windows.
using System.Security.AccessControl;
using System.Security.Principal;

// Compiled only off Windows, so the Unix file mode calls are always supported.
#pragma warning disable CA1416

namespace System.Security.AccessControl
{
    /// <summary>
    /// The rights the code grants.
    /// </summary>
    [Flags]
    internal enum FileSystemRights
    {
        FullControl = 0x1F01FF,
    }

    /// <summary>
    /// Which children take the rule over.
    /// </summary>
    [Flags]
    internal enum InheritanceFlags
    {
        ContainerInherit = 1,
        ObjectInherit = 2,
    }

    /// <summary>
    /// How the rule passes to children.
    /// </summary>
    [Flags]
    internal enum PropagationFlags
    {
        None = 0,
    }

    /// <summary>
    /// Whether a rule grants or refuses.
    /// </summary>
    internal enum AccessControlType
    {
        Allow = 0,
    }

    /// <summary>
    /// One grant of rights to an account.
    /// </summary>
    internal sealed class FileSystemAccessRule(SecurityIdentifier identity, FileSystemRights fileSystemRights,
        InheritanceFlags inheritanceFlags, PropagationFlags propagationFlags, AccessControlType type)
    {
        public SecurityIdentifier IdentityReference { get; } = identity;
        public FileSystemRights FileSystemRights { get; } = fileSystemRights;
        public InheritanceFlags InheritanceFlags { get; } = inheritanceFlags;
        public PropagationFlags PropagationFlags { get; } = propagationFlags;
        public AccessControlType AccessControlType { get; } = type;
    }

    /// <summary>
    /// The owner, inheritance protection and rules to apply to a folder.
    /// </summary>
    internal sealed class DirectorySecurity
    {
        private readonly List<FileSystemAccessRule> rules = [];

        internal bool AreAccessRulesProtected { get; private set; }
        internal SecurityIdentifier? Owner { get; private set; }
        internal IReadOnlyList<FileSystemAccessRule> Rules => rules;

        public void SetAccessRuleProtection(bool isProtected, bool preserveInheritance) => AreAccessRulesProtected = isProtected;
        public void SetOwner(SecurityIdentifier identity) => Owner = identity;
        public void AddAccessRule(FileSystemAccessRule rule) => rules.Add(rule);
    }
}

namespace System.IO
{
    /// <summary>
    /// Applies an ACL to a folder as its Unix mode.
    /// </summary>
    internal static class FileSystemAclExtensions
    {
        private const string LocalSystem = "S-1-5-18";

        public static void SetAccessControl(this DirectoryInfo directoryInfo, DirectorySecurity directorySecurity)
        {
            var user = WindowsIdentity.GetCurrent().User!.Value;
            // A Unix folder keeps the owner that created it: another owner cannot be given away.
            if (directorySecurity.Owner is { } owner && owner.Value != user)
                throw new UnauthorizedAccessException($"Cannot make {owner.Value} the owner of '{directoryInfo.FullName}'.");
            var mode = AccessControlMode(directorySecurity, user);
            if (!directorySecurity.AreAccessRulesProtected)
                mode |= File.GetUnixFileMode(directoryInfo.FullName) & ~(UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            File.SetUnixFileMode(directoryInfo.FullName, mode);
        }

        private static UnixFileMode AccessControlMode(DirectorySecurity security, string user)
        {
            var mode = UnixFileMode.None;
            foreach (var rule in security.Rules)
            {
                if (rule.IdentityReference.Value == LocalSystem) continue;
                if (rule.IdentityReference.Value != user)
                    throw new PlatformNotSupportedException($"A Unix mode cannot grant {rule.IdentityReference.Value} access.");
                if ((rule.FileSystemRights & FileSystemRights.FullControl) == FileSystemRights.FullControl)
                    mode |= UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute;
            }
            return mode;
        }
    }
}
