/*
 * Immutable mailbox envelope carrying identifiers, cursor, expiry and ciphertext.
 */
namespace TalviBex.Messenger.Contracts;

public sealed record MailboxEnvelope(
    Guid EnvelopeId,
    Guid SenderDeviceId,
    long Cursor,
    long ExpiresAtUnixSeconds,
    string Ciphertext)
{
    /// <summary>
    /// Replaces the record-generated ToString, so logging prints no identifiers or ciphertext.
    /// </summary>
    public override string ToString()
    {
        return "Mailbox envelope (contents hidden)";
    }
}
