namespace TalviBex.Messenger.Contracts;

/// <summary>Signed assertion that one account device has been revoked.</summary>
/// <param name="Version">Contract version: 1.</param>
/// <param name="ServiceId">Messenger service fingerprint.</param>
/// <param name="AccountId">Account owning the revoked device.</param>
/// <param name="DeviceId">Identifier of the device being revoked.</param>
public sealed record DeviceRevocation(int Version, Guid ServiceId, Guid AccountId, Guid DeviceId);
