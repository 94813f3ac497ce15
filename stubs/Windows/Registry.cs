// Stand-in for the Windows Registry (Microsoft.Win32.Registry / RegistryKey), compiled in only when the
// build is not on Windows. Keys are folders and values are files under $HOME/.registry: the value
// "InstallLocation" of HKEY_CURRENT_USER\Software\X is the text of the file
// $HOME/.registry/HKEY_CURRENT_USER/Software/X/InstallLocation. A run or a test sets values by writing
// those files. Registry views are one and the same on Linux. Read-only: the project only reads.
namespace Microsoft.Win32;

internal sealed class RegistryKey : IDisposable
{
    private readonly string _folder;
    private RegistryKey(string folder) => _folder = folder;

    private static string Root => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".registry");

    private static string HiveName(RegistryHive hive) => hive switch
    {
        RegistryHive.LocalMachine => "HKEY_LOCAL_MACHINE",
        RegistryHive.CurrentUser => "HKEY_CURRENT_USER",
        RegistryHive.ClassesRoot => "HKEY_CLASSES_ROOT",
        RegistryHive.Users => "HKEY_USERS",
        _ => hive.ToString()
    };

    internal static RegistryKey ForPath(string name) => new(Path.Combine(Root, Path.Combine(name.Split('\\', StringSplitOptions.RemoveEmptyEntries))));

    public static RegistryKey OpenBaseKey(RegistryHive hive, RegistryView view) => ForPath(HiveName(hive));

    public RegistryKey? OpenSubKey(string name)
    {
        var folder = Path.Combine(_folder, Path.Combine(name.Split('\\', StringSplitOptions.RemoveEmptyEntries)));
        return Directory.Exists(folder) ? new RegistryKey(folder) : null;
    }

    public object? GetValue(string? name) => GetValue(name, null);

    public object? GetValue(string? name, object? defaultValue)
    {
        var file = Path.Combine(_folder, string.IsNullOrEmpty(name) ? "(Default)" : name);
        return File.Exists(file) ? File.ReadAllText(file).TrimEnd('\r', '\n') : defaultValue;
    }

    public void Dispose() { }
}

internal static class Registry
{
    public static readonly RegistryKey CurrentUser = RegistryKey.ForPath("HKEY_CURRENT_USER");
    public static readonly RegistryKey LocalMachine = RegistryKey.ForPath("HKEY_LOCAL_MACHINE");

    /// <summary>Reads a value by its full key name, e.g. HKEY_CURRENT_USER\Software\X; null when the key is missing.</summary>
    public static object? GetValue(string keyName, string? valueName, object? defaultValue)
    {
        var key = ForFullName(keyName);
        return key is null ? null : key.GetValue(valueName, defaultValue);
    }

    private static RegistryKey? ForFullName(string keyName)
    {
        var parts = keyName.Split('\\', 2);
        var hive = parts[0] == "HKEY_CURRENT_USER" ? CurrentUser : parts[0] == "HKEY_LOCAL_MACHINE" ? LocalMachine : null;
        return hive is null || parts.Length == 1 ? hive : hive.OpenSubKey(parts[1]);
    }
}
