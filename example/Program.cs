// One short example of how an app joins the library: a receiving device, a sending device and the
// relay, then a direct bundle grant handed from one device to another.
using System.Text;
using SolriZo.AppCore;
using SolriZo.Crypto;

if (args.Length < 2 || string.IsNullOrWhiteSpace(args[1]))
{
    Console.Error.WriteLine("Usage: dotnet run --project example -- <relay URL> \"<message>\"");
    return 1;
}

var relayBaseUrl = new Uri(args[0]);
var relayClient = new RelayPackageClient(new HttpClient());

// The receiving device keeps its secrets in a fresh folder, as a development store.
var store = new FileSecretStore(Directory.CreateTempSubdirectory("solrizo-example-").FullName);
var deviceKeys = new DeviceKeyService(store);
var trustedSenders = new TrustedSenderStore(store);
var coordinator = new InboxCoordinator(relayClient, deviceKeys, trustedSenders, new AppSettingsStore(store));
var settings = await coordinator.GetSettingsAsync();
await coordinator.SaveSettingsAsync(settings with { RelayBaseUrl = relayBaseUrl.ToString(), AllowInsecureDevelopmentRelay = true });
var recipient = await coordinator.GetOrCreateRecipientAsync();
Console.WriteLine($"Recipient key id: {recipient.KeyId}");
Console.WriteLine($"Blind inbox id:   {settings.BlindInboxId}");

// The sending device's key is trusted on the receiving device before anything is sent.
var sender = SenderKeyPair.Create("example-sender");
await coordinator.SaveTrustedSenderAsync(new TrustedSender(sender.KeyId, "Example Sender", sender.PrivateKey.ExportSubjectPublicKeyInfoPem()));
await relayClient.EncryptAndPostAsync(relayBaseUrl, settings.BlindInboxId, Encoding.UTF8.GetBytes(args[1]), sender, recipient.PublicKeyPem, recipient.KeyId);

foreach (var summary in await coordinator.RefreshAsync())
{
    var opened = await coordinator.DecryptAsync(summary);
    Console.WriteLine($"Package {opened.PackageId} from {opened.SenderName}: {opened.Text}");
}

// A direct bundle grant is made on the receiving device and redeemed on a second device.
var fields = new Dictionary<string, string>(DirectBundleGrantService.SportsSignupTemplate()) { ["name"] = "Ada Lovelace" };
var grant = await new DirectBundleGrantService(deviceKeys, store, TimeProvider.System).CreateAsync("Sports signup", fields, TimeSpan.FromMinutes(5));
var secondStore = new MemorySecretStore();
var secondDevice = new DirectBundleGrantService(new DeviceKeyService(secondStore), secondStore, TimeProvider.System);
var redeemed = await secondDevice.RedeemOnceAsync(grant.Payload);
Console.WriteLine($"Grant '{redeemed.BundleName}' redeemed, expires {redeemed.ExpiresUtc:u}:");
foreach (var (name, value) in redeemed.Fields)
{
    Console.WriteLine($"  {name} = {value}");
}

try
{
    await secondDevice.RedeemOnceAsync(grant.Payload);
}
catch (InvalidOperationException exception)
{
    Console.WriteLine($"Second redeem refused: {exception.Message}");
}

return 0;
