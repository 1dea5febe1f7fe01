namespace TalviBex.Messenger.Contracts;

/// <summary>A receipt for one stored KeyPackage.</summary>
public sealed record KeyPackageReceipt(Guid PackageId, KeyPackageState State, long CreatedAt);
