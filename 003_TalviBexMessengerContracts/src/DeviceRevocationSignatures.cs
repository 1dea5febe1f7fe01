/*
 * Builds canonical signing bytes for a device revocation and verifies an account-key ECDSA
 * signature over them. Verify checks the key and signature the same way the
 * conversation-invitation verifier does.
 */
using System.Security.Cryptography;
using System.Text;

namespace TalviBex.Messenger.Contracts;

public static class DeviceRevocationSignatures
{
    public static byte[] SigningBytes(DeviceRevocation request)
    {
        ArgumentNullException.ThrowIfNull(request);
        if (request.Version != 1
            || request.ServiceId == Guid.Empty || request.AccountId == Guid.Empty
            || request.DeviceId == Guid.Empty)
        {
            throw new ArgumentException("Invalid device revocation.");
        }
        // The result is the label line followed by three 32-digit hex lines, with no trailing
        // newline. The distinct label keeps a revocation signature from matching other signed
        // kinds.
        return Encoding.UTF8.GetBytes(string.Join('\n',
            "talvibex/device-revocation/account/v1", request.ServiceId.ToString("N"),
            request.AccountId.ToString("N"), request.DeviceId.ToString("N")));
    }

    public static bool Verify(DeviceRevocationProof proof, string accountKey)
    {
        // A null proof or missing request returns false before any key or signature is decoded.
        if (proof?.Request is null) return false;
        try
        {
            byte[] accountSpki = SessionSignatures.Decode(accountKey, 91);
            using var signer = ECDsa.Create();
            signer.ImportSubjectPublicKeyInfo(accountSpki, out int consumed);
            // Exact consumption, curve match and identical re-export reject padded or
            // non-canonical key encodings.
            return consumed == accountSpki.Length
                && signer.ExportParameters(false).Curve.Oid.Value == "1.2.840.10045.3.1.7"
                && signer.ExportSubjectPublicKeyInfo().AsSpan().SequenceEqual(accountSpki)
                && signer.VerifyData(
                    SigningBytes(proof.Request), SessionSignatures.Decode(proof.Signature, 64),
                    HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        }
        catch (Exception exception) when (exception is ArgumentException
            or CryptographicException or FormatException) { return false; }
    }
}
