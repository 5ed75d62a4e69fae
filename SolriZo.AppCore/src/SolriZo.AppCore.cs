/*
 * Defines the record shapes for relay inbox entries, decrypted content and bundle grants, plus a
 * client that exchanges JSON with a relay over HTTP. RelayPackageClient can list an inbox, fetch
 * one package or post one. EncryptAndPostAsync seals the plaintext with SolriZoEnvelope for an RSA
 * recipient key and then hands the package to PostPackageAsync, so the encrypting path reuses the
 * same POST. The client keeps no state other than the injected HttpClient.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading;
using System.Threading.Tasks;
using SolriZo.Crypto;

namespace SolriZo.AppCore;

public sealed record InboxPackageSummary(
    string Id,
    string SenderKeyId,
    string RecipientKeyId,
    DateTimeOffset? CreatedUtc,
    DateTimeOffset? ExpiresUtc,
    RelayPackage RelayPackage);

public sealed record DecryptedPackage(
    string PackageId,
    string SenderName,
    string Text,
    byte[] Bytes);

public sealed record BundleGrant(
    string Token,
    string BundleName,
    IReadOnlyList<string> PackageIds,
    DateTimeOffset ExpiresUtc,
    string Payload,
    string? IssuerKeyId,
    string? IssuerPublicKeyPem);

public sealed record DirectBundleGrant(
    string Token,
    string BundleName,
    IReadOnlyDictionary<string, string> Fields,
    DateTimeOffset ExpiresUtc,
    string Payload,
    string? IssuerKeyId,
    string? IssuerPublicKeyPem);

public sealed class RelayPackageClient
{
    private readonly HttpClient _httpClient;

    public RelayPackageClient(HttpClient httpClient)
    {
        _httpClient = httpClient;
    }

    public async Task<IReadOnlyList<RelayPackage>> ListInboxAsync(
        Uri relayBaseUrl,
        string blindInboxId,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(relayBaseUrl);
        if (string.IsNullOrWhiteSpace(blindInboxId))
        {
            throw new ArgumentException("Blind inbox id is required.", nameof(blindInboxId));
        }

        // The path starts with "/", so it resolves from the host root and replaces any path on
        // relayBaseUrl. Escaping keeps an id that contains "/" or "?" inside a single path
        // segment.
        var url = new Uri(relayBaseUrl, $"/api/inboxes/{Uri.EscapeDataString(blindInboxId)}/packages");
        var packages = await _httpClient.GetFromJsonAsync<IReadOnlyList<RelayPackage>>(url, cancellationToken);
        // GetFromJsonAsync throws on a non-success status. A JSON null body becomes an empty list,
        // so callers never receive null.
        return packages ?? Array.Empty<RelayPackage>();
    }

    public async Task<RelayPackage> GetPackageAsync(
        Uri relayBaseUrl,
        string packageId,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(relayBaseUrl);
        if (string.IsNullOrWhiteSpace(packageId))
        {
            throw new ArgumentException("Package id is required.", nameof(packageId));
        }

        var url = new Uri(relayBaseUrl, $"/api/packages/{Uri.EscapeDataString(packageId)}");
        var package = await _httpClient.GetFromJsonAsync<RelayPackage>(url, cancellationToken);
        // Unlike the inbox listing, a JSON null body here is an error rather than an empty result.
        return package ?? throw new InvalidOperationException("Relay returned an empty package response.");
    }

    public async Task<RelayPackage> PostPackageAsync(
        Uri relayBaseUrl,
        RelayPackage package,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(relayBaseUrl);
        ArgumentNullException.ThrowIfNull(package);

        using var response = await _httpClient.PostAsJsonAsync(new Uri(relayBaseUrl, "/api/packages"), package, cancellationToken);
        // A non-success status throws HttpRequestException before the body is read. The value
        // returned is whatever the relay sends back, not the package object that was posted.
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<RelayPackage>(cancellationToken)
               ?? throw new InvalidOperationException("Relay returned an empty package response.");
    }

    public async Task<RelayPackage> EncryptAndPostAsync(
        Uri relayBaseUrl,
        string blindInboxId,
        byte[] plaintext,
        SenderKeyPair sender,
        string recipientPublicKeyPem,
        string recipientKeyId,
        IReadOnlyDictionary<string, string>? opaqueTags = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(plaintext);

        // ImportFromPem throws on malformed or missing PEM, so nothing is sent to the relay. The
        // key is disposed when the method ends.
        using var recipientPublicKey = System.Security.Cryptography.RSA.Create();
        recipientPublicKey.ImportFromPem(recipientPublicKeyPem);
        var encrypted = SolriZoEnvelope.Encrypt(
            plaintext,
            sender,
            recipientPublicKey,
            recipientKeyId);

        // Id and both timestamps are sent as null. The package returned from PostPackageAsync is
        // the relay's response, not this object.
        var package = new RelayPackage(
            Id: null,
            BlindInboxId: blindInboxId,
            Package: encrypted,
            CreatedUtc: null,
            ExpiresUtc: null,
            OpaqueTags: opaqueTags);

        return await PostPackageAsync(relayBaseUrl, package, cancellationToken);
    }
}
