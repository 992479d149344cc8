/*
 * Reads a JSON update manifest and compares its version with the running assembly's version. When
 * the remote version is newer, DownloadVerifiedAsync fetches the file over HTTPS, checks its
 * SHA-256 hash and saves it to the temp folder. Neither method runs the downloaded file.
 */
using System.Net.Http.Json;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;

namespace RennoDex.Windows.Infrastructure;

public sealed class UpdateService
{
    public async Task<UpdateManifest?> CheckAsync(string manifestUrl, CancellationToken cancellationToken = default)
    {
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
        using var response = await http.GetAsync(manifestUrl, cancellationToken);
        response.EnsureSuccessStatusCode();
        var manifest = await response.Content.ReadFromJsonAsync<UpdateManifest>(new JsonSerializerOptions(JsonSerializerDefaults.Web), cancellationToken);
        // A null manifest or an unparsable version yields null rather than an error, while a
        // non-success HTTP status still throws.
        if (manifest is null || !Version.TryParse(manifest.Version, out var remote)) return null;
        var current = Assembly.GetExecutingAssembly().GetName().Version ?? new Version(0, 0);
        // Versions compare component by component, so 1.10 beats 1.9, and an equal version returns
        // null.
        return remote > current ? manifest : null;
    }

    public async Task<string> DownloadVerifiedAsync(UpdateManifest manifest, CancellationToken cancellationToken = default)
    {
        if (!Uri.TryCreate(manifest.Url, UriKind.Absolute, out var uri) || uri.Scheme != Uri.UriSchemeHttps)
            throw new InvalidOperationException("Обновление должно загружаться по HTTPS");
        using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(5) };
        var bytes = await http.GetByteArrayAsync(uri, cancellationToken);
        // ToHexString produces uppercase hex, hence the case-insensitive comparison with the
        // manifest hash.
        var actual = Convert.ToHexString(SHA256.HashData(bytes));
        if (!actual.Equals(manifest.Sha256, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Контрольная сумма обновления не совпадает");
        // The name embeds the manifest version, so downloading the same version again overwrites
        // the earlier file.
        var path = Path.Combine(Path.GetTempPath(), $"RennoDex-{manifest.Version}.exe");
        await File.WriteAllBytesAsync(path, bytes, cancellationToken);
        return path;
    }
}

public sealed record UpdateManifest(string Version, string Url, string Sha256, string Notes = "");
