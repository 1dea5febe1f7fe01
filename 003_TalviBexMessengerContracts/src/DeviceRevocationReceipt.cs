namespace TalviBex.Messenger.Contracts;

/// <summary>Server acknowledgement that a device authorisation has been revoked.</summary>
/// <param name="ServiceId">Messenger service fingerprint.</param>
/// <param name="AccountId">Revoked owning account identifier.</param>
/// <param name="DeviceId">Revoked device identifier.</param>
/// <param name="RevokedAt">Time at which the server processed the revocation.</param>
public sealed record DeviceRevocationReceipt(Guid ServiceId, Guid AccountId, Guid DeviceId, long RevokedAt);
