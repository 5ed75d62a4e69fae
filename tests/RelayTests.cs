/*
 * Integration tests that run the in-memory relay on a loopback port and drive it over real HTTP
 * through RelayPackageClient and InboxCoordinator. One RelayFixture is shared by every test in
 * RelayTests, so packages posted by one test stay on the relay for the others. The inbox listings
 * rely on each new device having a blind inbox id of its own.
 */
using Microsoft.AspNetCore.Builder;
using SolriZo.AppCore;
using SolriZo.Crypto;
using SolriZo.Relay;

namespace SolriZo.Tests;

public sealed class RelayFixture : IAsyncLifetime
{
    /// <summary>
    /// Port 0 lets the operating system pick a free port. The warning log level keeps request logs
    /// out of the test output.
    /// </summary>
    private readonly WebApplication _app = RelayServer.Build(["--urls", "http://127.0.0.1:0", "--Logging:LogLevel:Default=Warning"]);

    /// <summary>
    /// Read after StartAsync, when Urls holds the address actually bound. Single expects the one
    /// URL given above.
    /// </summary>
    public Uri BaseUrl => new(_app.Urls.Single());

    public Task InitializeAsync() => _app.StartAsync();

    public async Task DisposeAsync() => await _app.DisposeAsync();
}

/// <summary>
/// IClassFixture makes xUnit create the relay once for this class, start it before the first test
/// and dispose it after the last.
/// </summary>
public class RelayTests(RelayFixture relay) : IClassFixture<RelayFixture>
{
    /// <summary>
    /// One client serves every device and test, because the relay URL is passed on each call.
    /// </summary>
    private readonly RelayPackageClient _client = new(new HttpClient());

    /// <summary>
    /// Each device gets its own memory store and so its own key and inbox. The insecure flag is set
    /// because the test relay speaks plain http.
    /// </summary>
    private async Task<InboxCoordinator> CreateDeviceAsync()
    {
        var store = new MemorySecretStore();
        var coordinator = new InboxCoordinator(_client, new DeviceKeyService(store), new TrustedSenderStore(store), new AppSettingsStore(store));
        var settings = await coordinator.GetSettingsAsync();
        await coordinator.SaveSettingsAsync(settings with { RelayBaseUrl = relay.BaseUrl.ToString(), AllowInsecureDevelopmentRelay = true });
        return coordinator;
    }

    /// <summary>
    /// Seals the text to the device's own recipient key and posts it to the device's blind inbox.
    /// The caller picks the sender, so each test decides whether that sender is trusted.
    /// </summary>
    private async Task<RelayPackage> SendAsync(InboxCoordinator device, SenderKeyPair sender, string text)
    {
        var recipient = await device.GetOrCreateRecipientAsync();
        var settings = await device.GetSettingsAsync();
        return await _client.EncryptAndPostAsync(relay.BaseUrl, settings.BlindInboxId, System.Text.Encoding.UTF8.GetBytes(text), sender, recipient.PublicKeyPem, recipient.KeyId);
    }

    [Fact]
    public async Task PostedPackageIsStoredFetchedAndListed()
    {
        var device = await CreateDeviceAsync();
        var posted = await SendAsync(device, SenderKeyPair.Create("sender-1"), "hello");

        // The client sends no id or timestamps; the relay fills them in, and the expiry must fall
        // after the creation time.
        Assert.False(string.IsNullOrEmpty(posted.Id));
        Assert.NotNull(posted.CreatedUtc);
        Assert.True(posted.ExpiresUtc > posted.CreatedUtc);
        // Fetching by id must return the same package and creation time, and the inbox listing
        // must hold only this package.
        var fetched = await _client.GetPackageAsync(relay.BaseUrl, posted.Id);
        Assert.Equal(posted.Package, fetched.Package);
        Assert.Equal(posted.CreatedUtc, fetched.CreatedUtc);
        Assert.Equal([posted.Id], (await _client.ListInboxAsync(relay.BaseUrl, posted.BlindInboxId)).Select(package => package.Id));
    }

    [Fact]
    public async Task RefreshListsTheInboxNewestFirst()
    {
        var device = await CreateDeviceAsync();
        var sender = SenderKeyPair.Create("sender-1");
        var older = await SendAsync(device, sender, "first");
        var newer = await SendAsync(device, sender, "second");

        // The two packages are posted in order, and RefreshAsync is expected to list the later one
        // first.
        Assert.Equal([newer.Id, older.Id], (await device.RefreshAsync()).Select(summary => summary.Id));
    }

    [Fact]
    public async Task PackageFromTrustedSenderOpensWithItsName()
    {
        var device = await CreateDeviceAsync();
        var sender = SenderKeyPair.Create("sender-1");
        // The sender is trusted under its own key id before anything is sent, so the opened
        // package carries the display name given here.
        await device.SaveTrustedSenderAsync(new TrustedSender(sender.KeyId, "Alice", sender.PrivateKey.ExportSubjectPublicKeyInfoPem()));
        await SendAsync(device, sender, "hello");

        var opened = await device.DecryptAsync((await device.RefreshAsync()).Single());
        Assert.Equal(("hello", "Alice"), (opened.Text, opened.SenderName));
    }

    [Fact]
    public async Task UntrustedSenderOtherDeviceAndUnknownInboxAreRefused()
    {
        var device = await CreateDeviceAsync();
        var stranger = SenderKeyPair.Create("stranger");
        var friend = SenderKeyPair.Create("friend");
        await device.SaveTrustedSenderAsync(new TrustedSender(friend.KeyId, "Friend", friend.PrivateKey.ExportSubjectPublicKeyInfoPem()));
        await SendAsync(device, stranger, "from a stranger");
        // A second key, made on a separate store, is the recipient of the friend's package, even
        // though it is posted to this device's inbox.
        var otherDevice = await new DeviceKeyService(new MemorySecretStore()).GetOrCreateRecipientAsync();
        var blindInboxId = (await device.GetSettingsAsync()).BlindInboxId;
        await _client.EncryptAndPostAsync(relay.BaseUrl, blindInboxId, [1, 2, 3], friend, otherDevice.PublicKeyPem, otherDevice.KeyId);
        var inbox = await device.RefreshAsync();

        // The stranger's package is refused because its sender is not trusted.
        var untrusted = await Assert.ThrowsAsync<InvalidOperationException>(() => device.DecryptAsync(inbox.Single(summary => summary.SenderKeyId == stranger.KeyId)));
        Assert.Contains("not trusted", untrusted.Message);
        // The friend is trusted, but the package is sealed to the other key, so the recipient key
        // id does not match this device's key.
        var misaddressed = await Assert.ThrowsAsync<InvalidOperationException>(() => device.DecryptAsync(inbox.Single(summary => summary.SenderKeyId == friend.KeyId)));
        Assert.Contains("does not match", misaddressed.Message);
        // The relay answers 404 for an inbox nothing was posted to, and the client is expected to
        // surface that as HttpRequestException.
        await Assert.ThrowsAsync<HttpRequestException>(() => _client.ListInboxAsync(relay.BaseUrl, "blind-nothing-posted"));
    }
}
