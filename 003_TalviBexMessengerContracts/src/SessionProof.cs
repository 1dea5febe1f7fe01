/*
 * Bundles an intent and a challenge with a signature string in one immutable record.
 */
namespace TalviBex.Messenger.Contracts;

public sealed record SessionProof(SessionIntent Intent, SessionChallenge Challenge, string Signature);
