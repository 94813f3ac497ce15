/*
 * Runs account, device, support, tariff, chat and activity-report flows through ISyncControl
 * against a server host started in-process under a temporary root. Each test gets fresh devices
 * from DeviceAsync, each with its own directory, sharing the server configuration and the
 * HttpClient. Registration codes and recovery credentials are read back from the host by address,
 * and the tests add support replies through it too. Server refusals are checked through the Code
 * of the DorsanorServerException that CodeAsync expects. Services, client and host are released in
 * DisposeAsync.
 */
using System.Security.Cryptography;
using System.Text.Json;
using DORSANOR.Application;
using DORSANOR.Infrastructure;
using DORSANOR.Stubs.DorsanorServer;
using DORSANOR.Sync;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Xunit;

namespace DORSANOR.Tests;

/// <summary>
/// Password recovery, the account and its devices, support tickets, tariffs, chat and the
/// installation activity report, from the DORSANOR server client to the stand-in server started
/// in-process. Each device is an AppPaths root composed with AddLocalInfrastructure, its licence
/// gate taken out, with an HttpClient that trusts the stand-in's certificate.
/// </summary>
public sealed class DorsanorAccountTests : IAsyncLifetime
{
    private const string Email = "owner@example.test", Password = "correct horse";
    /// <summary>
    /// Holds the server directory, each device's directory and test files; deleted recursively at
    /// the end.
    /// </summary>
    private readonly string root = Directory.CreateTempSubdirectory("dorsanor-account-").FullName;
    private readonly List<ServiceProvider> providers = [];
    private DorsanorServerHost server = null!;
    private HttpClient http = null!;

    /// <summary>
    /// The client is built from the started host so it trusts that host's certificate.
    /// </summary>
    public async Task InitializeAsync()
    {
        server = await DorsanorServerHost.StartAsync(Path.Combine(root, "server"));
        http = TestSupport.TrustingHttpClient(server);
    }

    public async Task DisposeAsync()
    {
        // Devices are disposed first, then the shared client, then the host, before the directory
        // is deleted.
        foreach (var provider in providers) await provider.DisposeAsync();
        http.Dispose();
        await server.DisposeAsync();
        Directory.Delete(root, true);
    }

    /// <summary>
    /// Id stays empty until SignedInAsync fills it from the account after login.
    /// </summary>
    private sealed record Device(ServiceProvider Services, ISyncControl Control, string Id = "");

    private async Task<Device> DeviceAsync(string name)
    {
        var provider = await TestSupport.LibraryAsync(Path.Combine(root, name), configure: services =>
        {
            // Points the device at the in-process host with the host's recovery public key, and
            // replaces the HttpClient with the shared trusting one.
            services.Replace(ServiceDescriptor.Singleton(new DorsanorServerConfiguration(server.BaseUri, File.ReadAllText(server.RecoveryPublicKeyPemPath))));
            services.Replace(ServiceDescriptor.Singleton(http));
        });
        providers.Add(provider);
        return new Device(provider, provider.GetRequiredService<ISyncControl>());
    }

    private async Task RegisterAsync()
    {
        var control = (await DeviceAsync("registration")).Control;
        // Registration runs on its own device, so a and b start without a session.
        var challenge = await control.StartRegistrationAsync(Email, Password, "en-US");
        await control.VerifyRegistrationAsync(challenge.ChallengeId, server.ReadRegistrationCode(Email));
    }

    /// <summary>
    /// The primary (a) and a secondary (b) signed in to one account.
    /// </summary>
    private async Task<(Device A, Device B)> SignedInAsync()
    {
        await RegisterAsync();
        var a = await DeviceAsync("a");
        var b = await DeviceAsync("b");
        await a.Control.LoginAsync(Email, Password, "Workshop");
        await b.Control.LoginAsync(Email, Password, "Laptop");
        // a logs in before b; the device test below asserts that a is primary with device number
        // 1.
        return (a with { Id = (await a.Control.GetAccountAsync())!.DeviceId }, b with { Id = (await b.Control.GetAccountAsync())!.DeviceId });
    }

