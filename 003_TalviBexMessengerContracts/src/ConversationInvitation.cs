namespace TalviBex.Messenger.Contracts;

/// <summary>
/// A signed invitation from an authenticated sender account into a conversation.
/// </summary>
/// <param name="Version">Contract version: 1.</param>
/// <param name="ServiceId">Messenger service fingerprint.</param>
/// <param name="ConversationId">Conversation identifier.</param>
/// <param name="SenderAccountId">Authenticated sender account identifier.</param>
/// <param name="SenderDeviceId">Sending device identifier for the signing key.</param>
/// <param name="RecipientAccountId">Recipient account identifier.</param>
/// <param name="RecipientDeviceId">Selected recipient device identifier.</param>
/// <param name="ClaimedPackageId">Selected key package identifier.</param>
/// <param name="Welcome">Base64 welcome message.</param>
/// <param name="Signature">Base64 signature.</param>
public sealed record ConversationInvitation(
    int Version,
    Guid ServiceId,
    Guid ConversationId,
    Guid SenderAccountId,
    Guid SenderDeviceId,
    Guid RecipientAccountId,
    Guid RecipientDeviceId,
    Guid ClaimedPackageId,
    string Welcome,
    string Signature)
{
    /// <summary>Displays no fields. The welcome remains secret.</summary>
    public override string ToString() => "Signed messenger conversation invitation (contents hidden)";
}
