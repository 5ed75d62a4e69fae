/*
 * Tests for direct bundle grants: a signed payload of form fields with a short lifetime, made by
 * one device and then verified or redeemed once on another. Each CreateService call builds its own
 * MemorySecretStore, so the issuer and the redeemer never share keys or state. Time comes from an
 * injected TimeProvider, so expiry is tested by moving a clock instead of waiting.
 */
using System.Buffers.Text;
using System.Text;
using System.Text.Json.Nodes;
using SolriZo.AppCore;

namespace SolriZo.Tests;

public class DirectBundleGrantTests
{
    /// <summary>
    /// Only GetUtcNow is overridden, so the clock stands still until a test moves Now.
    /// </summary>
    private sealed class MovableTimeProvider : TimeProvider
    {
        public DateTimeOffset Now { get; set; } = DateTimeOffset.UtcNow;

        public override DateTimeOffset GetUtcNow() => Now;
    }

    private static DirectBundleGrantService CreateService(TimeProvider timeProvider)
    {
        var store = new MemorySecretStore();
        return new DirectBundleGrantService(new DeviceKeyService(store), store, timeProvider);
    }

    /// <summary>
    /// Makes a five-minute grant on a throwaway issuer and returns only the payload string, which
    /// is all a second device ever receives.
    /// </summary>
    private static async Task<string> CreatePayloadAsync(TimeProvider timeProvider)
    {
        var fields = new Dictionary<string, string>(DirectBundleGrantService.SportsSignupTemplate()) { ["name"] = "Ada" };
        return (await CreateService(timeProvider).CreateAsync("Sports signup", fields, TimeSpan.FromMinutes(5))).Payload;
    }

    [Fact]
    public async Task GrantMadeOnOneDeviceRedeemsOnAnother()
    {
        // The template is copied into a new dictionary so that "name" can be filled in before the
        // grant is made.
        var fields = new Dictionary<string, string>(DirectBundleGrantService.ShippingPaymentTemplate()) { ["name"] = "Ada" };
        var grant = await CreateService(TimeProvider.System).CreateAsync("Shipping", fields, TimeSpan.FromMinutes(5));
        var otherDevice = CreateService(TimeProvider.System);

        // VerifyAsync runs first and must not count as a redemption, because RedeemOnceAsync on
        // the same service still succeeds afterwards.
        Assert.Equal(fields, (await otherDevice.VerifyAsync(grant.Payload)).Fields);
        var redeemed = await otherDevice.RedeemOnceAsync(grant.Payload);
        Assert.Equal(fields, redeemed.Fields);
        // The issuer key id must survive the trip, so the redeemer can tell which device signed
        // the grant.
        Assert.Equal(grant.IssuerKeyId, redeemed.IssuerKeyId);
    }

    [Fact]
    public async Task SecondRedeemIsRefused()
    {
        var payload = await CreatePayloadAsync(TimeProvider.System);
        var otherDevice = CreateService(TimeProvider.System);
        await otherDevice.RedeemOnceAsync(payload);

        // The same service instance has already redeemed this payload once, so a second redemption
        // must fail.
        await Assert.ThrowsAsync<InvalidOperationException>(() => otherDevice.RedeemOnceAsync(payload));
    }

    [Fact]
    public async Task ExpiredGrantIsRefused()
    {
        var time = new MovableTimeProvider();
        var payload = await CreatePayloadAsync(time);
        // Six minutes pass against a five-minute lifetime, so the grant is one minute past its
        // expiry when it is redeemed.
        time.Now += TimeSpan.FromMinutes(6);

        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => CreateService(time).RedeemOnceAsync(payload));
        Assert.Contains("expired", error.Message);
    }

    [Fact]
    public async Task TtlOverFifteenMinutesIsRefused()
    {
        // A 16-minute lifetime must be refused at creation, one minute over the limit named in the
        // test.
        await Assert.ThrowsAsync<ArgumentOutOfRangeException>(() =>
            CreateService(TimeProvider.System).CreateAsync("Sports signup", DirectBundleGrantService.SportsSignupTemplate(), TimeSpan.FromMinutes(16)));
    }

    [Fact]
    public async Task ChangedPayloadIsRefused()
    {
        var payload = await CreatePayloadAsync(TimeProvider.System);
        // The payload is this prefix followed by base64url JSON whose body field is itself
        // base64url JSON. The test decodes both layers, changes only bundleName and re-encodes
        // them, leaving the signature as it was, so the failure must come from the signature check
        // and not from parsing.
        const string prefix = "solrizo://bundle/";
        var envelope = JsonNode.Parse(Base64Url.DecodeFromChars(payload.AsSpan(prefix.Length)))!;
        var body = JsonNode.Parse(Base64Url.DecodeFromChars(envelope["body"]!.GetValue<string>()))!;
        body["bundleName"] = "Changed";
        envelope["body"] = Base64Url.EncodeToString(Encoding.UTF8.GetBytes(body.ToJsonString()));
        var changed = prefix + Base64Url.EncodeToString(Encoding.UTF8.GetBytes(envelope.ToJsonString()));

        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => CreateService(TimeProvider.System).VerifyAsync(changed));
        Assert.Contains("signature", error.Message);
    }
}
