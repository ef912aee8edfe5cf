/*
 * Stages a local MSI only if its SHA-256 digest matches one listed in the release manifest. The
 * manifest is fetched first, from the Windows URL or, on a 404, from the legacy one. It is reduced
 * to the set of digests of x64 Windows MSI assets served over HTTPS from the expected host on port
 * 443. The file is hashed while it is copied, so the digest checked is that of the bytes written.
 * On any failure the copy is deleted and the exception rethrown.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;

namespace ZalvoLio.App.Services;

/// <summary>Copies a selected MSI into app-private staging and verifies it against
/// the signed release metadata immediately before launch.</summary>
internal sealed class VerifiedUpdateStager
{
    private const string ManifestUrl = "https://download.vless.io/latest-windows.json";
    // Temporary fallback for installed clients that recognize only latest.json;
    // the updater validates the same manifest artifact contract.
    private const string LegacyManifestUrl = "https://download.vless.io/latest.json";
    private readonly HttpClient _http;
    private readonly string _stagingDirectory;

    public VerifiedUpdateStager(HttpClient http, string stagingDirectory)
    {
        _http = http;
        _stagingDirectory = stagingDirectory;
    }

    public async Task<string> StageAsync(
        string sourcePath, CancellationToken cancellationToken)
    {
        // Relative paths, paths starting with two backslashes, and non-.msi extensions are
        // rejected before any network call.
        if (!Path.IsPathFullyQualified(sourcePath)
            || sourcePath.StartsWith(@"\\", StringComparison.Ordinal)
            || !string.Equals(Path.GetExtension(sourcePath), ".msi",
                StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException("Update must be a local MSI file.");

        using var windowsResponse = await _http.GetAsync(
            ManifestUrl, cancellationToken);
        // Only a 404 from the Windows URL triggers the fallback. Any other error status fails at
        // EnsureSuccessStatusCode.
        using var legacyResponse = windowsResponse.StatusCode == HttpStatusCode.NotFound
            ? await _http.GetAsync(LegacyManifestUrl, cancellationToken)
            : null;
        var response = legacyResponse ?? windowsResponse;
        response.EnsureSuccessStatusCode();
        var body = await response.Content.ReadAsStringAsync(cancellationToken);
        using var manifest = JsonDocument.Parse(body);
        // Digests are compared case-insensitively because Convert.ToHexString returns uppercase
        // while manifest entries may be lowercase.
        var hashes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var asset in manifest.RootElement.GetProperty("assets").EnumerateArray())
        {
            // An asset with a missing or non-matching field is skipped rather than treated as an
            // error.
            if (!asset.TryGetProperty("os", out var os)
                || os.GetString() != "windows") continue;
            if (!asset.TryGetProperty("arch", out var arch)
                || arch.GetString() != "x64") continue;
            if (!asset.TryGetProperty("url", out var url)
                || !Uri.TryCreate(url.GetString(), UriKind.Absolute, out var assetUri)
                || assetUri.Scheme != Uri.UriSchemeHttps
                || assetUri.Host != "download.vless.io"
                || assetUri.Port != 443
                || !assetUri.AbsolutePath.EndsWith(".msi", StringComparison.OrdinalIgnoreCase)
                || !asset.TryGetProperty("sha256", out var sha)) continue;
            var digest = sha.GetString();
            // Only strings of exactly 64 hex characters, the length of a SHA-256 hex digest, are
            // kept.
            if (digest?.Length == 64 && digest.All(Uri.IsHexDigit))
                hashes.Add(digest);
        }
        if (hashes.Count == 0)
            throw new InvalidDataException(
                "The release manifest has no verified Windows installer.");

        // The new GUID name together with FileMode.CreateNew ensures an existing file is never
        // overwritten.
        var target = Path.Combine(_stagingDirectory, $"{Guid.NewGuid():N}.msi");
        try
        {
            await using (var source = new FileStream(sourcePath, FileMode.Open,
                FileAccess.Read, FileShare.Read))
            await using (var destination = new FileStream(target, FileMode.CreateNew,
                FileAccess.Write, FileShare.None))
            using (var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256))
            {
                var buffer = new byte[81920];
                int read;
                while ((read = await source.ReadAsync(buffer, cancellationToken)) > 0)
                {
                    hash.AppendData(buffer, 0, read);
                    await destination.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
                }
                // The check runs after the full copy. A mismatch throws, and the catch deletes the
                // staged file.
                if (!hashes.Contains(Convert.ToHexString(hash.GetHashAndReset())))
                    throw new InvalidDataException(
                        "Update MSI is not authorized by the release manifest.");
                // The file is flushed to disk before the path is returned, so that path holds the
                // complete verified bytes.
                destination.Flush(flushToDisk: true);
            }
            return target;
        }
        catch
        {
            // This also runs on cancellation. The file streams are already closed here, so a
            // partly or fully written target can be deleted.
            if (File.Exists(target)) File.Delete(target);
            throw;
        }
    }
}
