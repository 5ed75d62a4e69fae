/*
 * Encrypts a payload for one recipient under a fresh AES-256-GCM key, signs the package fields
 * with the sender's P-256 ECDSA key, and wraps the session key and signature together for the
 * recipient with RSA-OAEP-SHA256. Encrypt returns an EncryptedPackage whose byte fields are all
 * Base64 text. Decrypt reverses the steps: it checks the algorithm set, unwraps the descriptor,
 * verifies the signature over a payload rebuilt by BuildSignaturePayload, and then authenticates
 * and decrypts the content. Both sides build the signed payload from the Base64 strings and
 * PackageAlgorithm.Current, so any change to field encoding or order must be made in both places.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace SolriZo.Crypto;

public sealed record PackageAlgorithm(string Version, string ContentEncryption, string KeyWrap, string Signature, string Hash)
{
    /// <summary>
    /// Records compare by value, so ValidateAlgorithm accepts a package only when all five strings
    /// equal these, including Hash.
    /// </summary>
    public static PackageAlgorithm Current { get; } = new("solrizo-envelope-v1", "AES-256-GCM", "RSA-OAEP-SHA256", "ECDSA-P256-SHA256", "SHA-256");
}

/// <summary>
/// WrappedDescriptor holds the RSA-encrypted JSON SignedSessionKey, so the AES key and the
/// signature appear only inside it and never in the clear.
/// </summary>
public sealed record EncryptedPackage(
    string SenderKeyId,
    string RecipientKeyId,
    PackageAlgorithm Algorithm,
    string Nonce,
    string Ciphertext,
    string Tag,
    string Aad,
    string WrappedDescriptor);

internal sealed record SignedSessionKey(string SessionKey, string Signature, DateTimeOffset CreatedUtc);

public sealed record SenderKeyPair(string KeyId, ECDsa PrivateKey)
{
    public static SenderKeyPair Create(string keyId) => new(keyId, ECDsa.Create(ECCurve.NamedCurves.nistP256));

    /// <summary>
    /// Builds a new ECDsa holding only the public half, copied through a SubjectPublicKeyInfo
    /// export and import; the caller owns the returned object.
    /// </summary>
    public ECDsa ExportPublicKey()
    {
        var publicKey = ECDsa.Create();
        publicKey.ImportSubjectPublicKeyInfo(PrivateKey.ExportSubjectPublicKeyInfo(), out _);
        return publicKey;
    }
}

public sealed record RecipientKeyPair(string KeyId, RSA PrivateKey)
{
    /// <summary>
    /// With OAEP-SHA256 the largest wrappable input is the modulus size minus 66 bytes, for example
    /// 384 - 66 = 318 bytes at the default 3072 bits, and the JSON descriptor must fit in that.
    /// </summary>
    public static RecipientKeyPair Create(string keyId, int keySizeBits = 3072) => new(keyId, RSA.Create(keySizeBits));

    public RSA ExportPublicKey()
    {
        var publicKey = RSA.Create();
        publicKey.ImportSubjectPublicKeyInfo(PrivateKey.ExportSubjectPublicKeyInfo(), out _);
        return publicKey;
    }
}

public static class SolriZoEnvelope
{
    private const int AesKeySizeBytes = 32;
    /// <summary>
    /// 12 bytes is the standard GCM nonce size; Encrypt draws a new random key for every call, so a
    /// nonce is never paired with an earlier key.
    /// </summary>
    private const int NonceSizeBytes = 12;
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    public static EncryptedPackage Encrypt(
        ReadOnlySpan<byte> plaintext,
        SenderKeyPair sender,
        RSA recipientPublicKey,
        string recipientKeyId,
        ReadOnlySpan<byte> aad = default,
        TimeProvider? timeProvider = null)
    {
        ArgumentNullException.ThrowIfNull(sender);
        ArgumentNullException.ThrowIfNull(recipientPublicKey);
        if (string.IsNullOrWhiteSpace(sender.KeyId))
            throw new ArgumentException("Sender key id is required.", nameof(sender));
        if (string.IsNullOrWhiteSpace(recipientKeyId))
            throw new ArgumentException("Recipient key id is required.", nameof(recipientKeyId));

        var key = RandomNumberGenerator.GetBytes(AesKeySizeBytes);
        var nonce = RandomNumberGenerator.GetBytes(NonceSizeBytes);
        var ciphertext = new byte[plaintext.Length];
        var tag = new byte[16];
        // A default aad becomes a zero-length array and still goes through the same Base64 and
        // hashing steps on both sides.
        var aadBytes = aad.ToArray();

        // The 16-byte tag is the full 128-bit GCM tag. The ciphertext has exactly the plaintext's
        // length because GCM adds no padding.
        using (var aes = new AesGcm(key, tag.Length))
            aes.Encrypt(nonce, plaintext, ciphertext, tag, aadBytes);

        var sessionKey = Convert.ToBase64String(key);
        var nonceText = Convert.ToBase64String(nonce);
        var ciphertextText = Convert.ToBase64String(ciphertext);
        var tagText = Convert.ToBase64String(tag);
        var aadText = Convert.ToBase64String(aadBytes);

        // The signature covers the Base64 text forms, so Decrypt must rebuild the payload from the
        // package strings exactly as they are stored.
        var signaturePayload = BuildSignaturePayload(sender.KeyId, recipientKeyId, sessionKey, nonceText, ciphertextText, tagText, aadText);
        var signature = sender.PrivateKey.SignData(signaturePayload, HashAlgorithmName.SHA256);
        // The signature travels inside the descriptor that is wrapped next, so only the holder of
        // the recipient's private key can read or check it.
        var descriptor = JsonSerializer.SerializeToUtf8Bytes(new SignedSessionKey(sessionKey, Convert.ToBase64String(signature), (timeProvider ?? TimeProvider.System).GetUtcNow()), JsonOptions);

        // The whole descriptor is wrapped, not just the key; RSA Encrypt throws if the descriptor
        // exceeds the OAEP limit for the recipient key size.
        var wrappedDescriptor = recipientPublicKey.Encrypt(descriptor, RSAEncryptionPadding.OaepSHA256);
        // The raw key is zeroed only here, after its last use in the signature payload and the
        // descriptor.
        CryptographicOperations.ZeroMemory(key);
        return new EncryptedPackage(sender.KeyId, recipientKeyId, PackageAlgorithm.Current, nonceText, ciphertextText, tagText, aadText, Convert.ToBase64String(wrappedDescriptor));
    }

    public static byte[] Decrypt(EncryptedPackage package, RSA recipientPrivateKey, ECDsa senderPublicKey)
    {
        ArgumentNullException.ThrowIfNull(package);
        ArgumentNullException.ThrowIfNull(recipientPrivateKey);
        ArgumentNullException.ThrowIfNull(senderPublicKey);
        // The algorithm is checked before any RSA work, so a package built with another algorithm
        // set fails early with SolriZoCryptoException.
        ValidateAlgorithm(package.Algorithm);

        byte[] descriptorBytes;
        try
        {
            // A wrong recipient key or altered wrapped descriptor surfaces as
            // SolriZoCryptoException rather than CryptographicException.
            descriptorBytes = recipientPrivateKey.Decrypt(Convert.FromBase64String(package.WrappedDescriptor), RSAEncryptionPadding.OaepSHA256);
        }
        catch (CryptographicException ex)
        {
            throw new SolriZoCryptoException("The session descriptor could not be unwrapped for this recipient.", ex);
        }

        // Malformed Base64 in package fields throws FormatException, not SolriZoCryptoException.
        var descriptor = JsonSerializer.Deserialize<SignedSessionKey>(descriptorBytes, JsonOptions) ?? throw new SolriZoCryptoException("The wrapped session descriptor is invalid.");
        // This uses the key ids and fields from the package together with the key from the
        // descriptor. A changed id, nonce, ciphertext, tag or aad therefore fails verification
        // before any decryption runs.
        var signaturePayload = BuildSignaturePayload(package.SenderKeyId, package.RecipientKeyId, descriptor.SessionKey, package.Nonce, package.Ciphertext, package.Tag, package.Aad);
        var signature = Convert.FromBase64String(descriptor.Signature);
        if (!senderPublicKey.VerifyData(signaturePayload, signature, HashAlgorithmName.SHA256))
            throw new SolriZoCryptoException("The sender signature is invalid.");

        var aad = Convert.FromBase64String(package.Aad);
        var ciphertext = Convert.FromBase64String(package.Ciphertext);
        var key = Convert.FromBase64String(descriptor.SessionKey);
        var nonce = Convert.FromBase64String(package.Nonce);
        var tag = Convert.FromBase64String(package.Tag);
        var plaintext = new byte[ciphertext.Length];
        try
        {
            using var aes = new AesGcm(key, tag.Length);
            aes.Decrypt(nonce, ciphertext, tag, plaintext, aad);
        }
        catch (CryptographicException ex)
        {
            throw new SolriZoCryptoException("Payload authentication failed.", ex);
        }
        finally
        {
            // The finally block zeroes the decoded key on both success and authentication failure.
            CryptographicOperations.ZeroMemory(key);
        }

        return plaintext;
    }

    private static void ValidateAlgorithm(PackageAlgorithm algorithm)
    {
        // The message names only Version, even when a different field caused the mismatch.
        if (algorithm != PackageAlgorithm.Current)
            throw new SolriZoCryptoException($"Unsupported package algorithm: {algorithm.Version}.");
    }

    private static byte[] BuildSignaturePayload(string senderKeyId, string recipientKeyId, string sessionKey, string nonce, string ciphertext, string tag, string aad)
    {
        // Eleven fields are joined with '|', for example
        // "solrizo-envelope-v1|AES-256-GCM|RSA-OAEP-SHA256|ECDSA-P256-SHA256|s1|r1|key|nonce|H(ct)|tag|H(aad)".
        // Ciphertext and aad enter as SHA-256 digests, so the payload length does not grow with
        // the message.
        var values = string.Join('|',
            PackageAlgorithm.Current.Version,
            PackageAlgorithm.Current.ContentEncryption,
            PackageAlgorithm.Current.KeyWrap,
            PackageAlgorithm.Current.Signature,
            senderKeyId,
            recipientKeyId,
            sessionKey,
            nonce,
            Convert.ToBase64String(SHA256.HashData(Convert.FromBase64String(ciphertext))),
            tag,
            Convert.ToBase64String(SHA256.HashData(Convert.FromBase64String(aad))));

        return Encoding.UTF8.GetBytes(values);
    }
}

/// <summary>
/// Raised for an unsupported algorithm, a failed unwrap, a null descriptor, a bad signature and a
/// failed GCM authentication; where a CryptographicException caused it, that exception is kept as
/// the inner exception.
/// </summary>
public sealed class SolriZoCryptoException : Exception
{
    public SolriZoCryptoException(string message) : base(message) { }
    public SolriZoCryptoException(string message, Exception innerException) : base(message, innerException) { }
}
