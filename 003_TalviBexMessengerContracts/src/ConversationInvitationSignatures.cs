/*
 * Builds a canonical byte string for a conversation invitation and checks an account-key ECDSA
 * signature over it. SigningBytes checks the version and every identifier, decodes the welcome,
 * and joins a fixed label, the identifiers, the welcome length and its hash with newlines. Verify
 * imports the account key, rebuilds those bytes and checks the signature against them, returning
 * false on the caught failures.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace TalviBex.Messenger.Contracts;

public static class ConversationInvitationSignatures
{
    /// <summary>
    /// 90 * 1024 = 92,160 bytes, used as the upper bound for the decoded welcome, with 1 as the
    /// lower bound.
    /// </summary>
    public const int MaximumWelcomeBytes = 90 * 1024;

    public static byte[] SigningBytes(ConversationInvitation invitation)
    {
        ArgumentNullException.ThrowIfNull(invitation);
        if (invitation.Version != 1
            || invitation.ServiceId == Guid.Empty
            || invitation.ConversationId == Guid.Empty
            || invitation.SenderAccountId == Guid.Empty
            || invitation.SenderDeviceId == Guid.Empty
            || invitation.RecipientAccountId == Guid.Empty
            || invitation.RecipientDeviceId == Guid.Empty
            || invitation.ClaimedPackageId == Guid.Empty)
        {
            throw new ArgumentException("Invalid conversation invitation.");
        }
        byte[] welcome = SessionSignatures.DecodeVariable(
            invitation.Welcome,
            1,
            MaximumWelcomeBytes);
        // Only the welcome's length and Base64 SHA-256 hash enter the signed text, so any change
        // to the welcome bytes changes the hash and fails verification.
        string welcomeHash = Convert.ToBase64String(SHA256.HashData(welcome));
        // Field order, the "N" hex form and the newline separator are part of what is signed, so
        // changing any of them makes existing signatures fail.
        return Encoding.UTF8.GetBytes(string.Join('\n',
            "talvibex/conversation-invitation/account/v1", invitation.ServiceId.ToString("N"),
            invitation.ConversationId.ToString("N"), invitation.SenderAccountId.ToString("N"),
            invitation.SenderDeviceId.ToString("N"), invitation.RecipientAccountId.ToString("N"),
            invitation.RecipientDeviceId.ToString("N"), invitation.ClaimedPackageId.ToString("N"),
            welcome.Length.ToString(CultureInfo.InvariantCulture), welcomeHash));
    }

    public static bool Verify(ConversationInvitation invitation, string accountKey)
    {
        try
        {
            byte[] accountSpki = SessionSignatures.Decode(accountKey, 91);
            using var signer = ECDsa.Create();
            signer.ImportSubjectPublicKeyInfo(accountSpki, out int consumed);
            // The key must be consumed exactly, be on the expected named curve and re-export to
            // identical bytes, so trailing data or other encodings are refused before the 64-byte
            // fixed-field r||s signature is checked.
            return consumed == accountSpki.Length
                && signer.ExportParameters(false).Curve.Oid.Value == "1.2.840.10045.3.1.7"
                && signer.ExportSubjectPublicKeyInfo().AsSpan().SequenceEqual(accountSpki)
                && signer.VerifyData(
                    SigningBytes(invitation), SessionSignatures.Decode(invitation.Signature, 64),
                    HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        }
        catch (Exception exception) when (exception is ArgumentException
            or CryptographicException or FormatException)
        {
            // A null invitation also lands here, because ArgumentNullException is an
            // ArgumentException.
            return false;
        }
    }
}
