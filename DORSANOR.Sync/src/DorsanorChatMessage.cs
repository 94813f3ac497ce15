 using System;

namespace DORSANOR.Sync;

 /// <summary>One line of the chat: <see cref="SenderDeviceId"/> is who wrote it, <see cref="RecipientDeviceId"/>
 /// is who it is meant for.</summary>
 /// <param name="AttachmentName">The displayable name of an attached file, or null for a text-only line.</param>
 /// <param name="AttachmentSize">Size of the attachment in bytes, or null when there is none.</param>
 public sealed record DorsanorChatMessage(
    string Id,
    string SenderDeviceId,
    string SenderName,
    string RecipientDeviceId,
    string Text,
    DateTimeOffset CreatedAt,
    bool IsRead,
    string? AttachmentName,
    long? AttachmentSize)
{
    /// <summary>True when the line carries an attachment.</summary>
    public bool HasAttachment => !string.IsNullOrWhiteSpace(AttachmentName);
}
