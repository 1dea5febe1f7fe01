namespace TalviBex.Messenger.Contracts;

/// <summary>Request to consume one unclaimed KeyPackage for a known account.</summary>
public sealed record ClaimKeyPackageRequest(int Version, string PublicId);
