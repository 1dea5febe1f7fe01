namespace TalviBex.Messenger.Contracts;

/// <summary>
/// Publishes one base64 MLS key-package wire message under the authenticated account.
/// </summary>
/// <param name="Version">Contract version: 1.</param>
/// <param name="PackageId">Identifier embedded in the key-package message.</param>
/// <param name="KeyPackage">MLS key-package message.</param>
public sealed record PublishKeyPackage(int Version, Guid PackageId, string KeyPackage)
{
    /// <summary>Displays no fields. The package itself remains secret.</summary>
    public override string ToString() => "Messenger MLS key package (contents hidden)";
}
