namespace DORSANOR.Application;
/// <summary>
/// objectId may be omitted and then defaults to null.
/// </summary>
public interface IAuditLog { void Write(string eventName, string outcome, string? objectId = null); }
/// <summary>
/// Content arrives as a callback that writes into a target stream, not as a ready stream.
/// </summary>
public interface IExternalExportWriter { Task WriteAsync(string destination, Func<Stream,Task> write, CancellationToken ct = default); }
public interface IProtectedKeyProvider { byte[] GetKey(); }
/// <summary>
/// Firmware is the local firmware library itself: using it (LocalUse), writing it (LibraryWrite)
/// and importing into it (Import) are that one feature.
/// </summary>
public enum DorsanorFeature { Chat, Workshop, Export, Sync, Backup, Print, Configuration, Firmware, Logout, LibraryWrite = Firmware, LocalUse = Firmware, Import = Firmware, ManualBackupRestore = Backup }
public interface IStorageInformationService { Task<StorageInformation> GetAsync(CancellationToken ct = default); }
public enum WindowStartup { LastSize, Maximized, Normal = LastSize }
