namespace TalviBex.Messenger.Contracts;
/// <summary>States of an encrypted message envelope.</summary>
public enum EnvelopeState { Pending, Acknowledged, Expired }
/// <summary>States of an uploaded key package.</summary>
public enum KeyPackageState { Available, Claimed }
/// <summary>Public, version-locked resource limits for the relay and its clients.</summary>
public static class RelayLimits
{
    /// <summary>The currently supported protocol version.</summary>
    public const int Version = 1;
    /// <summary>The maximum uncompressed encrypted-envelope size in bytes.</summary>
    public const int EnvelopeBytes = 128 * 1024;
    /// <summary>The maximum number of server-defined records returned on one synchronization page.</summary>
    public const int PageSize = 16;
}
