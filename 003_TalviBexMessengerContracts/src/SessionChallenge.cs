/*
 * Immutable challenge data: service, challenge identifier, nonce text and expiry value.
 */
namespace TalviBex.Messenger.Contracts;

public sealed record SessionChallenge(Guid ServiceId, Guid ChallengeId, string Nonce, long ExpiresAt);
