/*
 * Holds envelopes and a next cursor; record equality compares the list by reference.
 */
namespace TalviBex.Messenger.Contracts;

public sealed record MailboxPage(IReadOnlyList<MailboxEnvelope> Envelopes, long NextCursor);