    /// <summary>
    /// Awaits the task, requires it to fail with DorsanorServerException, and returns the server's
    /// code.
    /// </summary>
    private static async Task<string> CodeAsync(Task task) => (await Assert.ThrowsAsync<DorsanorServerException>(() => task)).Code;

    [Fact]
    public async Task Password_recovery_gives_a_credential_that_redeems_once_for_its_own_request_only()
    {
        await RegisterAsync();
        var a = await DeviceAsync("a");
        var b = await DeviceAsync("b");
        // Before any request this device has no recovery to report on.
        Assert.Equal("DORSANOR_RECOVERY_NOT_FOUND", await CodeAsync(a.Control.GetPasswordRecoveryStatusAsync()));

        var request = await a.Control.RequestPasswordRecoveryAsync(Email, "en-US");
        Assert.True(request.Accepted);
        Assert.Contains(request.RequestId, request.Subject);
        var status = await a.Control.GetPasswordRecoveryStatusAsync();
        Assert.Equal("ISSUED", status.Status);
        Assert.True(status.ExpiresAt > DateTimeOffset.UtcNow);
        // The credential for a's first request, kept to show later that a newer request supersedes
        // it.
        var first = server.ReadRecoveryCredential(Email);
        // Another device's request, and a newer request of this device, make other credentials.
        await b.Control.RequestPasswordRecoveryAsync(Email, "en-US");
        // The latest credential now belongs to b's request, so a cannot redeem it; a wrong
        // credential returns false rather than throwing.
        Assert.False(await a.Control.RedeemPasswordRecoveryAsync(server.ReadRecoveryCredential(Email)));
        await a.Control.RequestPasswordRecoveryAsync(Email, "en-US");
        // a's newer request makes its first credential unusable.
        Assert.False(await a.Control.RedeemPasswordRecoveryAsync(first));
        var credential = server.ReadRecoveryCredential(Email);

        Assert.True(await a.Control.RedeemPasswordRecoveryAsync(credential));
        // A redeemed credential works exactly once.
        Assert.False(await a.Control.RedeemPasswordRecoveryAsync(credential));
        // An address with no account gets nothing; its request stays pending.
        await b.Control.RequestPasswordRecoveryAsync("nobody@example.test", "en-US");
        Assert.Equal("PENDING", (await b.Control.GetPasswordRecoveryStatusAsync()).Status);
    }

