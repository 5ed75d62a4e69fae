/*
 * Loads and saves relay and inbox settings as strings in the secret store, one key per field.
 * GetAsync fills missing values with defaults and stores a generated inbox id on first read so
 * that it stays stable. SaveAsync validates everything before its first write, so a rejected
 * settings object changes nothing.
 */
using System.Net;
using System.Net.Sockets;

namespace SolriZo.AppCore;

public sealed class AppSettingsStore(ISecretStore secretStore)
{
    public const string DefaultRelayBaseUrl = "https://relay.example";
    private const string RelayBaseUrlKey = "settings.relayBaseUrl";
    private const string BlindInboxIdKey = "settings.blindInboxId";
    private const string AllowInsecureDevelopmentRelayKey = "settings.allowInsecureDevelopmentRelay";

    public async Task<AppSettings> GetAsync(CancellationToken cancellationToken = default)
    {
        var relay = await secretStore.GetAsync(RelayBaseUrlKey, cancellationToken) ?? DefaultRelayBaseUrl;
        var inbox = await secretStore.GetAsync(BlindInboxIdKey, cancellationToken) ?? $"blind-{Guid.NewGuid():N}";
        // Missing or unparseable values read as false; bool.TryParse ignores case, so the "True"
        // written by SaveAsync parses back as true.
        var allowInsecure = bool.TryParse(await secretStore.GetAsync(AllowInsecureDevelopmentRelayKey, cancellationToken), out var parsed) && parsed;

        // The id is stored only when none existed, so later reads return this one rather than a
        // new GUID.
        if (await secretStore.GetAsync(BlindInboxIdKey, cancellationToken) is null)
        {
            await secretStore.SetAsync(BlindInboxIdKey, inbox, cancellationToken);
        }

        return new AppSettings(relay, inbox, allowInsecure);
    }

    public async Task SaveAsync(AppSettings settings, CancellationToken cancellationToken = default)
    {
        if (!Uri.TryCreate(settings.RelayBaseUrl, UriKind.Absolute, out var uri))
        {
            throw new ArgumentException("Relay URL must be absolute.", nameof(settings));
        }

        if (uri.Scheme != Uri.UriSchemeHttps && (!settings.AllowInsecureDevelopmentRelay || !IsDevelopmentHttp(uri)))
        {
            throw new ArgumentException("Relay URL must use HTTPS. HTTP is only allowed when the explicit insecure development relay option is enabled for loopback/private addresses.", nameof(settings));
        }

        if (string.IsNullOrWhiteSpace(settings.BlindInboxId))
        {
            throw new ArgumentException("Blind inbox id is required.", nameof(settings));
        }

        await secretStore.SetAsync(RelayBaseUrlKey, settings.RelayBaseUrl.TrimEnd('/'), cancellationToken);
        await secretStore.SetAsync(BlindInboxIdKey, settings.BlindInboxId, cancellationToken);
        await secretStore.SetAsync(AllowInsecureDevelopmentRelayKey, settings.AllowInsecureDevelopmentRelay.ToString(), cancellationToken);
    }

    private static bool IsDevelopmentHttp(Uri uri)
    {
        if (uri.Scheme != Uri.UriSchemeHttp)
        {
            return false;
        }

        if (uri.IsLoopback)
        {
            return true;
        }

        // Only literal IP hosts are checked here; a host name that is not loopback returns false.
        return IPAddress.TryParse(uri.Host, out var address) && IsPrivateIp(address);
    }

    private static bool IsPrivateIp(IPAddress ip)
    {
        var bytes = ip.GetAddressBytes();
        if (ip.AddressFamily == AddressFamily.InterNetwork)
        {
            return bytes[0] == 10
                || (bytes[0] == 192 && bytes[1] == 168)
                || (bytes[0] == 172 && bytes[1] is >= 16 and <= 31);
        }

        // For other families, such as IPv6, only loopback counts.
        return IPAddress.IsLoopback(ip);
    }
}
