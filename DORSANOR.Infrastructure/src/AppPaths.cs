/*
 * Builds every on-disk location of the application under one root folder and secures that folder
 * tree. Initialize refuses any reparse point on the way to the root. It then creates the root and
 * the objects, keys and updates folders, giving all four the same protected access list for the
 * current user and SYSTEM. ValidateExternal checks a caller-supplied path. It rejects device
 * prefixes, extended-length prefixes and colons past the drive letter, refuses reparse ancestors,
 * and expands short names on both the path and the root so that an 8.3 alias cannot disguise a
 * location inside the root.
 */
using System.Runtime.InteropServices;
using DORSANOR.Application;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;

namespace DORSANOR.Infrastructure;

public sealed class AppPaths
{
    /// <summary>
    /// Always an absolute, normalized path. Every other property is recomputed from it on each
    /// access, and only Objects, Keys and Updates are created as folders by Initialize.
    /// </summary>
    public string Root { get; }
    public string Objects => Path.Combine(Root, "objects");
    public string Keys => Path.Combine(Root, "keys");
    public string Database => Path.Combine(Root, "metadata.sqlite3");
    public string Settings => Path.Combine(Root, "preferences.json");
    public string SyncState => Path.Combine(Root, "sync-state.json");
    public string AuditLog => Path.Combine(Root, "audit.jsonl");
    /// <summary>
    /// Files under Keys get the access rules that Initialize places on that folder, through its
    /// container and object inheritance flags.
    /// </summary>
    public string SyncKey => Path.Combine(Keys, "sync-key.dpapi");
    public string GoogleToken => Path.Combine(Keys, "google-drive-token.dpapi");
    public string LocalAccessPassword => Path.Combine(Keys, "local-access-password.json");
    public string LocalAccessLockout => Path.Combine(Keys, "local-access-lockout.dpapi");
    public string DorsanorAccountSession => Path.Combine(Keys, "dorsanor-account-session.dpapi");
    public string DorsanorDeviceKey => Path.Combine(Keys, "dorsanor-device-key.dpapi");
    public string DorsanorRecoveryRequest => Path.Combine(Keys, "dorsanor-recovery-request.dpapi");
    public string DorsanorAnonymousUsage => Path.Combine(Keys, "dorsanor-anonymous-usage.dpapi");
    public string LocalDeviceAccess => Path.Combine(Keys, "dorsanor-local-device-access.dpapi");
    public string ServerSyncQueue => Path.Combine(Root, "server-sync-queue.json");
    public string ServerSyncBaseline => Path.Combine(Root, "server-sync-baseline.json");
    public string DorsanorTariffs => Path.Combine(Root, "dorsanor-tariffs.json");
    public string Updates => Path.Combine(Root, "updates");
    public string SyncBaseline => Path.Combine(Root, "last-successful-sync.lfvsync");

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern uint GetLongPathName(string shortPath, StringBuilder longPath, uint bufferLength);

    public AppPaths() : this(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SelviRia", "DORSANOR")) { }
    public AppPaths(string root) => Root = Path.GetFullPath(root);

    public void Initialize()
    {
        // The check runs before creation so that CreateDirectory never builds the tree through a
        // junction or symbolic link.
        RejectReparseAncestors(Root);
        Directory.CreateDirectory(Root);
        // Explicit owner ACL: current user plus SYSTEM only, protected from inherited grants.
        var owner = WindowsIdentity.GetCurrent().User ?? throw new OperationFailure(ErrorCode.FilesystemUnsafe);
        var security = new DirectorySecurity();
        // Protection without preserving inheritance drops every rule inherited from the parent
        // folder, leaving only the two explicit grants.
        security.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
        security.SetOwner(owner);
        foreach (var sid in new[] { owner, new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null) })
            security.AddAccessRule(new FileSystemAccessRule(sid, FileSystemRights.FullControl,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.None, AccessControlType.Allow));
        new DirectoryInfo(Root).SetAccessControl(security);
        // Each subfolder is checked for reparse ancestors again before it is created, and the same
        // security object is reused for each one.
        foreach (var directory in new[] { Objects, Keys, Updates }) { RejectReparseAncestors(directory); Directory.CreateDirectory(directory); new DirectoryInfo(directory).SetAccessControl(security); }
    }
    public void ValidateExternal(string path)
    {
        // Fail before path expansion/creation so device names and stream suffixes do not even
        // surface as filesystem errors.
        var full = Path.GetFullPath(path);
        // The colon test starts after the first two characters so a drive prefix passes. "C:\data"
        // is accepted, while "C:\data:stream" is refused. Math.Min keeps the slice in range for
        // very short strings.
        if (full.StartsWith(@"\\?\", StringComparison.Ordinal) || full.StartsWith(@"\\.\", StringComparison.Ordinal) ||
            full.AsSpan(Math.Min(2, full.Length)).Contains(':')) throw new OperationFailure(ErrorCode.PathOutsideVault);
        RejectReparseAncestors(full);
        full = ExpandExistingPath(full);
        var protectedRoot = ExpandExistingPath(Root);
        // Appending the separator keeps a sibling such as "...\DORSANOR2" from matching the root
        // "...\DORSANOR". Case is ignored to match Windows paths.
        if (full.Equals(protectedRoot, StringComparison.OrdinalIgnoreCase) ||
            full.StartsWith(protectedRoot + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new OperationFailure(ErrorCode.PathOutsideVault);
    }

    // Expands short names of the existing part of the path so comparisons see long names.
    private static string ExpandExistingPath(string path)
    {
        // GetLongPathName needs an existing path, so trailing components that do not exist are
        // peeled off onto a stack. They are re-appended in their original order after expansion.
        // If no ancestor exists, GetDirectoryName eventually returns null and the method throws.
        var missing = new Stack<string>();
        var current = path;
        while (!File.Exists(current) && !Directory.Exists(current))
        {
            missing.Push(Path.GetFileName(current));
            current = Path.GetDirectoryName(current) ?? throw new OperationFailure(ErrorCode.FilesystemUnsafe);
        }
        var builder = new StringBuilder(32768);
        var written = GetLongPathName(current, builder, (uint)builder.Capacity);
        // Zero signals failure. A result at or above the capacity is the size the buffer would
        // need, so the expansion is treated as unusable.
        if (written == 0 || written >= builder.Capacity) throw new OperationFailure(ErrorCode.FilesystemUnsafe);
        var expanded = builder.ToString();
        while (missing.Count != 0) expanded = Path.Combine(expanded, missing.Pop());
        return expanded;
    }
    internal static void RejectReparseAncestors(string path)
    {
        var current = Path.GetFullPath(path);
        // Walks from the path itself up to the drive root, where GetDirectoryName returns null and
        // ends the loop. Components that do not exist yet are skipped.
        for (; current is not null; current = Path.GetDirectoryName(current))
            if ((File.Exists(current) || Directory.Exists(current)) &&
                (File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
                throw new OperationFailure(ErrorCode.FilesystemUnsafe);
    }
}