    [Fact]
    public async Task The_primary_renames_refuses_sync_blocks_and_restores_a_secondary_device()
    {
        var (a, b) = await SignedInAsync();
        var account = (await a.Control.GetAccountAsync())!;
        Assert.True(account.IsPrimary);
        Assert.Equal((Email, 1), (account.Email, account.DeviceNumber));
        var devices = (await a.Control.GetDevicesAsync())!;
        Assert.Equal(2, devices.RegisteredCount);
        // a is not its own recipient; b is the only eligible one.
        Assert.Equal(b.Id, Assert.Single(devices.EligibleRecipients).DeviceId);

        var renamed = await a.Control.UpdateDeviceAsync(b.Id, "Laptop 2", syncAllowed: false);
        Assert.Equal(("Laptop 2", false), (renamed.DisplayName, renamed.SyncAllowed));
        // The change is visible from b's own account view.
        Assert.False((await b.Control.GetAccountAsync())!.DeviceSyncAllowed);
        await a.Control.RequestSyncAsync(2);
        // After a sync request from a, b still cannot connect because its sync flag was turned
        // off.
        Assert.Equal("DORSANOR_SYNC_DEVICE_NOT_ALLOWED", await CodeAsync(b.Control.ConnectAsync("shared passphrase")));
        // A secondary renames itself only, and neither changes sync nor blocks.
        Assert.Equal("Laptop 3", (await b.Control.UpdateDeviceAsync(b.Id, "Laptop 3")).DisplayName);
        Assert.Equal("DORSANOR_PRIMARY_REQUIRED", await CodeAsync(b.Control.UpdateDeviceAsync(a.Id, "Mine")));
        Assert.Equal("DORSANOR_PRIMARY_REQUIRED", await CodeAsync(b.Control.UpdateDeviceAsync(b.Id, syncAllowed: true)));
        Assert.Equal("DORSANOR_PRIMARY_REQUIRED", await CodeAsync(b.Control.BlockSecondaryAsync(a.Id)));
        Assert.Equal("DORSANOR_DEVICE_IS_PRIMARY", await CodeAsync(a.Control.BlockSecondaryAsync(a.Id)));

        var blocked = await a.Control.BlockSecondaryAsync(b.Id);
        // The block takes effect at once but stays marked pending until b is turned away.
        Assert.Equal(("BLOCKED", true), (blocked.AuthorizationStatus, blocked.EnforcementPending));
        Assert.Equal("DORSANOR_DEVICE_REVOKED", await CodeAsync(b.Control.GetAccountAsync()));
        // The revocation answer is remembered on b's side as a restriction.
        Assert.True(b.Control.IsDeviceAccessRestricted);
        Assert.Equal("DORSANOR_DEVICE_REVOKED", await CodeAsync(b.Control.LoginAsync(Email, Password, "Laptop")));
        // After b's calls were refused, enforcement is no longer pending.
        Assert.False((await a.Control.GetDevicesAsync())!.Devices.Single(x => x.DeviceId == b.Id).EnforcementPending);
        Assert.Empty((await a.Control.GetDevicesAsync())!.EligibleRecipients);

        Assert.Equal("AUTHORIZED", (await a.Control.RestoreSecondaryAsync(b.Id)).AuthorizationStatus);
        // Restoring keeps the name b chose for itself before the block.
        Assert.Equal("Laptop 3", (await b.Control.GetAccountAsync())!.DeviceName);
    }

    [Fact]
    public async Task Support_tickets_carry_attachments_and_count_unread_replies_until_read()
    {
        var (a, b) = await SignedInAsync();
        var ticket = await a.Control.CreateTicketAsync("Import fails", "The file is refused.", "en-US");
        Assert.Equal("OPEN", ticket.Status);
        var file = Path.Combine(root, "report.txt");
        // Random content so the download check below compares the exact bytes.
        var bytes = RandomNumberGenerator.GetBytes(5000);
        await File.WriteAllBytesAsync(file, bytes);
        // Attached to the ticket's first message.
        var attachment = await a.Control.UploadTicketFileAsync(ticket.Id, ticket.Messages[0].Id, file);
        Assert.Equal(("report.txt", 5000L), (attachment.Name, attachment.Size));

        // Replies are added on the host side; the first reply's id is kept to mark it read alone.
        var first = server.AddSupportReply(ticket.Id, "Which file?");
        server.AddSupportReply(ticket.Id, "Please send the log.");
        // b counts both replies although a opened the ticket.
        Assert.Equal(2, await b.Control.GetUnreadTicketRepliesAsync());
        // Tickets belong to the account: the other device sees the same one.
        var seen = Assert.Single(await b.Control.GetTicketsAsync());
        // The replies set the status to ANSWERED; the ticket holds the opening message and two
        // replies.
        Assert.Equal(("ANSWERED", 3), (seen.Status, seen.Messages.Count));
        Assert.True(seen.Messages[0].DeliveredToRecipient);
        Assert.Equal(attachment.Id, Assert.Single(seen.Messages[0].Attachments!).Id);
        var download = Path.Combine(root, "download.txt");
        await b.Control.DownloadTicketFileAsync(attachment.Id, download);
        Assert.Equal(bytes, await File.ReadAllBytesAsync(download));

        // Marking one reply read leaves the other unread; marking the whole ticket clears the
        // count.
        await a.Control.MarkTicketMessagesReadAsync(ticket.Id, [first]);
        Assert.Equal(1, await a.Control.GetUnreadTicketRepliesAsync());
        await a.Control.MarkTicketReadAsync(ticket.Id);
        Assert.Equal(0, await a.Control.GetUnreadTicketRepliesAsync());
        var replied = await a.Control.ReplyTicketAsync(ticket.Id, "Here it is.");
        // The customer's reply reopens the ticket, and the new message is not yet delivered.
        Assert.Equal(("OPEN", 4), (replied.Status, replied.Messages.Count));
        Assert.False(replied.Messages[^1].DeliveredToRecipient);

        Assert.Equal("DORSANOR_TICKET_NOT_FOUND", await CodeAsync(a.Control.ReplyTicketAsync(Guid.NewGuid().ToString("N"), "x")));
        Assert.Equal("DORSANOR_ATTACHMENT_NOT_FOUND", await CodeAsync(a.Control.DownloadTicketFileAsync("none", download)));
    }

