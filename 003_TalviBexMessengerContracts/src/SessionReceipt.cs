/*
 * Immutable receipt linking service, account and device identifiers to an expiry value.
 */
namespace TalviBex.Messenger.Contracts;

public sealed record SessionReceipt(
    Guid ServiceId,
    Guid AccountId,
    Guid DeviceId,
    long ExpiresAt);
