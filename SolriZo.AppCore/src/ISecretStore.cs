namespace SolriZo.AppCore;

/// <summary>
/// Small storage boundary for local settings and trusted peer keys.
/// This interface stores opaque strings only.
/// </summary>
public interface ISecretStore
{
    Task<string?> GetAsync(string key, CancellationToken cancellationToken = default);
    Task SetAsync(string key, string value, CancellationToken cancellationToken = default);
    Task RemoveAsync(string key, CancellationToken cancellationToken = default);
}
