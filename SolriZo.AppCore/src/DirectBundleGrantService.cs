/*
 * Builds, checks and redeems signed grants that carry a small dictionary of named text fields
 * inside one prefixed URI string. CreateAsync cleans and bounds the fields, encrypts their JSON
 * with AES-GCM under a fresh random key, and puts key, nonce, ciphertext and tag into a versioned
 * body. It signs that body with the device RSA key using PSS, then wraps it with the public key
 * PEM in a base64url envelope. VerifyAsync reverses that path: decoding and signature check, then
 * time window check, then decryption and the same shape limits. RedeemOnceAsync adds a per-device
 * set of used tokens kept as JSON in the secret store.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace SolriZo.AppCore;

public sealed class DirectBundleGrantService
{
    /// <summary>
    /// Caps the requested lifetime at creation and also the issued-to-expiry span accepted during
    /// verification.
    /// </summary>
    private static readonly TimeSpan MaxTtl = TimeSpan.FromMinutes(15);
    /// <summary>
    /// Tolerance for an issuing clock that runs ahead of this one; ValidateGrantTimes applies it to
    /// the issued time and to the expiry ceiling.
    /// </summary>
    private static readonly TimeSpan MaxClockSkew = TimeSpan.FromMinutes(2);
    /// <summary>
    /// Secret store entry that holds the JSON array of tokens already redeemed on this device.
    /// </summary>
    private const string RedeemedTokensName = "direct.bundle.grants.redeemed.v1";
    private const int MaxFields = 20;
    private const int MaxBundleNameLength = 80;
    private const int MaxFieldKeyLength = 64;
    private const int MaxFieldValueLength = 2048;
    /// <summary>
    /// Limit in characters on the whole prefixed payload, enforced when creating and again before
    /// any decoding during verification.
    /// </summary>
    private const int MaxPayloadLength = 12000;
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading, so body and envelope JSON
    /// round-trip between create and verify.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private DeviceKeyService deviceKeys;
    private ISecretStore secretStore;
    private TimeProvider timeProvider;

    public DirectBundleGrantService(DeviceKeyService deviceKeys, ISecretStore secretStore, TimeProvider timeProvider)
    {
        this.deviceKeys = deviceKeys;
        this.secretStore = secretStore;
        this.timeProvider = timeProvider;
    }

    /// <summary>
    /// Rejects blank names, empty field sets and lifetimes outside (0, MaxTtl]; for example, a
    /// 10-minute ttl at 12:00 gives IssuedUtc 12:00 and ExpiresUtc 12:10.
    /// </summary>
    public async Task<DirectBundleGrant> CreateAsync(string bundleName, IReadOnlyDictionary<string, string> fields, TimeSpan ttl, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(bundleName))
        {
            throw new ArgumentException("Bundle name is required.", nameof(bundleName));
        }

        if (fields.Count == 0)
        {
            throw new ArgumentException("At least one field is required.", nameof(fields));
        }

        if (ttl <= TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(nameof(ttl), "TTL must be positive.");
        }

        if (ttl > MaxTtl)
        {
            throw new ArgumentOutOfRangeException(nameof(ttl), $"TTL must be {MaxTtl.TotalMinutes:0} minutes or less.");
        }

        // Drops entries with blank keys, trims keys and turns null values into empty strings.
        // Trimming can make two keys equal, such as "a" and " a", and the Dictionary constructor
        // then throws on the duplicate.
        var cleanFields = new Dictionary<string, string>(
            fields.Where(pair => !string.IsNullOrWhiteSpace(pair.Key)).Select(pair => new KeyValuePair<string, string>(pair.Key.Trim(), pair.Value ?? string.Empty)),
            StringComparer.Ordinal);

        // Runs after cleaning, so a field set whose keys were all blank passes the earlier count
        // check but fails here.
        ValidateBundleShape(bundleName, cleanFields);

        var identity = await this.deviceKeys.GetOrCreateRecipientAsync(cancellationToken);
        using var privateKey = await this.deviceKeys.GetPrivateKeyAsync(cancellationToken);

        // A 32-byte key selects AES-256, which matches the algorithm label in the body; 12-byte
        // nonce and 16-byte tag are the usual AES-GCM sizes.
        var key = RandomNumberGenerator.GetBytes(32);
        var nonce = RandomNumberGenerator.GetBytes(12);
        var plaintext = JsonSerializer.SerializeToUtf8Bytes(cleanFields, JsonOptions);
        // GCM needs no padding, so the ciphertext has exactly the plaintext length.
        var ciphertext = new byte[plaintext.Length];
        var tag = new byte[16];
        using (var aes = new AesGcm(key, tag.Length))
        {
            aes.Encrypt(nonce, plaintext, ciphertext, tag);
        }

        // Version 1 and the algorithm label are the values the decode and decrypt steps require;
        // the token is 32 random bytes in base64url (43 characters) and is the identity used for
        // redemption.
        var body = new DirectGrantBody(
            1,
            Base64Url(RandomNumberGenerator.GetBytes(32)),
            identity.KeyId,
            bundleName,
            this.timeProvider.GetUtcNow().Add(ttl),
            this.timeProvider.GetUtcNow(),
            "AES-256-GCM",
            Base64Url(key),
            Base64Url(nonce),
            Base64Url(ciphertext),
            Base64Url(tag));
        var bodyBytes = JsonSerializer.SerializeToUtf8Bytes(body, JsonOptions);
        // Signs the exact serialized body bytes; those same bytes travel base64url-encoded in the
        // envelope, so verification checks them before parsing rather than re-serializing.
        var signature = privateKey.SignData(bodyBytes, HashAlgorithmName.SHA256, RSASignaturePadding.Pss);
        // Clears the local key array once its base64url copy is in the body.
        CryptographicOperations.ZeroMemory(key);

        var envelope = new DirectGrantEnvelope(
            "RSA-PSS-SHA256",
            Base64Url(bodyBytes),
            Base64Url(signature),
            identity.PublicKeyPem);
        // The envelope JSON is base64url-encoded again, so the body is encoded twice; the length
        // check that follows covers the whole string.
        var payload = "solrizo://bundle/" + Base64Url(JsonSerializer.SerializeToUtf8Bytes(envelope, JsonOptions));
        if (payload.Length > MaxPayloadLength)
        {
            throw new InvalidOperationException("Direct bundle payload is too large for reliable QR handoff.");
        }

        // Returns the cleaned fields rather than the caller's input, along with the finished
        // payload.
        return new DirectBundleGrant(body.Token, body.BundleName, cleanFields, body.ExpiresUtc, payload, body.IssuerKeyId, identity.PublicKeyPem);
    }

    /// <summary>
    /// The signature and issuer key id are checked before the clock and before decryption, so the
    /// times and ciphertext used come from signed bytes.
    /// </summary>
    public async Task<DirectBundleGrant> VerifyAsync(string payload, CancellationToken cancellationToken = default)
    {
        var verified = await DecodeVerifiedBodyAsync(payload, cancellationToken);
        var body = verified.Body;

        ValidateGrantTimes(body);

        var fields = DecryptFields(body);
        ValidateBundleShape(body.BundleName, fields);
        return new DirectBundleGrant(body.Token, body.BundleName, fields, body.ExpiresUtc, payload, body.IssuerKeyId, verified.Envelope.IssuerPublicKeyPem);
    }

    /// <summary>
    /// The token is added only after full verification, so an invalid or expired payload leaves the
    /// stored set unchanged; a second call with the same payload finds the token present and
    /// throws.
    /// </summary>
    public async Task<DirectBundleGrant> RedeemOnceAsync(string payload, CancellationToken cancellationToken = default)
    {
        var grant = await VerifyAsync(payload, cancellationToken);
        var redeemed = await LoadRedeemedAsync(cancellationToken);
        if (!redeemed.Add(grant.Token))
        {
            throw new InvalidOperationException("Bundle grant token has already been redeemed on this device.");
        }

        // Rewrites the whole set each time, so the stored entry grows by one token per redemption.
        await this.secretStore.SetAsync(RedeemedTokensName, JsonSerializer.Serialize(redeemed, JsonOptions), cancellationToken);
        return grant;
    }

    /// <summary>
    /// With now at 12:00: issued 12:01 passes while 12:03 fails; expiry 12:00 counts as expired;
    /// issued 11:50 with expiry 12:10 fails the 15-minute span; any expiry after 12:17 fails the
    /// ceiling.
    /// </summary>
    private void ValidateGrantTimes(DirectGrantBody body)
    {
        var now = this.timeProvider.GetUtcNow();
        if (body.IssuedUtc > now.Add(MaxClockSkew))
        {
            throw new InvalidOperationException("Bundle grant was issued in the future.");
        }
        if (body.ExpiresUtc <= now)
        {
            throw new InvalidOperationException("Bundle grant has expired.");
        }
        if (body.ExpiresUtc - body.IssuedUtc > MaxTtl)
        {
            throw new InvalidOperationException("Direct bundle grant TTL is too long.");
        }
        if (body.ExpiresUtc > now.Add(MaxTtl).Add(MaxClockSkew))
        {
            throw new InvalidOperationException("Direct bundle grant expiry is too far in the future.");
        }
    }

    /// <summary>
    /// Shared by create and verify, so decrypted fields must meet the same limits as caller input;
    /// lengths are counted in UTF-16 characters.
    /// </summary>
    private static void ValidateBundleShape(string bundleName, IReadOnlyDictionary<string, string> fields)
    {
        if (string.IsNullOrWhiteSpace(bundleName))
        {
            throw new ArgumentException("Bundle name is required.", nameof(bundleName));
        }

        if (bundleName.Length > MaxBundleNameLength)
        {
            throw new ArgumentException($"Bundle name must be {MaxBundleNameLength} characters or less.", nameof(bundleName));
        }

        if (fields.Count == 0)
        {
            throw new ArgumentException("At least one named field is required.", nameof(fields));
        }

        if (fields.Count > MaxFields)
        {
            throw new ArgumentException($"Direct bundle grants support at most {MaxFields} fields.", nameof(fields));
        }

        // Create has already filtered out blank keys, so this check only matters for decrypted
        // fields.
        if (fields.Any(pair => string.IsNullOrWhiteSpace(pair.Key)))
        {
            throw new ArgumentException("Direct bundle field names are required.", nameof(fields));
        }

        if (fields.Any(pair => pair.Key.Length > MaxFieldKeyLength))
        {
            throw new ArgumentException($"Direct bundle field names must be {MaxFieldKeyLength} characters or less.", nameof(fields));
        }

        if (fields.Any(pair => pair.Value.Length > MaxFieldValueLength))
        {
            throw new ArgumentException($"Each direct bundle field must be {MaxFieldValueLength} characters or less.", nameof(fields));
        }
    }

    /// <summary>
    /// Uses the key, nonce and tag taken from the signed body; a wrong tag or altered ciphertext
    /// makes Decrypt throw a CryptographicException before any JSON is read.
    /// </summary>
    private static IReadOnlyDictionary<string, string> DecryptFields(DirectGrantBody body)
    {
        if (!string.Equals(body.EncryptionAlgorithm, "AES-256-GCM", StringComparison.Ordinal))
        {
            throw new InvalidOperationException("Unsupported bundle encryption algorithm.");
        }

        var key = FromBase64Url(body.Key);
        var nonce = FromBase64Url(body.Nonce);
        var ciphertext = FromBase64Url(body.Ciphertext);
        var tag = FromBase64Url(body.Tag);
        var plaintext = new byte[ciphertext.Length];
        try
        {
            using var aes = new AesGcm(key, tag.Length);
            aes.Decrypt(nonce, ciphertext, tag, plaintext);
            return JsonSerializer.Deserialize<Dictionary<string, string>>(plaintext, JsonOptions)
                ?? throw new FormatException("Invalid bundle fields.");
        }
        finally
        {
            // Key and plaintext buffers are cleared whether decryption succeeds or throws; the
            // returned dictionary is already built by then.
            CryptographicOperations.ZeroMemory(key);
            CryptographicOperations.ZeroMemory(plaintext);
        }
    }

    /// <summary>
    /// Checks prefix and length before any base64 or JSON work. The signature is verified with the
    /// public key carried in the envelope, and the key id comparison ties the body's IssuerKeyId to
    /// that same key.
    /// </summary>
    private static VerifiedDirectGrant DecodeVerifiedBody(string payload)
    {
        const string prefix = "solrizo://bundle/";
        if (!payload.StartsWith(prefix, StringComparison.Ordinal))
        {
            throw new FormatException("Unsupported SolriZo direct bundle payload.");
        }

        if (payload.Length > MaxPayloadLength)
        {
            throw new InvalidOperationException("Direct bundle payload is too large.");
        }

        var envelopeBytes = FromBase64Url(payload[prefix.Length..]);
        var envelope = JsonSerializer.Deserialize<DirectGrantEnvelope>(envelopeBytes, JsonOptions)
            ?? throw new FormatException("Invalid bundle grant envelope.");
        if (!string.Equals(envelope.Algorithm, "RSA-PSS-SHA256", StringComparison.Ordinal))
        {
            throw new InvalidOperationException("Unsupported bundle grant signature algorithm.");
        }

        var bodyBytes = FromBase64Url(envelope.Body);
        var signature = FromBase64Url(envelope.Signature);
        using var rsa = RSA.Create();
        rsa.ImportFromPem(envelope.IssuerPublicKeyPem);
        if (!rsa.VerifyData(bodyBytes, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pss))
        {
            throw new InvalidOperationException("Bundle grant signature is invalid.");
        }

        var body = JsonSerializer.Deserialize<DirectGrantBody>(bodyBytes, JsonOptions)
            ?? throw new FormatException("Invalid bundle grant body.");
        if (body.Version != 1)
        {
            throw new InvalidOperationException("Unsupported direct bundle grant version.");
        }
        // The same span rule is applied again in ValidateGrantTimes alongside the clock checks.
        if (body.ExpiresUtc - body.IssuedUtc > MaxTtl)
        {
            throw new InvalidOperationException("Direct bundle grant TTL is too long.");
        }

        var computedKeyId = DeviceKeyService.ComputeKeyId(envelope.IssuerPublicKeyPem);
        if (!string.Equals(body.IssuerKeyId, computedKeyId, StringComparison.Ordinal))
        {
            throw new InvalidOperationException("Bundle grant issuer key id does not match the embedded public key.");
        }

        return new VerifiedDirectGrant(envelope, body);
    }

    /// <summary>
    /// Wraps synchronous work in a completed task; cancellation is observed only before decoding
    /// starts.
    /// </summary>
    private Task<VerifiedDirectGrant> DecodeVerifiedBodyAsync(string payload, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return Task.FromResult(DecodeVerifiedBody(payload));
    }

    /// <summary>
    /// A missing or blank entry, or a JSON null, yields an empty set; a deserialized set uses the
    /// default string comparer, which is also ordinal.
    /// </summary>
    private async Task<HashSet<string>> LoadRedeemedAsync(CancellationToken cancellationToken)
    {
        var stored = await this.secretStore.GetAsync(RedeemedTokensName, cancellationToken);
        return string.IsNullOrWhiteSpace(stored)
            ? new HashSet<string>(StringComparer.Ordinal)
            : JsonSerializer.Deserialize<HashSet<string>>(stored, JsonOptions) ?? new HashSet<string>(StringComparer.Ordinal);
    }

    private static string Base64Url(byte[] bytes)
    {
        // Standard base64 with padding removed and '+' and '/' replaced, so the text fits in a
        // URI.
        return Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    }

    private static byte[] FromBase64Url(string text)
    {
        var normalized = text.Replace('-', '+').Replace('_', '/');
        // Restores padding to a multiple of four: a 43-character token gets one '=', 42 characters
        // get two, 44 get none.
        normalized = normalized.PadRight(normalized.Length + (4 - normalized.Length % 4) % 4, '=');
        return Convert.FromBase64String(normalized);
    }

    private sealed record DirectGrantEnvelope(string Algorithm, string Body, string Signature, string IssuerPublicKeyPem);

    /// <summary>
    /// Property order sets the JSON order of the signed bytes at creation; verification checks the
    /// original bytes, so it does not depend on this order.
    /// </summary>
    private sealed record DirectGrantBody(
        int Version,
        string Token,
        string IssuerKeyId,
        string BundleName,
        DateTimeOffset ExpiresUtc,
        DateTimeOffset IssuedUtc,
        string EncryptionAlgorithm,
        string Key,
        string Nonce,
        string Ciphertext,
        string Tag);

    private sealed record VerifiedDirectGrant(DirectGrantEnvelope Envelope, DirectGrantBody Body);

    /// <summary>
    /// Empty values pass ValidateBundleShape, so this template can be passed to CreateAsync as it
    /// is.
    /// </summary>
    public static IReadOnlyDictionary<string, string> SportsSignupTemplate()
        => new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["name"] = "",
            ["phone"] = "",
            ["emergencyContact"] = "",
            ["allergies"] = ""
        };

    /// <summary>
    /// Unlike the other entries, the payment field starts with a fixed placeholder string instead
    /// of an empty value.
    /// </summary>
    public static IReadOnlyDictionary<string, string> ShippingPaymentTemplate()
        => new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["name"] = "",
            ["shippingAddress"] = "",
            ["phone"] = "",
            ["paymentToken"] = "one-time-token-only"
        };
}
