namespace TalviBex.Messenger.Contracts;

/// <summary>Request to resolve one Messenger device reference.</summary>
public sealed record ResolveMessengerDeviceRequest(int Version, Guid DeviceId);
