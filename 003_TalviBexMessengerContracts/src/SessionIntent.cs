/*
 * Versioned device intent carrying a token hash; equality compares all three fields.
 */
namespace TalviBex.Messenger.Contracts;

public sealed record SessionIntent(int Version, Guid DeviceId, string TokenHash);
