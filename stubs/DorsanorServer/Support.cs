// Stand-in for the DORSANOR server's support area (it replaces the real server's support tickets
// with their messages, attachments and read marks, the tariff list, and tariff requests, which
// reach support as tickets). Tickets belong to an account and are kept as
// <data>/support/<account>/tickets.json with their attachments beside them. The tariff list is
// <data>/tariffs.json, written on first start with the unpaid allowance and one paid tariff that
// can be requested but is never granted: no one here approves a request, and entitlements stay
// those of an unpaid account. There is no support desk either: a test or a run answers a ticket
// through DorsanorServerHost.AddSupportReply.
using System.Text.Json;

namespace DORSANOR.Stubs.DorsanorServer;

public sealed record TicketRequest(string Subject, string Message, string Locale);
public sealed record TicketReply(string Message);
public sealed record TicketMessageIds(string[] MessageIds);
public sealed record Attachment(string Id, string Name, long Size, DateTimeOffset CreatedAt, string? MessageId);
public sealed record TariffPermissions(bool ChatEnabled, bool SyncEnabled, bool WorkshopEnabled, bool ExportEnabled, bool BackupEnabled, bool PrintEnabled,
    bool ConfigurationEnabled, int? FirmwareLimit, int? ConfigurationLimitTotal, int? ConfigurationLimit24h);
public sealed record Tariff(string Id, Dictionary<string, string> Names, Dictionary<string, string> Descriptions, bool Enabled, decimal? Price, string? Currency,
    int? DurationMonths, int DeviceLimit, TariffPermissions Entitlements);
public sealed record TariffRequest(string TariffId, string FirstName, string LastName, string DateOfBirth, string City, string Country, string Email,
    string Comment, string Locale);

public sealed class TicketMessage
{
    public string Id { get; set; } = "";
    public string Author { get; set; } = "";
    public string Message { get; set; } = "";
    public DateTimeOffset CreatedAt { get; set; }
    /// <summary>Read by the account (support's replies only).</summary>
    public bool Read { get; set; }
}

public sealed class Ticket
{
    public string Id { get; set; } = "";
    public string Subject { get; set; } = "";
    public string Status { get; set; } = "";
    public string Locale { get; set; } = "";
    public DateTimeOffset CreatedAt { get; set; }
    public DateTimeOffset UpdatedAt { get; set; }
    public List<TicketMessage> Messages { get; set; } = [];
    public List<Attachment> Attachments { get; set; } = [];
}

internal sealed class Support
{
    private const string User = "user", Desk = "support";
    private readonly string data;
    private readonly Accounts accounts;

    public Support(string dataDirectory, Accounts accounts)
    {
        data = dataDirectory;
        this.accounts = accounts;
        Directory.CreateDirectory(Path.Combine(data, "support"));
        if (!File.Exists(TariffsPath))
            File.WriteAllText(TariffsPath, JsonSerializer.Serialize(new[]
            {
                new Tariff("basic", new() { ["en"] = "Basic" }, new() { ["en"] = "The unpaid allowance." }, true, null, null, null, 1,
                    new TariffPermissions(false, false, false, false, false, false, true, Accounts.FirmwareLimit, Accounts.ConfigurationLimitTotal, Accounts.ConfigurationLimit24h)),
                new Tariff("workshop", new() { ["en"] = "Workshop" }, new() { ["en"] = "Chat, sync, workshop, export, backup and print on three devices." }, true, 490m, "EUR", 12, 3,
                    new TariffPermissions(true, true, true, true, true, true, true, null, null, null))
            }, JsonSerializerOptions.Web));
    }

    private string TariffsPath => Path.Combine(data, "tariffs.json");

