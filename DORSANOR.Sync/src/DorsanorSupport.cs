/*
 * Immutable support records: a ticket holds its messages, and attachments may sit on the ticket or
 * on a message.
 */
namespace DORSANOR.Sync;

/// <summary>
/// Attachments default to null rather than an empty list, so readers must check for null.
/// </summary>
public sealed record DorsanorSupportMessage(
    string Id,
    string Author,
    string Message,
    DateTimeOffset CreatedAt,
    IReadOnlyList<DorsanorSupportAttachment>? Attachments = null,
    bool DeliveredToRecipient = false);

public sealed record DorsanorSupportAttachment(
    string Id,
    string Name,
    long Size,
    DateTimeOffset CreatedAt,
    string? MessageId = null);

public sealed record DorsanorSupportTicket(
    string Id,
    string Subject,
    string Status,
    DateTimeOffset CreatedAt,
    DateTimeOffset UpdatedAt,
    IReadOnlyList<DorsanorSupportMessage> Messages,
    IReadOnlyList<DorsanorSupportAttachment>? Attachments = null);
