/*
 * Immutable value record giving an envelope's cursor, Unix-seconds expiry and state.
 */
namespace TalviBex.Messenger.Contracts;

public sealed record EnvelopeReceipt(long Cursor, long ExpiresAtUnixSeconds, EnvelopeState State);