    [Fact]
    public async Task Tariffs_are_fetched_and_cached_and_a_tariff_request_becomes_a_ticket()
    {
        var (a, _) = await SignedInAsync();
        // The cache is empty until the first fetch stores the list.
        Assert.Empty(await a.Control.GetCachedTariffsAsync());
        var tariffs = await a.Control.GetTariffsAsync();
        Assert.NotEmpty(tariffs);
        Assert.Equal(tariffs.Select(x => x.Id), (await a.Control.GetCachedTariffsAsync()).Select(x => x.Id));

        // A priced tariff is chosen; the ticket subject carries its English name and the message
        // the requester's full name.
        var paid = tariffs.First(x => x.Price > 0);
        var ticket = await a.Control.RequestTariffAsync(new DorsanorTariffRequest(paid.Id, "Ann", "Smith", "1980-01-02", "Graz", "AT", Email, "Two devices", "en-US"));
        Assert.Contains(paid.Names["en"], ticket.Subject);
        Assert.Contains("Ann Smith", ticket.Messages[0].Message);
        Assert.Equal(ticket.Id, Assert.Single(await a.Control.GetTicketsAsync()).Id);
        // A request grants nothing: the account stays unpaid.
        Assert.False((await a.Control.GetEntitlementsAsync())!.Sync);
        // An unknown tariff id is refused by the server.
        Assert.Equal("DORSANOR_TARIFF_NOT_FOUND", await CodeAsync(a.Control.RequestTariffAsync(new DorsanorTariffRequest("none", "", "", "", "", "", Email, "", "en-US"))));
    }

