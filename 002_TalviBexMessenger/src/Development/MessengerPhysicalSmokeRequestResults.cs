/*
 * Immutable records that carry messenger request outcomes: profile saves, pages of message
 * history, contact entries and synchronization summaries.
 */
namespace TalviBex.Messenger.Development;

public sealed record MessengerProfileSaveResult(
    MessengerProfileSaveCode Code,
    string Nickname = "",
    string AvatarPath = "");

public sealed record MessengerHistoryMessage(
    Guid OperationId,
    long Revision,
    bool Outgoing,
    bool ServerAccepted,
    string Text)
{
    /// <summary>
    /// Replaces the record's built-in ToString, which would list Text among all properties, so
    /// formatting a message yields only this fixed string.
    /// </summary>
    public override string ToString() => "Messenger history message (contents hidden)";
    /// <summary>
    /// These timing and read-state values are init-only and stay null or false unless set in an
    /// object initializer.
    /// </summary>
    public DateTimeOffset? SentAt { get; init; }
    public DateTimeOffset? ReceivedAt { get; init; }
    public double? DeliveryMilliseconds { get; init; }
    public bool PeerRead { get; init; }
}

public sealed record MessengerHistoryResult(
    MessengerProfileCode Code,
    IReadOnlyList<MessengerHistoryMessage> Messages,
    long? BeforeRevision = null)
{
    /// <summary>
    /// Returns fixed text instead of the record's built-in listing of Code, Messages and
    /// BeforeRevision.
    /// </summary>
    public override string ToString() => "Messenger history page (contents hidden)";
}

public sealed record MessengerContactResult(
    Guid ConversationId,
    Guid AccountId,
    Guid DeviceId,
    string PublicId,
    string DisplayName,
    bool Active,
    string ProfileNickname = "",
    string AvatarPath = "",
    string AvatarHash = "");

public sealed record MessengerSynchronizationResult(
    IReadOnlyList<MessengerContactResult> Contacts,
    int Sent,
    int Received,
    int Quarantined,
    IReadOnlyList<Guid> ChangedConversations,
    IReadOnlyList<Guid> IncomingConversations);
