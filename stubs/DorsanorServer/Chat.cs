// Stand-in for the DORSANOR server's chat area (it replaces the real server's messages and files
// between the devices of an account). The primary device talks with every device of the account
// that is not blocked, a secondary one with the primary. Messages are kept as
// <data>/chat/<account>/messages.json with their files beside them. Deleting or clearing hides
// messages from the device that asks; a message both devices have hidden is dropped with its file.
using System.Text.Json;

namespace DORSANOR.Stubs.DorsanorServer;

public sealed record ChatStateRequest(string MasterName);
public sealed record ChatText(string Text);

public sealed class ChatEntry
{
    public string Id { get; set; } = "";
    public string SenderDeviceId { get; set; } = "";
    public string RecipientDeviceId { get; set; } = "";
    public string Text { get; set; } = "";
    public DateTimeOffset CreatedAt { get; set; }
    public bool Read { get; set; }
    public string? AttachmentName { get; set; }
    public long? AttachmentSize { get; set; }
    public List<string> HiddenFor { get; set; } = [];
}

internal sealed class Chat(string dataDirectory, Accounts accounts)
{
    public void Map(IEndpointRouteBuilder app)
    {
        var chat = app.MapGroup("/dorsanor/chat");
        chat.MapPost("/state", (HttpRequest request, ChatStateRequest body) => With(request, (account, device, entries) =>
        {
            device.MasterName = body.MasterName;
            accounts.Save(account);
            var contacts = Contacts(account, device).Select(x => new
            {
                x.DeviceId, DeviceName = x.DisplayName, x.MasterName, x.IsPrimary, x.LastSeenAt,
                UnreadCount = entries.Count(e => e.SenderDeviceId == x.DeviceId && e.RecipientDeviceId == device.DeviceId && !e.Read && !e.HiddenFor.Contains(device.DeviceId))
            }).ToArray();
            return Results.Json(new { Available = contacts.Length > 0, device.IsPrimary, CurrentDeviceId = device.DeviceId, Contacts = contacts,
                TotalUnread = contacts.Sum(x => x.UnreadCount) }, JsonSerializerOptions.Web);
        }));
        chat.MapGet("/{contactId}/messages", (HttpRequest request, string contactId) => WithContact(request, contactId, (account, device, entries) =>
            Results.Json(Conversation(entries, device.DeviceId, contactId).Select(x => View(account, x)).ToArray())));
        chat.MapPost("/{contactId}/messages", (HttpRequest request, string contactId, ChatText body) => WithContact(request, contactId, (account, device, entries) =>
            string.IsNullOrWhiteSpace(body.Text)
                ? Accounts.Error(400, "DORSANOR_INVALID_REQUEST")
                : Results.Json(View(account, Post(entries, device, contactId, body.Text, null)))));
        chat.MapPost("/{contactId}/files", async (HttpRequest request, string contactId) =>
        {
            var upload = await Accounts.ReadUploadAsync(request);
            return WithContact(request, contactId, (account, device, entries) =>
            {
                if (upload is not { } file) return Accounts.Error(400, "DORSANOR_INVALID_REQUEST");
                var entry = Post(entries, device, contactId, file.Text, file);
                File.WriteAllBytes(FilePath(account, entry.Id), file.Bytes);
                return Results.Json(View(account, entry));
            });
        });
        chat.MapGet("/files/{messageId}", (HttpRequest request, string messageId) => With(request, (account, device, entries) =>
            Visible(entries, device.DeviceId).FirstOrDefault(x => x.Id == messageId && x.AttachmentName is not null) is { } entry
                ? Results.Bytes(File.ReadAllBytes(FilePath(account, entry.Id)), "application/octet-stream")
                : Accounts.Error(404, "DORSANOR_CHAT_MESSAGE_NOT_FOUND")));
        chat.MapPost("/{contactId}/read", (HttpRequest request, string contactId) => WithContact(request, contactId, (_, device, entries) =>
        {
            foreach (var entry in entries.Where(x => x.SenderDeviceId == contactId && x.RecipientDeviceId == device.DeviceId)) entry.Read = true;
            return Results.NoContent();
        }));
        chat.MapDelete("/messages/{messageId}", (HttpRequest request, string messageId) => With(request, (account, device, entries) =>
        {
            if (Visible(entries, device.DeviceId).FirstOrDefault(x => x.Id == messageId) is not { } entry) return Accounts.Error(404, "DORSANOR_CHAT_MESSAGE_NOT_FOUND");
            Hide(account, entries, entry, device.DeviceId);
            return Results.NoContent();
        }));
        chat.MapDelete("/{contactId}/messages", (HttpRequest request, string contactId) => WithContact(request, contactId, (account, device, entries) =>
        {
            foreach (var entry in Conversation(entries, device.DeviceId, contactId).ToArray()) Hide(account, entries, entry, device.DeviceId);
            return Results.NoContent();
        }));
    }

