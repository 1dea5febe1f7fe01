namespace TalviBex.Core.Security;

/// <summary>
/// A server certificate that was refused. Thumbprint is the SHA-256 hash in hex.
/// </summary>
public sealed record UntrustedCertificateInfo(string Thumbprint, string Subject, string Issuer, string ExpiresOn);
