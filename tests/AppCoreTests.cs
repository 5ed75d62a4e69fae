/*
 * Tests for the app-core services that work without a relay: secret stores, settings, the device
 * key and trusted senders. Each test builds its services on a store of its own, either a
 * FileSecretStore over a temporary folder or a MemorySecretStore, so no test reads another's data.
 * None of these tests call the coordinator's relay methods, so its HttpClient is never used.
 */
using SolriZo.AppCore;
using SolriZo.Crypto;

namespace SolriZo.Tests;

/// <summary>
/// xUnit makes a new instance for each test, so each test gets its own temporary folder, and
/// Dispose deletes it with everything inside.
/// </summary>
public sealed class AppCoreTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("solrizo-tests-").FullName;

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    /// <summary>
    /// All three services share one store, as in the example program, so settings, the device key
    /// and trusted senders live side by side under their own keys.
    /// </summary>
    private static InboxCoordinator CreateCoordinator(ISecretStore store) =>
        new(new RelayPackageClient(new HttpClient()), new DeviceKeyService(store), new TrustedSenderStore(store), new AppSettingsStore(store));

    [Fact]
    public async Task SecretStoresReadBackValuesAndForgetRemovedOnes()
    {
        // Each step opens a new FileSecretStore on the same folder, so a value that reads back
        // must have come from disk and not from an instance.
        await new FileSecretStore(_folder).SetAsync("a", "1");
        var reopened = new FileSecretStore(_folder);
        Assert.Equal("1", await reopened.GetAsync("a"));
        await reopened.RemoveAsync("a");
        Assert.Null(await new FileSecretStore(_folder).GetAsync("a"));

        // The memory store must meet the same set, get and remove contract, but only within one
        // instance.
        var memory = new MemorySecretStore();
        await memory.SetAsync("a", "1");
        Assert.Equal("1", await memory.GetAsync("a"));
        await memory.RemoveAsync("a");
        Assert.Null(await memory.GetAsync("a"));
    }

    [Fact]
    public async Task SettingsStartWithDefaultsAndKeepTheBlindInboxId()
    {
        var coordinator = CreateCoordinator(new MemorySecretStore());
        var first = await coordinator.GetSettingsAsync();
        Assert.Equal(AppSettingsStore.DefaultRelayBaseUrl, first.RelayBaseUrl);
        Assert.False(first.AllowInsecureDevelopmentRelay);
        // A second read must give the same BlindInboxId, so the generated id is expected to stay
        // fixed and not be drawn anew on each call.
        Assert.Equal(first.BlindInboxId, (await coordinator.GetSettingsAsync()).BlindInboxId);

        // The URL is saved with a trailing slash and must read back without it, with every other
        // field unchanged; record equality checks all the fields at once.
        await coordinator.SaveSettingsAsync(first with { RelayBaseUrl = "https://relay.test/" });
        Assert.Equal(first with { RelayBaseUrl = "https://relay.test" }, await coordinator.GetSettingsAsync());
    }

    /// <summary>
    /// Each row gives a URL, the insecure flag and whether saving succeeds. Plain http is kept only
    /// with the flag set and a localhost or 192.168 host. A named host, a 203.0.113 address and a
    /// string with no scheme are all refused.
    /// </summary>
    [Theory]
    [InlineData("http://localhost:5080", true, true)]
    [InlineData("http://192.168.1.20", true, true)]
    [InlineData("http://localhost:5080", false, false)]
    [InlineData("http://relay.test", true, false)]
    [InlineData("http://203.0.113.5", true, false)]
    [InlineData("relay.test", true, false)]
    public async Task HttpRelayIsSavedOnlyForDevelopmentHosts(string relayBaseUrl, bool allowInsecure, bool saved)
    {
        var coordinator = CreateCoordinator(new MemorySecretStore());
        // The error is expected inside the returned task rather than thrown by the call itself,
        // because only the await inside Assert.ThrowsAsync would catch it.
        var save = coordinator.SaveSettingsAsync(new AppSettings(relayBaseUrl, "blind-1", allowInsecure));

        if (saved)
        {
            await save;
            Assert.Equal(relayBaseUrl, (await coordinator.GetSettingsAsync()).RelayBaseUrl);
        }
        else
        {
            await Assert.ThrowsAsync<ArgumentException>(() => save);
        }
    }

    [Fact]
    public async Task DeviceKeyIsMadeOnceAndKeptInTheStore()
    {
        // The key is made through the coordinator and then read by a bare DeviceKeyService on a
        // new store over the same folder. Equal records mean the same key id and the same PEM.
        var first = await CreateCoordinator(new FileSecretStore(_folder)).GetOrCreateRecipientAsync();
        var again = await new DeviceKeyService(new FileSecretStore(_folder)).GetOrCreateRecipientAsync();

        Assert.Equal(first, again);
        // The key id must match the SHA-256 recomputed from the stored public key PEM.
        Assert.Equal(DeviceKeyService.ComputeKeyId(first.PublicKeyPem), first.KeyId);
        Assert.NotEqual(first.KeyId, (await new DeviceKeyService(new MemorySecretStore()).GetOrCreateRecipientAsync()).KeyId);
    }

    [Fact]
    public async Task TrustedSendersAreSortedReplacedByKeyIdAndValidated()
    {
        var coordinator = CreateCoordinator(new MemorySecretStore());
        var zed = SenderKeyPair.Create("zed");
        var amy = SenderKeyPair.Create("amy");
        await coordinator.SaveTrustedSenderAsync(new TrustedSender("zed", "Zed", zed.PrivateKey.ExportSubjectPublicKeyInfoPem()));
        await coordinator.SaveTrustedSenderAsync(new TrustedSender("amy", "Amy", amy.PrivateKey.ExportSubjectPublicKeyInfoPem()));
        // The second entry for key id "amy" must replace the first, so Amy is dropped and Abe is
        // kept.
        await coordinator.SaveTrustedSenderAsync(new TrustedSender("amy", "Abe", amy.PrivateKey.ExportSubjectPublicKeyInfoPem()));

        // A PEM whose body is not a key must be refused with ArgumentException or a subclass, and
        // it must not appear in the list.
        await Assert.ThrowsAnyAsync<ArgumentException>(() => coordinator.SaveTrustedSenderAsync(new TrustedSender("bad", "Bad", "-----BEGIN PUBLIC KEY-----\nnot a key\n-----END PUBLIC KEY-----")));
        // The list is expected in ascending order, Abe before Zed, even though zed was saved
        // first.
        Assert.Equal(["Abe", "Zed"], (await coordinator.ListTrustedSendersAsync()).Select(sender => sender.DisplayName));
    }
}