    public void Map(IEndpointRouteBuilder app)
    {
        var tickets = app.MapGroup("/dorsanor/tickets");
        tickets.MapGet("", (HttpRequest request) => WithTickets(request, (_, list) => Results.Json(list.OrderByDescending(x => x.UpdatedAt).Select(View))));
        tickets.MapPost("", (HttpRequest request, TicketRequest body) => WithTickets(request, (_, list) =>
            string.IsNullOrWhiteSpace(body.Subject) || string.IsNullOrWhiteSpace(body.Message)
                ? Accounts.Error(400, "DORSANOR_INVALID_REQUEST")
                : Results.Json(View(Open(list, body.Subject.Trim(), body.Message, body.Locale)))));
        tickets.MapPost("/{ticketId}/replies", (HttpRequest request, string ticketId, TicketReply body) => WithTicket(request, ticketId, (_, ticket) =>
        {
            if (string.IsNullOrWhiteSpace(body.Message)) return Accounts.Error(400, "DORSANOR_INVALID_REQUEST");
            Add(ticket, User, body.Message, "OPEN");
            return Results.Json(View(ticket));
        }));
        tickets.MapPost("/{ticketId}/messages/{messageId}/attachments", async (HttpRequest request, string ticketId, string messageId) =>
        {
            var upload = await Accounts.ReadUploadAsync(request);
            return WithTicket(request, ticketId, (account, ticket) =>
            {
                if (upload is not { } file) return Accounts.Error(400, "DORSANOR_INVALID_REQUEST");
                if (ticket.Messages.All(x => x.Id != messageId)) return Accounts.Error(404, "DORSANOR_TICKET_MESSAGE_NOT_FOUND");
                var attachment = new Attachment(Guid.NewGuid().ToString("N"), file.Name, file.Bytes.Length, DateTimeOffset.UtcNow, messageId);
                File.WriteAllBytes(AttachmentPath(account.AccountId, attachment.Id), file.Bytes);
                ticket.Attachments.Add(attachment);
                return Results.Json(attachment);
            });
        });
        tickets.MapGet("/attachments/{attachmentId}", (HttpRequest request, string attachmentId) => WithTickets(request, (account, list) =>
            list.SelectMany(x => x.Attachments).Any(x => x.Id == attachmentId)
                ? Results.Bytes(File.ReadAllBytes(AttachmentPath(account.AccountId, attachmentId)), "application/octet-stream")
                : Accounts.Error(404, "DORSANOR_ATTACHMENT_NOT_FOUND")));
        tickets.MapGet("/unread", (HttpRequest request) => WithTickets(request, (_, list) =>
            Results.Json(new { UnreadCount = list.Sum(x => x.Messages.Count(m => m.Author == Desk && !m.Read)) }, JsonSerializerOptions.Web)));
        tickets.MapPost("/{ticketId}/read", (HttpRequest request, string ticketId) => WithTicket(request, ticketId, (_, ticket) => MarkRead(ticket, _ => true)));
        tickets.MapPost("/{ticketId}/messages/read", (HttpRequest request, string ticketId, TicketMessageIds body) =>
            WithTicket(request, ticketId, (_, ticket) => MarkRead(ticket, body.MessageIds.Contains)));

        app.MapGet("/dorsanor/tariffs", () => Results.Json(LoadTariffs()));
        app.MapPost("/dorsanor/tariffs/request", (HttpRequest request, TariffRequest body) => WithTickets(request, (_, list) =>
        {
            if (LoadTariffs().FirstOrDefault(x => x.Id == body.TariffId && x.Enabled) is not { } tariff) return Accounts.Error(404, "DORSANOR_TARIFF_NOT_FOUND");
            var message = $"Tariff: {tariff.Id}\nName: {body.FirstName} {body.LastName}\nDate of birth: {body.DateOfBirth}\nCity: {body.City}\n"
                + $"Country: {body.Country}\nE-mail: {body.Email}\n\n{body.Comment}";
            return Results.Json(View(Open(list, "Tariff request: " + tariff.Names.GetValueOrDefault("en", tariff.Id), message, body.Locale)));
        }));
    }

