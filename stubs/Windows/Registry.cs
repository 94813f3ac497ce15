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
        _ => throw new ArgumentOutOfRangeException(nameof(hive))
    };

    internal static RegistryKey ForPath(string name) => new(Path.Combine(Root, Path.Combine(name.Split('\\', StringSplitOptions.RemoveEmptyEntries))));

    public static RegistryKey OpenBaseKey(RegistryHive hive, RegistryView view) => ForPath(HiveName(hive));

    public RegistryKey? OpenSubKey(string name)
    {
        var folder = Path.Combine(_folder, Path.Combine(name.Split('\\', StringSplitOptions.RemoveEmptyEntries)));
        return Directory.Exists(folder) ? new RegistryKey(folder) : null;
    }

    public object? GetValue(string? name, object? defaultValue = null)
    {
        var file = Path.Combine(_folder, string.IsNullOrEmpty(name) ? "(Default)" : name);
        return File.Exists(file) ? File.ReadAllText(file).TrimEnd('\r', '\n') : defaultValue;
    }

    public void Dispose() { }
}

internal static class Registry
{
    /// <summary>Reads a value by its full key name, e.g. HKEY_CURRENT_USER\Software\X; null when the key is missing.</summary>
    public static object? GetValue(string keyName, string? valueName, object? defaultValue)
        => RegistryKey.ForPath("").OpenSubKey(keyName)?.GetValue(valueName, defaultValue);
}
