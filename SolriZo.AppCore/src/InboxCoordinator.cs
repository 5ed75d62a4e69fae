/*
 * Coordinates one device's relay inbox using injected stores for settings, the device recipient
 * key and trusted-sender keys, plus a relay client that fetches encrypted packages. RefreshAsync
 * lists the configured blind inbox and turns its packages into summaries ordered newest first.
 * DecryptAsync takes one of those summaries and checks that it is addressed to this device's key
 * and comes from a trusted sender. Only then does it open the envelope with
 * SolriZoEnvelope.Decrypt. The remaining public methods pass straight through to the stores.
 */
namespace SolriZo.AppCore;

using System.Security.Cryptography;
using System.Text;
using SolriZo.Crypto;

public sealed record AppSettings(string RelayBaseUrl, string BlindInboxId, bool AllowInsecureDevelopmentRelay = false);
public sealed record RecipientIdentity(string KeyId, string PublicKeyPem);
public sealed record TrustedSender(string KeyId, string DisplayName, string PublicKeyPem);
/// <summary>
/// CreatedUtc, ExpiresUtc and OpaqueTags are nullable because a relay entry may omit them.
/// </summary>
public sealed record RelayPackage(string Id, string BlindInboxId, EncryptedPackage Package, DateTimeOffset? CreatedUtc, DateTimeOffset? ExpiresUtc, IReadOnlyDictionary<string, string>? OpaqueTags);

public sealed class InboxCoordinator
{
    private readonly RelayPackageClient _relayClient;
    private readonly DeviceKeyService _deviceKeys;
    private readonly TrustedSenderStore _trustedSenders;
    private readonly AppSettingsStore _settingsStore;

    public InboxCoordinator(RelayPackageClient relayClient, DeviceKeyService deviceKeys, TrustedSenderStore trustedSenders, AppSettingsStore settingsStore)
    {
        _relayClient = relayClient;
        _deviceKeys = deviceKeys;
        _trustedSenders = trustedSenders;
        _settingsStore = settingsStore;
    }

    public Task<AppSettings> GetSettingsAsync(CancellationToken cancellationToken = default) => _settingsStore.GetAsync(cancellationToken);
    public Task SaveSettingsAsync(AppSettings settings, CancellationToken cancellationToken = default) => _settingsStore.SaveAsync(settings, cancellationToken);
    public Task<RecipientIdentity> GetOrCreateRecipientAsync(CancellationToken cancellationToken = default) => _deviceKeys.GetOrCreateRecipientAsync(cancellationToken);
    public Task<IReadOnlyList<TrustedSender>> ListTrustedSendersAsync(CancellationToken cancellationToken = default) => _trustedSenders.ListAsync(cancellationToken);
    public Task SaveTrustedSenderAsync(TrustedSender sender, CancellationToken cancellationToken = default) => _trustedSenders.SaveAsync(sender, cancellationToken);

    public async Task<IReadOnlyList<InboxPackageSummary>> RefreshAsync(CancellationToken cancellationToken = default)
    {
        // Settings are read again on every refresh, so a relay URL or inbox id saved earlier takes
        // effect on the next call.
        var settings = await _settingsStore.GetAsync(cancellationToken);
        var packages = await _relayClient.ListInboxAsync(new Uri(settings.RelayBaseUrl), settings.BlindInboxId, cancellationToken);
        // Entries with a blank Id are dropped, and null CreatedUtc values sort last in descending
        // order. For example, packages created at 10:00, at null and at 09:00 come out as 10:00,
        // 09:00, null.
        return packages
            .Where(p => !string.IsNullOrWhiteSpace(p.Id))
            .Select(p => new InboxPackageSummary(p.Id, p.Package.SenderKeyId, p.Package.RecipientKeyId, p.CreatedUtc, p.ExpiresUtc, p))
            .OrderByDescending(p => p.CreatedUtc)
            .ToArray();
    }

    public async Task<DecryptedPackage> DecryptAsync(InboxPackageSummary summary, CancellationToken cancellationToken = default)
    {
        // The private key is disposed when the method returns, whether or not decryption succeeds.
        using var recipientPrivateKey = await _deviceKeys.GetPrivateKeyAsync(cancellationToken);
        var recipient = await _deviceKeys.GetOrCreateRecipientAsync(cancellationToken);
        // Key ids must match exactly under ordinal comparison, and a mismatch throws before any
        // cryptographic work is done.
        if (!string.Equals(summary.RecipientKeyId, recipient.KeyId, StringComparison.Ordinal))
        {
            throw new InvalidOperationException($"Package recipient '{summary.RecipientKeyId}' does not match this device '{recipient.KeyId}'.");
        }

        // A null public key means the sender was never imported, so decryption stops with an
        // error.
        using var senderPublicKey = await _trustedSenders.GetPublicKeyAsync(summary.SenderKeyId, cancellationToken)
            ?? throw new InvalidOperationException($"Sender '{summary.SenderKeyId}' is not trusted. Import its public key first.");
        // This lookup only supplies a display name, and the result falls back to the raw sender
        // key id when no record is found.
        var sender = await _trustedSenders.GetAsync(summary.SenderKeyId, cancellationToken);
        var plaintext = SolriZoEnvelope.Decrypt(summary.RelayPackage.Package, recipientPrivateKey, senderPublicKey);
        // The plaintext is returned both as UTF-8 text and as raw bytes, so binary content is
        // still available even if decoding replaces invalid bytes.
        return new DecryptedPackage(summary.Id, sender?.DisplayName ?? summary.SenderKeyId, Encoding.UTF8.GetString(plaintext), plaintext);
    }
}
