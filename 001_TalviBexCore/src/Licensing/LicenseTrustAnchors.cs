/*
 * Embeds key identifiers with matching PEM-encoded public keys, one pair for the root key and one
 * for the lease key. Because these are only public keys, they can verify signatures but cannot
 * produce them.
 */
namespace TalviBex.Core.Licensing;

public static class LicenseTrustAnchors
{
    public const string RootKeyId = "root-2026-01";
    public const string LeaseKeyId = "lease-2026-01";
    public const string RootPublicKeyPem = """
-----BEGIN PUBLIC KEY-----
MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEn861g9o+L5i4k3JKuNsT5EXwDkpH
kvQyLJfzjEN9O4N3dOJNKgz7vELy2XzyXl6+lWOhfA2lxSaewaA2k5uEDA==
-----END PUBLIC KEY-----
""";
    public const string LeasePublicKeyPem = """
-----BEGIN PUBLIC KEY-----
MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEcjAz20/MoE4AupjJ03tL5ZjUZkp1
VdVsVEfNAdbsrgr7XpPYaHsxi6PDrnQXeb8vo4zbvaK3uJXdBpF+w1p5sA==
-----END PUBLIC KEY-----
""";
}
