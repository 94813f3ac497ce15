 using System.Collections.Generic;

namespace DORSANOR.Sync;

 /// <summary>A snapshot of the chat: whether it is available, whether this device is Primary, the current
 /// device id, the known contacts and the total unread counter.</summary>
 public sealed record DorsanorChatState(
    bool Available,
    bool IsPrimary,
    string CurrentDeviceId,
    IReadOnlyList<DorsanorChatContact> Contacts,
    int TotalUnread);
