namespace TalviBex.Messenger.Contracts;

/// <summary>Receipts of a set of KeyPackages.</summary>
public sealed record KeyPackageInventory(IReadOnlyList<KeyPackageReceipt> Packages);
