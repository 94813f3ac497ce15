 using System;

namespace DORSANOR.Sync;

 /// <summary>A correspondent of the local device in the chat, as known to the sync engine.</summary>
 /// <param name="DeviceId">The correspondent's device id.</param>
 /// <param name="DeviceName">The correspondent's own device name.</param>
 /// <param name="MasterName">The master identity (login) they authenticated with.</param>
 /// <param name="IsPrimary">Whether the device is the Primary one.</param>
 /// <param name="LastSeenAt">When the device was last seen.</param>
 /// <param name="UnreadCount">Messages received from this correspondent and not read yet.</param>
 public sealed record DorsanorChatContact(string DeviceId, string DeviceName, string MasterName, bool IsPrimary, DateTimeOffset LastSeenAt, int UnreadCount)
{
    /// <summary>The name to display: "<c>MasterName · DeviceName</c>" when a master name is present and differs
    /// from the device name, the master name alone when both are equal, and the device name when there is no
    /// master name.</summary>
    public string DisplayName
    {
        // Example: MasterName "Ann" and DeviceName "Laptop" give "Ann · Laptop".
        get
        {
            // Whitespace-only or null MasterName counts as absent, so the display falls back to
            // DeviceName alone. The equality test ignores case, so "Alice" and "alice" show just
            // the master name.
            if (!string.IsNullOrWhiteSpace(MasterName))
                return string.Equals(MasterName, DeviceName, StringComparison.OrdinalIgnoreCase)
                    ? MasterName   // No distinction to make.
                    : $"{MasterName} · {DeviceName}";
            // DeviceName is returned as given, even when it is empty; there is no further
            // fallback.
            return DeviceName;
        }
    }

    /// <summary>True when there are messages from this correspondent that have not been read yet.</summary>
    public bool HasUnread => UnreadCount > 0;
}
