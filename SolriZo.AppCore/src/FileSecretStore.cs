/*
 * Keeps string secrets as one JSON object in secrets.json inside a given directory, with no cache
 * between calls beyond the file path. Each public call first loads the whole file into a fresh
 * dictionary through ReadAsync. SetAsync and RemoveAsync then pass the changed dictionary to
 * WriteAsync, which rewrites the entire file.
 */
namespace SolriZo.AppCore;

using System.Text.Json;

/// <summary>
/// Development-only file store. Do not use for production private keys; native clients must bind to
/// platform keystore/credential APIs instead.
/// </summary>
public sealed class FileSecretStore : ISecretStore
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web) { WriteIndented = true };
    private readonly string _path;

    public FileSecretStore(string directoryPath)
    {
        // A blank path is rejected, and the directory is created here so that the first write
        // already has a folder to land in.
        if (string.IsNullOrWhiteSpace(directoryPath)) throw new ArgumentException("Store directory is required.", nameof(directoryPath));
        Directory.CreateDirectory(directoryPath);
        _path = Path.Combine(directoryPath, "secrets.json");
    }

    public async Task<string?> GetAsync(string key, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(key);
        var values = await ReadAsync(cancellationToken);
        return values.GetValueOrDefault(key);
    }

    public async Task SetAsync(string key, string value, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(key);
        ArgumentNullException.ThrowIfNull(value);
        var values = await ReadAsync(cancellationToken);
        values[key] = value;
        await WriteAsync(values, cancellationToken);
    }

    public async Task RemoveAsync(string key, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(key);
        var values = await ReadAsync(cancellationToken);
        // The file is rewritten only when the key was actually present, so removing an absent key
        // leaves the file unchanged or still nonexistent.
        if (values.Remove(key)) await WriteAsync(values, cancellationToken);
    }

    private async Task<Dictionary<string, string>> ReadAsync(CancellationToken cancellationToken)
    {
        // A missing file counts as an empty store, so the first GetAsync returns null and the
        // first SetAsync creates the file.
        if (!File.Exists(_path)) return new Dictionary<string, string>(StringComparer.Ordinal);
        await using var stream = File.OpenRead(_path);
        // The result is copied into a dictionary with an Ordinal comparer so keys match
        // case-sensitively, and a JSON null document becomes an empty store.
        return new Dictionary<string, string>(await JsonSerializer.DeserializeAsync<Dictionary<string, string>>(stream, JsonOptions, cancellationToken) ?? new(), StringComparer.Ordinal);
    }

    private async Task WriteAsync(Dictionary<string, string> values, CancellationToken cancellationToken)
    {
        // The directory is created again in case it was deleted after construction.
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        var tempPath = _path + ".tmp";
        // The JSON goes to a .tmp sibling file, which is closed before the move, so a failure
        // during serialization leaves the existing secrets.json as it was.
        await using (var stream = File.Create(tempPath))
        {
            await JsonSerializer.SerializeAsync(stream, values, JsonOptions, cancellationToken);
        }
        File.Move(tempPath, _path, overwrite: true);
    }
}
