/*
 * Builds the application's local service graph in one call, registering every service as a
 * singleton. Several concrete singletons are registered once and then exposed under an interface
 * through a factory, so each interface and its concrete type resolve to the same instance. These
 * are the audit log, the SQLite metadata repository (which backs two interfaces) and the automatic
 * sync notifier. The HTTP client and the server configuration are built right here, during
 * registration, rather than when first resolved.
 */
using DORSANOR.Application;
using DORSANOR.Domain;
using DORSANOR.Sync;
using Microsoft.Extensions.DependencyInjection;
using System.Net.Http;

namespace DORSANOR.Infrastructure;

public static class ServiceRegistration
{
    /// <summary>
    /// Registers everything as a singleton; paths is registered as given and shared by all
    /// services. The project-file reader (IArtifactClassifier and its ISourceArtifactAnalyzer) is
    /// not part of it: the caller adds one before building the provider.
    /// </summary>
    public static IServiceCollection AddLocalInfrastructure(this IServiceCollection services, AppPaths paths)
    {
        // This exact instance is handed to every service that takes AppPaths, so all of them agree
        // on the same root and file locations.
        services.AddSingleton(paths);
        services.AddSingleton<JsonAuditLog>();
        // Forwarding through GetRequiredService keeps one log; AddSingleton<IAuditLog,
        // JsonAuditLog> would instead create a second, separate instance.
        services.AddSingleton<IAuditLog>(sp => sp.GetRequiredService<JsonAuditLog>());
        services.AddSingleton<ISafeFileSource, SafeFileSource>();
        services.AddSingleton<IFileAnalyzer, FileAnalyzer>();
        services.AddSingleton<IProtectedKeyProvider, WindowsProtectedKeyProvider>();
        services.AddSingleton<IVaultStore, EncryptedVaultStore>();
        services.AddSingleton<SqliteMetadataRepository>();
        services.AddSingleton<ISourceArtifactStore, SqliteSourceArtifactStore>();
        // Both repository interfaces forward to the single SqliteMetadataRepository registered
        // above, so they share its state.
        services.AddSingleton<IMetadataRepository>(sp => sp.GetRequiredService<SqliteMetadataRepository>());
        services.AddSingleton<IFirmwareDatabaseStore>(sp => sp.GetRequiredService<SqliteMetadataRepository>());
        services.AddSingleton<IFirmwareDatabaseService, FirmwareDatabaseService>();
        services.AddSingleton<IExternalExportWriter, ExternalExportWriter>();
        // The container builds SettingsStore, so its optional culture delegate keeps its null
        // default unless a Func<string?> is registered.
        services.AddSingleton<ISettingsStore, SettingsStore>();
        services.AddSingleton<ILocalAccessPassword, LocalAccessPasswordStore>();
        services.AddSingleton<IStorageInformationService, StorageInformationService>();
        services.AddSingleton<IFirmwareService, DORSANOR.Application.FirmwareService>();
        services.AddSingleton<IProjectSourceService, DORSANOR.Application.ProjectSourceService>();
        services.AddSingleton<ISolutionComposer, DORSANOR.Application.SolutionComposerService>();
        services.AddSingleton<ICustomerService, DORSANOR.Application.CustomerService>();
        services.AddSingleton<ISyncStateStore, JsonSyncStateStore>();
        services.AddSingleton<ISyncKeyStore, WindowsSyncKeyStore>();
        services.AddSingleton<ISyncDatasetStore, SqliteSyncDatasetStore>();
        services.AddSingleton<ISyncRestoreCoordinator, SyncRestoreCoordinator>();
        services.AddSingleton<SyncAppliedNotifier>();
        services.AddSingleton<LibraryLogoSyncStore>();
        services.AddSingleton<IBackupService, ManualBackupService>();
        services.AddSingleton<DurableSyncChangeNotifier>();
        // One HttpClient is created now and shared by every consumer for the provider's lifetime.
        services.AddSingleton(new HttpClient());
        // Load runs immediately, while services are being added, so any failure it raises comes
        // out of this method.
        services.AddSingleton(DorsanorServerConfiguration.Load());
        services.AddSingleton<ApplicationUpdateService>();
        services.AddSingleton<DorsanorAccountSessionStore>();
        services.AddSingleton<DorsanorDeviceKeyStore>();
        services.AddSingleton<DorsanorRecoveryRequestStore>();
        services.AddSingleton<ISyncControl, DorsanorServerSyncControl>();
        services.AddSingleton<LocalDeviceAccessStore>();
        services.AddSingleton<IDorsanorFeatureAccess, DorsanorFeatureAccess>();
        services.AddSingleton<AutomaticSyncNotifier>();
        // Same forwarding pattern: change notifications reach the one AutomaticSyncNotifier
        // instance.
        services.AddSingleton<IPersistentChangeNotifier>(sp => sp.GetRequiredService<AutomaticSyncNotifier>());
        // Returning the collection lets callers chain further registrations, such as the
        // project-file reader.
        return services;
    }
}
