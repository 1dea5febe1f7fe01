namespace TalviBex.Messenger.Contracts;

/// <summary>A known account's current identity plus a consumed device KeyPackage.</summary>
public sealed record ClaimedKeyPackage(
    Guid AccountId,
    string PublicId,
    string AccountKey,
    Guid DeviceId,
    string MlsIdentityKey,
    Guid PackageId,
    string KeyPackage)
{
    /// <summary>
    /// Replaces the generated record ToString, which would print the keys and KeyPackage.
    /// </summary>
    public override string ToString() => "Messenger contact and claimed key package (keys omitted)";
}
