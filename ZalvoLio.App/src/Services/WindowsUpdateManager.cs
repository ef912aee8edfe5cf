/*
 * DownloadAsync checks its inputs, streams the HTTP response into a uniquely named file under
 * local application data and reports fractional progress. It then hashes the finished file and
 * compares the result with the expected digest. Every failure path deletes the partial or
 * mismatched file and ends in UpdateDownloadException, except cancellation, which is rethrown
 * unchanged. One static HttpClient is shared by all downloads.
 */
namespace ZalvoLio.App.Services;

/// <summary>Thrown when an update download fails (HTTP error, hash
/// mismatch, IO failure, etc.).</summary>
internal sealed class UpdateDownloadException : Exception
{
    public UpdateDownloadException(string message) : base(message) { }
    public UpdateDownloadException(string message, Exception inner) : base(message, inner) { }
}

/// <summary>
/// Downloads an MSI to a per-user temp directory and verifies its SHA256
/// against the expected value. Does NOT elevate or run the MSI — it only
/// returns the verified file path.
/// </summary>
internal sealed class WindowsUpdateManager
{
    static readonly HttpClient Http = new();

    public async Task<string> DownloadAsync(
        string url,
        string expectedSha256,
        IProgress<double>? progress,
        CancellationToken ct)
    {
        // Both arguments are checked before any directory or file is created.
        if (string.IsNullOrEmpty(url)) throw new ArgumentException("Update URL is empty.", nameof(url));
        if (string.IsNullOrEmpty(expectedSha256)) throw new ArgumentException("Expected SHA256 is empty.", nameof(expectedSha256));

        var updatesDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "ZalvoLioClient", "updates");
        Directory.CreateDirectory(updatesDir);
        // The "N" format gives 32 hex digits with no hyphens, so each call writes to a new file
        // and never overwrites an earlier download.
        var msiPath = Path.Combine(updatesDir, $"ZalvoLio_{Guid.NewGuid():N}.msi");

        try
        {
            // ResponseHeadersRead returns as soon as headers arrive, so the body is streamed in 80
            // KB chunks instead of being buffered in memory.
            using var resp = await Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct);
            if (!resp.IsSuccessStatusCode)
                throw new UpdateDownloadException($"Download failed: HTTP {(int)resp.StatusCode} {resp.ReasonPhrase}");
            // A missing Content-Length becomes -1, and progress is then never reported.
            var total = resp.Content.Headers.ContentLength ?? -1L;
            await using var src = await resp.Content.ReadAsStreamAsync(ct);
            await using var dst = File.Create(msiPath);
            var buf = new byte[81920];
            long copied = 0;
            int n;
            while ((n = await src.ReadAsync(buf, ct).ConfigureAwait(false)) > 0)
            {
                await dst.WriteAsync(buf.AsMemory(0, n), ct).ConfigureAwait(false);
                copied += n;
                // For example, with total 1,000,000 bytes the first 81,920-byte chunk reports
                // 0.08192.
                if (total > 0) progress?.Report((double)copied / total);
            }
        }
        catch (OperationCanceledException)
        {
            TryDelete(msiPath);
            throw;
        }
        catch (UpdateDownloadException)
        {
            TryDelete(msiPath);
            throw;
        }
        catch (Exception ex)
        {
            TryDelete(msiPath);
            throw new UpdateDownloadException("Download failed: " + ex.Message, ex);
        }

        // The using declarations inside the try have already closed the file here, so it can be
        // reopened for hashing.
        var actualSha = await ComputeSha256Async(msiPath, ct);
        // The comparison ignores case because the computed hash is lowercase while the expected
        // value may be uppercase hex.
        if (!string.Equals(actualSha, expectedSha256, StringComparison.OrdinalIgnoreCase))
        {
            TryDelete(msiPath);
            throw new UpdateDownloadException($"SHA256 mismatch — expected {expectedSha256}, got {actualSha}.");
        }
        return msiPath;
    }

    static async Task<string> ComputeSha256Async(string path, CancellationToken ct)
    {
        await using var fs = File.OpenRead(path);
        using var sha = System.Security.Cryptography.SHA256.Create();
        var hash = await sha.ComputeHashAsync(fs, ct);
        // Produces 64 lowercase hex characters for the 32-byte digest.
        return Convert.ToHexString(hash).ToLowerInvariant();
    }

    static void TryDelete(string path)
    {
        // Deletion errors are swallowed so the exception that caused the cleanup is the one the
        // caller sees.
        try { if (File.Exists(path)) File.Delete(path); } catch { }
    }
}
