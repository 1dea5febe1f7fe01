namespace TalviBex.Messenger.Contracts;

/// <summary>A signed device-revocation request.</summary>
/// <param name="Request">Revocation being authorised.</param>
/// <param name="Signature">Signature over the request.</param>
public sealed record DeviceRevocationProof(DeviceRevocation Request, string Signature);
