/*
 * Keeps the trusted sender list as one JSON array under a single secret-store key. Every call
 * reloads and deserializes that array, with no cache. SaveAsync rewrites the whole array,
 * replacing any entry with the same key id and sorting by display name. GetPublicKeyAsync turns a
 * stored PEM into an ECDsa key.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace SolriZo.AppCore;

public sealed class TrustedSenderStore(ISecretStore secretStore)
{
    private const string StoreKey = "trusted.senders.v1";
    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive reading.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    public async Task<IReadOnlyList<TrustedSender>> ListAsync(CancellationToken cancellationToken = default)
    {
        return await LoadAsync(cancellationToken);
    }

    public async Task SaveAsync(TrustedSender sender, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(sender.KeyId))
        {
            throw new ArgumentException("Sender key id is required.", nameof(sender));
        }

        if (string.IsNullOrWhiteSpace(sender.PublicKeyPem))
        {
            throw new ArgumentException("Sender public key PEM is required.", nameof(sender));
        }

        // Validate before storing so the UI fails early on malformed identity material.
        using var validation = ECDsa.Create();
        // The imported key is discarded; only whether ImportFromPem throws matters.
        validation.ImportFromPem(sender.PublicKeyPem);

        // This is an upsert by KeyId: every entry with that id is dropped first, so saving an
        // existing id replaces it rather than duplicating it.
        var senders = (await LoadAsync(cancellationToken))
            .Where(existing => existing.KeyId != sender.KeyId)
            .Append(sender)
            .OrderBy(existing => existing.DisplayName)
            .ToArray();

        await secretStore.SetAsync(StoreKey, JsonSerializer.Serialize(senders, JsonOptions), cancellationToken);
    }

    public async Task<ECDsa?> GetPublicKeyAsync(string keyId, CancellationToken cancellationToken = default)
    {
        var sender = (await LoadAsync(cancellationToken)).FirstOrDefault(s => s.KeyId == keyId);
        if (sender is null)
        {
            return null;
        }

        // Each call creates a new key object, which the caller owns and should dispose.
        var ecdsa = ECDsa.Create();
        ecdsa.ImportFromPem(sender.PublicKeyPem);
        return ecdsa;
    }

    public async Task<TrustedSender?> GetAsync(string keyId, CancellationToken cancellationToken = default)
    {
        return (await LoadAsync(cancellationToken)).FirstOrDefault(s => s.KeyId == keyId);
    }

    private async Task<IReadOnlyList<TrustedSender>> LoadAsync(CancellationToken cancellationToken)
    {
        var json = await secretStore.GetAsync(StoreKey, cancellationToken);
        // An empty store, or a stored JSON null, yields an empty list.
        if (string.IsNullOrWhiteSpace(json))
        {
            return [];
        }

        return JsonSerializer.Deserialize<List<TrustedSender>>(json, JsonOptions) ?? [];
    }
}
