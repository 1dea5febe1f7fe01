/*
 * Checks that session proofs, conversation invitations and device revocations verify only when
 * unchanged and signed by the matching P-256 key. A P-384 public key stands in for a wrong key,
 * and altering one signed field must break verification. It also checks that Decode refuses
 * non-canonical base64 and that HashToken hashes the decoded token bytes. xUnit creates a fresh
 * instance for each test and calls Dispose after it, so the keys never cross tests.
 */
using System.Security.Cryptography;
using TalviBex.Messenger.Contracts;

namespace TalviBex.Tests;

public sealed class SignatureTests : IDisposable
{
    /// <summary>
    /// _key signs everything; only its public half is passed as the correct key.
    /// </summary>
    private readonly ECDsa _key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    private readonly ECDsa _otherCurve = ECDsa.Create(ECCurve.NamedCurves.nistP384);

    private string PublicKey => Convert.ToBase64String(_key.ExportSubjectPublicKeyInfo());
    private string OtherCurveKey => Convert.ToBase64String(_otherCurve.ExportSubjectPublicKeyInfo());

    /// <summary>
    /// IEEE P1363 gives the fixed r-then-s form, 64 bytes on P-256, instead of DER.
    /// </summary>
    private string Sign(byte[] data) =>
        Convert.ToBase64String(_key.SignData(data, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation));

    private static string Random(int bytes) => Convert.ToBase64String(RandomNumberGenerator.GetBytes(bytes));

    [Fact]
    public void SessionProofsVerifyOnlyUnchangedAndWithTheDeviceKey()
    {
        // The intent carries the hash of a random 32-byte token, not the token itself.
        var intent = new SessionIntent(1, Guid.NewGuid(), SessionSignatures.HashToken(Random(32)));
        var challenge = new SessionChallenge(Guid.NewGuid(), Guid.NewGuid(), Random(32), 1_900_000_000);
        var proof = new SessionProof(intent, challenge, Sign(SessionSignatures.SigningBytes(intent, challenge)));

        Assert.True(SessionSignatures.Verify(proof, PublicKey));
        // Moving ExpiresAt by one second breaks verification, so the expiry is part of the signed
        // bytes.
        Assert.False(SessionSignatures.Verify(proof with { Challenge = challenge with { ExpiresAt = 1_900_000_001 } }, PublicKey));
        // A valid signature must still fail against a key on another curve.
        Assert.False(SessionSignatures.Verify(proof, OtherCurveKey));
    }

    [Fact]
    public void SessionFieldsMustBeCanonicalAndTokensHashToSha256()
    {
        var token = new byte[32];
        token[0] = 7;
        var canonical = Convert.ToBase64String(token);
        // The last character before '=' carries two padding bits; setting one keeps the bytes.
        var noncanonical = canonical[..42] + "B=";

        // Decode must refuse this string even though it decodes to the same 32 bytes.
        Assert.Throws<ArgumentException>(() => SessionSignatures.Decode(noncanonical, 32));
        // The expected hash is taken over the raw token bytes, then base64 encoded.
        Assert.Equal(Convert.ToBase64String(SHA256.HashData(token)), SessionSignatures.HashToken(canonical));
    }

    [Fact]
    public void ConversationInvitationsVerifyOnlyUnchangedAndWithTheAccountKey()
    {
        var unsigned = new ConversationInvitation(1, Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid(),
            Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid(), Random(300), "");
        // The signature is computed over the record with an empty Signature, then set with a
        // with-expression.
        var invitation = unsigned with { Signature = Sign(ConversationInvitationSignatures.SigningBytes(unsigned)) };

        Assert.True(ConversationInvitationSignatures.Verify(invitation, PublicKey));
        // Replacing only the welcome payload must break verification.
        Assert.False(ConversationInvitationSignatures.Verify(invitation with { Welcome = Random(300) }, PublicKey));
        Assert.False(ConversationInvitationSignatures.Verify(invitation, OtherCurveKey));
    }

    [Fact]
    public void DeviceRevocationsVerifyOnlyUnchangedAndWithTheAccountKey()
    {
        var request = new DeviceRevocation(1, Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid());
        var proof = new DeviceRevocationProof(request, Sign(DeviceRevocationSignatures.SigningBytes(request)));

        Assert.True(DeviceRevocationSignatures.Verify(proof, PublicKey));
        // Changing only the revoked DeviceId must break verification.
        Assert.False(DeviceRevocationSignatures.Verify(proof with { Request = request with { DeviceId = Guid.NewGuid() } }, PublicKey));
        Assert.False(DeviceRevocationSignatures.Verify(proof, OtherCurveKey));
    }

    /// <summary>
    /// Both ECDsa instances hold native keys, so they are released when each test ends.
    /// </summary>
    public void Dispose()
    {
        _key.Dispose();
        _otherCurve.Dispose();
    }
}
