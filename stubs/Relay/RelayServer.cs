// Stand-in for the SolriZo relay server, which can't be had here: a small in-memory ASP.NET Core
// server that serves exactly the calls RelayPackageClient makes. It stores packages as they are
// posted and never decrypts anything.
using System.Collections.Concurrent;
using SolriZo.AppCore;

namespace SolriZo.Relay;

public static class RelayServer
{
    // How long the relay promises to keep a package; only reported in ExpiresUtc, never enforced.
    public static readonly TimeSpan Retention = TimeSpan.FromDays(7);

    public static void Main(string[] args) => Build(args).Run();

    // Built apart from Main so that tests can start the relay on a port of their own and stop it.
    public static WebApplication Build(string[] args)
    {
        var app = WebApplication.CreateBuilder(args).Build();
        var packages = new ConcurrentDictionary<string, RelayPackage>(StringComparer.Ordinal);

        app.MapPost("/api/packages", (RelayPackage package) =>
        {
            var now = DateTimeOffset.UtcNow;
            // The client leaves the id and timestamps to the relay, which fills them in here.
            var stored = package with { Id = Guid.NewGuid().ToString("N"), CreatedUtc = now, ExpiresUtc = now + Retention };
            packages[stored.Id] = stored;
            return Results.Ok(stored);
        });

        app.MapGet("/api/packages/{id}", (string id) =>
            packages.TryGetValue(id, out var package) ? Results.Ok(package) : Results.NotFound());

        app.MapGet("/api/inboxes/{blindInboxId}/packages", (string blindInboxId) =>
        {
            var inbox = packages.Values.Where(package => package.BlindInboxId == blindInboxId).ToArray();
            // An inbox that nothing was posted to is unknown to the relay, not empty.
            return inbox.Length == 0 ? Results.NotFound() : Results.Ok(inbox);
        });

        return app;
    }
}
