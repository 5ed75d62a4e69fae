using System.Security.Cryptography;

namespace SolriZo.AppCore;

/// <summary>
/// Keeps the device's RSA recipient key as a PKCS#8 PEM in the secret store under one fixed key.
/// </summary>
public sealed class DeviceKeyService(ISecretStore secretStore)
{
    private const string PrivateKeyKey = "device.recipient.privateKey.v1";
    // The same size that RecipientKeyPair.Create defaults to, so the wrapped envelope descriptor fits.
    private const int KeySizeBits = 3072;

    public async Task<RSA> GetPrivateKeyAsync(CancellationToken cancellationToken = default)
    {
        var privateKeyPem = await secretStore.GetAsync(PrivateKeyKey, cancellationToken);
        if (privateKeyPem is null)
        {
            // The key is made on first use, so either method may be the first one called.
            using var created = RSA.Create(KeySizeBits);
            privateKeyPem = created.ExportPkcs8PrivateKeyPem();
            await secretStore.SetAsync(PrivateKeyKey, privateKeyPem, cancellationToken);
        }

        // A new key object is returned each time; the caller owns and disposes it.
        var privateKey = RSA.Create();
        privateKey.ImportFromPem(privateKeyPem);
        return privateKey;
    }

    public async Task<RecipientIdentity> GetOrCreateRecipientAsync(CancellationToken cancellationToken = default)
    {
        using var privateKey = await GetPrivateKeyAsync(cancellationToken);
        var publicKeyPem = privateKey.ExportSubjectPublicKeyInfoPem();
        return new RecipientIdentity(ComputeKeyId(publicKeyPem), publicKeyPem);
    }

    public static string ComputeKeyId(string publicKeyPem)
    {
        // The id is taken over the DER form rather than the PEM text, so line breaks or headers do
        // not change it.
        using var publicKey = RSA.Create();
        publicKey.ImportFromPem(publicKeyPem);
        return Convert.ToHexStringLower(SHA256.HashData(publicKey.ExportSubjectPublicKeyInfo()));
    }
}