    /// <summary>
    /// Runs an action on the messages of the request's account under the lock and keeps them.
    /// </summary>
    private IResult With(HttpRequest request, Func<Account, Device, List<ChatEntry>, IResult> action) => accounts.SignedIn(request, (account, device) =>
    {
        var path = Path.Combine(Folder(account), "messages.json");
        var entries = File.Exists(path) ? JsonSerializer.Deserialize<List<ChatEntry>>(File.ReadAllText(path), JsonSerializerOptions.Web)! : [];
        var result = action(account, device, entries);
        File.WriteAllText(path, JsonSerializer.Serialize(entries, JsonSerializerOptions.Web));
        return result;
    });

    private IResult WithContact(HttpRequest request, string contactId, Func<Account, Device, List<ChatEntry>, IResult> action)
        => With(request, (account, device, entries) => Contacts(account, device).Any(x => x.DeviceId == contactId)
            ? action(account, device, entries)
            : Accounts.Error(404, "DORSANOR_CHAT_CONTACT_NOT_FOUND"));

    private static IEnumerable<Device> Contacts(Account account, Device device)
        => account.Devices.Where(x => x.DeviceId != device.DeviceId && x.BlockedAt is null && (device.IsPrimary || x.IsPrimary));

    private static IEnumerable<ChatEntry> Visible(List<ChatEntry> entries, string deviceId)
        => entries.Where(x => (x.SenderDeviceId == deviceId || x.RecipientDeviceId == deviceId) && !x.HiddenFor.Contains(deviceId));

    private static IEnumerable<ChatEntry> Conversation(List<ChatEntry> entries, string deviceId, string contactId)
        => Visible(entries, deviceId).Where(x => x.SenderDeviceId == contactId || x.RecipientDeviceId == contactId).OrderBy(x => x.CreatedAt);

    private static ChatEntry Post(List<ChatEntry> entries, Device sender, string recipientId, string text, (string Name, byte[] Bytes, string Text)? file)
    {
        var entry = new ChatEntry
        {
            Id = Guid.NewGuid().ToString("N"), SenderDeviceId = sender.DeviceId, RecipientDeviceId = recipientId, Text = text,
            CreatedAt = DateTimeOffset.UtcNow, AttachmentName = file?.Name, AttachmentSize = file?.Bytes.Length
        };
        entries.Add(entry);
        return entry;
    }

    private void Hide(Account account, List<ChatEntry> entries, ChatEntry entry, string deviceId)
    {
        entry.HiddenFor.Add(deviceId);
        if (!entry.HiddenFor.Contains(entry.SenderDeviceId) || !entry.HiddenFor.Contains(entry.RecipientDeviceId)) return;
        entries.Remove(entry);
        File.Delete(FilePath(account, entry.Id));
    }

    /// <summary>
    /// The message as the client reads it (DORSANOR.Sync.DorsanorChatMessage).
    /// </summary>
    private static object View(Account account, ChatEntry entry) => new
    {
        entry.Id, entry.SenderDeviceId, SenderName = account.Devices.FirstOrDefault(x => x.DeviceId == entry.SenderDeviceId)?.DisplayName ?? "",
        entry.RecipientDeviceId, entry.Text, entry.CreatedAt, IsRead = entry.Read, entry.AttachmentName, entry.AttachmentSize
    };

    private string Folder(Account account)
    {
        var folder = Path.Combine(dataDirectory, "chat", account.AccountId);
        Directory.CreateDirectory(Path.Combine(folder, "files"));
        return folder;
    }

    private string FilePath(Account account, string messageId) => Path.Combine(Folder(account), "files", messageId);
}
