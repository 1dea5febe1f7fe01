namespace TalviBex.Messenger.Contracts;

/// <summary>An account's current Messenger directory device reference; keys are left out of its text form.</summary>
public sealed record MessengerDeviceCard(
    Guid AccountId,
    string PublicId,
    string AccountKey,
    Guid DeviceId,
    string MlsIdentityKey)
{
    /// <summary>
    /// Replaces the generated record ToString, which would print both key strings.
    /// </summary>
    public override string ToString() => "Messenger device card (keys omitted)";
}
