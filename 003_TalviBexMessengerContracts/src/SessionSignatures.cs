using System.Globalization;
using System.Security.Cryptography;
using System.Text;
namespace TalviBex.Messenger.Contracts;
/// <summary>Provides deterministic session-intent canonicalization, signing-byte construction, verification, and proof-of-possession token hashing.</summary>
public static class SessionSignatures
{
    /// <summary>Decodes one canonical field of an exact byte length.</summary>
    public static byte[] Decode(string value, int size)
    {
        // The length check runs before decoding, which bounds the work. A 32-byte field must be
        // exactly 44 characters, a 64-byte field 88, and a 91-byte field 124.
        if (value is null || value.Length != (size + 2) / 3 * 4) throw new ArgumentException("Invalid session field.");
        var bytes = Convert.FromBase64String(value);
        // The round trip rejects other spellings of the same bytes, such as nonzero padding bits.
        // Each value therefore has exactly one accepted string, so signed bytes cannot vary.
        if (bytes.Length != size || Convert.ToBase64String(bytes) != value) throw new ArgumentException("Noncanonical session field.");
        return bytes;
    }
    /// <summary>Decodes one canonical opaque field whose decoded length is within an inclusive range.</summary>
    public static byte[] DecodeVariable(string value, int minimum, int maximum)
    {
        // This caps the encoded length before decoding. For example, a maximum of 100 bytes allows
        // at most 136 characters.
        if (value is null || minimum < 0 || maximum < minimum || value.Length > 4 * ((maximum + 2) / 3)) throw new ArgumentException("Invalid encoded field.");
        var bytes = Convert.FromBase64String(value);
        if (bytes.Length < minimum || bytes.Length > maximum || Convert.ToBase64String(bytes) != value) throw new ArgumentException("Noncanonical encoded field.");
        return bytes;
    }
    /// <summary>Encodes the versioned UTF-8 intent fields exactly once, in the documented order.</summary>
    public static byte[] IntentBytes(SessionIntent intent)
    {
        ArgumentNullException.ThrowIfNull(intent);
        if (intent.Version != 1 || intent.DeviceId == Guid.Empty)
            throw new ArgumentException("Invalid session intent.");
        Decode(intent.TokenHash, 32);
        return Encoding.UTF8.GetBytes(string.Join('\n', ["talvibex/session/intent/v1", intent.DeviceId.ToString("N"), intent.TokenHash]));
    }
    /// <summary>Encodes the exact byte string signed by a device for one retrieval challenge and request intent.</summary>
    public static byte[] SigningBytes(SessionIntent intent, SessionChallenge challenge)
    {
        ArgumentNullException.ThrowIfNull(challenge);
        if (challenge.ServiceId == Guid.Empty || challenge.ChallengeId == Guid.Empty || challenge.ExpiresAt <= 0)
            throw new ArgumentException("Invalid session challenge.");
        Decode(challenge.Nonce, 32);
        // Newline separators cannot be ambiguous because no field contains a newline. GUIDs use
        // the "N" hex form and the expiry uses invariant digits, so every machine produces
        // identical bytes.
        return Encoding.UTF8.GetBytes(string.Join('\n', ["talvibex/session/device/v1",
            challenge.ServiceId.ToString("N"), challenge.ChallengeId.ToString("N"), challenge.Nonce,
            challenge.ExpiresAt.ToString(CultureInfo.InvariantCulture), Convert.ToBase64String(SHA256.HashData(IntentBytes(intent)))]));
    }
    /// <summary>Verifies a P-256 proof exclusively from the submitted intent and challenge and an external public-key pin.</summary>
    public static bool Verify(SessionProof proof, string publicKey)
    {
        if (proof?.Intent is null || proof.Challenge is null) return false;
        try
        {
            var spki = Decode(publicKey, 91);
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportSubjectPublicKeyInfo(spki, out var read);
            // The key must be P-256, and its re-exported SPKI must equal the input byte for byte.
            // This rejects alternative encodings of the same key and any trailing data.
            if (read != spki.Length || ecdsa.ExportParameters(false).Curve.Oid.Value != "1.2.840.10045.3.1.7" ||
                !ecdsa.ExportSubjectPublicKeyInfo().AsSpan().SequenceEqual(spki)) return false;
            return ecdsa.VerifyData(SigningBytes(proof.Intent, proof.Challenge), Decode(proof.Signature, 64),
                HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        }
        catch (Exception ex) when (ex is FormatException or ArgumentException or CryptographicException)
        {
            return false;
        }
    }
    /// <summary>Returns the SHA-256 digest of canonical high-entropy token bytes.</summary>
    public static string HashToken(string token) => Convert.ToBase64String(SHA256.HashData(Decode(token, 32)));
}