    [Fact]
    public async Task Two_devices_chat_with_texts_and_files_read_marks_delete_and_clear()
    {
        var (a, b) = await SignedInAsync();
        // b fetches its chat state first with the name "Bob", so a sees b as "Bob · Laptop": that
        // name plus the device name.
        await b.Control.GetChatStateAsync("Bob");
        var state = await a.Control.GetChatStateAsync("Ann");
        Assert.True(state.Available && state.IsPrimary);
        Assert.Equal("Bob · Laptop", Assert.Single(state.Contacts).DisplayName);

        var text = await a.Control.SendChatMessageAsync(b.Id, "Hello");
        var file = Path.Combine(root, "map.bin");
        var bytes = RandomNumberGenerator.GetBytes(3000);
        await File.WriteAllBytesAsync(file, bytes);
        var sent = await b.Control.SendChatFileAsync(a.Id, file, "The map");
        Assert.True(sent.HasAttachment);
        Assert.Equal(("map.bin", 3000L), (sent.AttachmentName, sent.AttachmentSize));
        // Each side has one unread message: a has b's file and b has a's text.
        Assert.Equal(1, (await a.Control.GetChatStateAsync("Ann")).TotalUnread);
        Assert.Equal(1, (await b.Control.GetChatStateAsync("Bob")).TotalUnread);
        // Messages come back in the order they were sent.
        Assert.Equal(new[] { text.Id, sent.Id }, (await a.Control.GetChatMessagesAsync(b.Id)).Select(x => x.Id));
        var download = Path.Combine(root, "received.bin");
        await a.Control.DownloadChatFileAsync(sent.Id, download);
        Assert.Equal(bytes, await File.ReadAllBytesAsync(download));

        await a.Control.MarkChatReadAsync(b.Id);
        Assert.Equal(0, (await a.Control.GetChatStateAsync("Ann")).TotalUnread);
        // a marking the chat read shows up on b as its file being read.
        Assert.True((await b.Control.GetChatMessagesAsync(a.Id)).Single(x => x.Id == sent.Id).IsRead);
        // Deleting and clearing change only the asking device's view.
        await a.Control.DeleteChatMessageAsync(text.Id);
        Assert.Equal(sent.Id, Assert.Single(await a.Control.GetChatMessagesAsync(b.Id)).Id);
        await a.Control.ClearChatAsync(b.Id);
        Assert.Empty(await a.Control.GetChatMessagesAsync(b.Id));
        // b still sees both messages after a deleted and cleared its own view.
        Assert.Equal(2, (await b.Control.GetChatMessagesAsync(a.Id)).Count);
        // Once cleared from a's view, the file can no longer be downloaded by a.
        Assert.Equal("DORSANOR_CHAT_MESSAGE_NOT_FOUND", await CodeAsync(a.Control.DownloadChatFileAsync(sent.Id, download)));
        // A device is no contact of its own, and a blocked one is no contact at all.
        Assert.Equal("DORSANOR_CHAT_CONTACT_NOT_FOUND", await CodeAsync(b.Control.SendChatMessageAsync(b.Id, "Me")));
        await a.Control.BlockSecondaryAsync(b.Id);
        Assert.False((await a.Control.GetChatStateAsync("Ann")).Available);
        Assert.Equal("DORSANOR_CHAT_CONTACT_NOT_FOUND", await CodeAsync(a.Control.SendChatMessageAsync(b.Id, "Still there?")));
    }

    [Fact]
    public async Task The_installation_reports_its_library_counts_to_the_server()
    {
        var (a, _) = await SignedInAsync();
        // Stores one 2048-byte firmware so the report counts one record and one unique object.
        await TestSupport.StoreFirmwareAsync(a.Services.GetRequiredService<IVaultStore>(), a.Services.GetRequiredService<IMetadataRepository>(), RandomNumberGenerator.GetBytes(2048));

        await a.Control.ReportInstallationActivityAsync();
        // The host writes each report as a JSON file; exactly one is expected.
        var report = JsonDocument.Parse(await File.ReadAllTextAsync(Assert.Single(Directory.GetFiles(Path.Combine(root, "server", "installations"))))).RootElement;
        Assert.Equal((await a.Control.GetAccountAsync())!.AccountId, report.GetProperty("accountId").GetString());
        Assert.Equal(1, report.GetProperty("statistics").GetProperty("firmwareRecords").GetInt64());
        Assert.Equal(1, report.GetProperty("statistics").GetProperty("uniqueObjects").GetInt64());
        // Only counts are reported; no list of object hashes is sent.
        Assert.False(report.GetProperty("statistics").TryGetProperty("objectHashes", out _));
    }

    [Fact]
    public async Task Without_a_session_queries_are_empty_and_actions_need_a_login()
    {
        var a = await DeviceAsync("a");
        // Without a session, queries give null, empty or zero instead of throwing, while the
        // actions below are refused with DORSANOR_AUTH_REQUIRED.
        Assert.Null(await a.Control.GetAccountAsync());
        Assert.Null(await a.Control.GetDevicesAsync());
        Assert.Empty(await a.Control.GetTicketsAsync());
        Assert.Equal(0, await a.Control.GetUnreadTicketRepliesAsync());
        Assert.False((await a.Control.GetChatStateAsync("Ann")).Available);
        Assert.Equal("DORSANOR_AUTH_REQUIRED", await CodeAsync(a.Control.CreateTicketAsync("s", "m", "en-US")));
        Assert.Equal("DORSANOR_AUTH_REQUIRED", await CodeAsync(a.Control.SendChatMessageAsync("x", "m")));
    }
}
