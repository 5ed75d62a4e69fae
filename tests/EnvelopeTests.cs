/*
 * Round-trip and refusal tests for SolriZoEnvelope. Both tests share one static sender and one
 * static recipient key pair, seal "hello" for the recipient, and then open it either with the
 * right inputs or with exactly one input changed.
 */
using System.Security.Cryptography;
using System.Text;
using SolriZo.Crypto;

namespace SolriZo.Tests;

public class EnvelopeTests
{
    /// <summary>
    /// These are static, so the key pairs are made once for the class and not once per test.
    /// </summary>
    private static readonly SenderKeyPair Sender = SenderKeyPair.Create("sender-1");
    private static readonly RecipientKeyPair Recipient = RecipientKeyPair.Create("recipient-1");

    [Fact]
    public void SealedPackageOpensForItsRecipient()
    {
        using var recipientPublicKey = Recipient.ExportPublicKey();
        using var senderPublicKey = Sender.ExportPublicKey();
        var package = SolriZoEnvelope.Encrypt(Encoding.UTF8.GetBytes("hello"), Sender, recipientPublicKey, Recipient.KeyId);

        // The sender's public key is passed to Decrypt alongside the recipient's private key, so
        // opening a package also checks who sent it.
        Assert.Equal("hello", Encoding.UTF8.GetString(SolriZoEnvelope.Decrypt(package, Recipient.PrivateKey, senderPublicKey)));
    }

    [Fact]
    public void ChangedFieldWrongKeysAndOtherSuiteAreRefused()
    {
        using var recipientPublicKey = Recipient.ExportPublicKey();
        using var senderPublicKey = Sender.ExportPublicKey();
        var package = SolriZoEnvelope.Encrypt(Encoding.UTF8.GetBytes("hello"), Sender, recipientPublicKey, Recipient.KeyId);
        // Fresh keys of the same type, size and curve give wrong keys that differ only in their
        // value.
        using var otherRecipient = RSA.Create(3072);
        using var otherSender = ECDsa.Create(ECCurve.NamedCurves.nistP256);

        // Each line changes one thing: the recipient key id in the package, the recipient private
        // key, the sender key, or the key-wrap name in the suite. Each must throw
        // SolriZoCryptoException instead of returning plaintext.
        Assert.Throws<SolriZoCryptoException>(() => SolriZoEnvelope.Decrypt(package with { RecipientKeyId = "recipient-2" }, Recipient.PrivateKey, senderPublicKey));
        Assert.Throws<SolriZoCryptoException>(() => SolriZoEnvelope.Decrypt(package, otherRecipient, senderPublicKey));
        Assert.Throws<SolriZoCryptoException>(() => SolriZoEnvelope.Decrypt(package, Recipient.PrivateKey, otherSender));
        Assert.Throws<SolriZoCryptoException>(() => SolriZoEnvelope.Decrypt(package with { Algorithm = PackageAlgorithm.Current with { KeyWrap = "RSA-OAEP-SHA1" } }, Recipient.PrivateKey, senderPublicKey));
    }
}