    /// <summary>
    /// Support's answer to a ticket; returns the new message's id.
    /// </summary>
    public string Reply(string ticketId, string message)
    {
        lock (accounts.Gate)
        {
            foreach (var accountId in Directory.EnumerateDirectories(Path.Combine(data, "support")).Select(Path.GetFileName))
            {
                var tickets = Load(accountId!);
                if (tickets.FirstOrDefault(x => x.Id == ticketId) is not { } ticket) continue;
                var reply = Add(ticket, Desk, message, "ANSWERED");
                Save(accountId!, tickets);
                return reply.Id;
            }
            throw new ArgumentException($"Unknown ticket {ticketId}.", nameof(ticketId));
        }
    }

    /// <summary>
    /// Runs an action on the tickets of the request's account under the lock and keeps them.
    /// </summary>
    private IResult WithTickets(HttpRequest request, Func<Account, List<Ticket>, IResult> action) => accounts.SignedIn(request, (account, _) =>
    {
        var tickets = Load(account.AccountId);
        var result = action(account, tickets);
        Save(account.AccountId, tickets);
        return result;
    });

    private IResult WithTicket(HttpRequest request, string ticketId, Func<Account, Ticket, IResult> action)
        => WithTickets(request, (account, list) => list.FirstOrDefault(x => x.Id == ticketId) is { } ticket
            ? action(account, ticket)
            : Accounts.Error(404, "DORSANOR_TICKET_NOT_FOUND"));

    private static Ticket Open(List<Ticket> tickets, string subject, string message, string locale)
    {
        var ticket = new Ticket { Id = Guid.NewGuid().ToString("N"), Subject = subject, Locale = locale, CreatedAt = DateTimeOffset.UtcNow };
        Add(ticket, User, message, "OPEN");
        tickets.Add(ticket);
        return ticket;
    }

    private static TicketMessage Add(Ticket ticket, string author, string message, string status)
    {
        var entry = new TicketMessage { Id = Guid.NewGuid().ToString("N"), Author = author, Message = message, CreatedAt = DateTimeOffset.UtcNow };
        ticket.Messages.Add(entry);
        ticket.Status = status;
        ticket.UpdatedAt = entry.CreatedAt;
        return entry;
    }

    private static IResult MarkRead(Ticket ticket, Func<string, bool> which)
    {
        foreach (var message in ticket.Messages.Where(x => x.Author == Desk && which(x.Id))) message.Read = true;
        return Results.NoContent();
    }

    /// <summary>
    /// The ticket as the client reads it (DORSANOR.Sync.DorsanorSupportTicket). A reply reaches
    /// the account when it reads it; a message of the account reaches support when support
    /// answers after it.
    /// </summary>
    private static object View(Ticket ticket) => new
    {
        ticket.Id, ticket.Subject, ticket.Status, ticket.CreatedAt, ticket.UpdatedAt,
        Messages = ticket.Messages.Select((m, i) => new
        {
            m.Id, m.Author, m.Message, m.CreatedAt, Attachments = ticket.Attachments.Where(x => x.MessageId == m.Id).ToArray(),
            DeliveredToRecipient = m.Author == Desk ? m.Read : ticket.Messages.Skip(i + 1).Any(x => x.Author == Desk)
        }).ToArray(),
        ticket.Attachments
    };

    private Tariff[] LoadTariffs() => JsonSerializer.Deserialize<Tariff[]>(File.ReadAllText(TariffsPath), JsonSerializerOptions.Web)!;

    private List<Ticket> Load(string accountId)
        => File.Exists(TicketsPath(accountId)) ? JsonSerializer.Deserialize<List<Ticket>>(File.ReadAllText(TicketsPath(accountId)), JsonSerializerOptions.Web)! : [];

    private void Save(string accountId, List<Ticket> tickets)
    {
        Directory.CreateDirectory(Path.Combine(data, "support", accountId, "files"));
        File.WriteAllText(TicketsPath(accountId), JsonSerializer.Serialize(tickets, JsonSerializerOptions.Web));
    }

    private string TicketsPath(string accountId) => Path.Combine(data, "support", accountId, "tickets.json");

    private string AttachmentPath(string accountId, string attachmentId) => Path.Combine(data, "support", accountId, "files", attachmentId);
}
