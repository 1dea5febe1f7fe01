namespace TalviBex.Core.RemoteAccess;

/// <summary>
/// A host key the server presented. TrustedFingerprint is null when none is stored for the host.
/// </summary>
public sealed record SshHostKeyInfo(
    string Host,
    int Port,
    string Algorithm,
    int KeyLength,
    string Fingerprint,
    string? TrustedFingerprint);
