/*
 * Builds a support zip entirely in memory from the top-level *.log files of a directory plus the
 * native helper's log snapshot. Native logs are added first, then user files sorted by name, and
 * every entry passes through SanitizeBytes, which strictly decodes UTF-8, rejects NUL characters,
 * applies the redaction function and tracks the running output size. Limits apply in both
 * directions: input budgets are checked before reading, and output totals are checked after
 * redaction. Every failure inside ToBytes, including one thrown by the redaction function, is
 * replaced by an InvalidOperationException carrying only a fixed message.
 */
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Text;
using ZalvoLio.App.Interop;

namespace ZalvoLio.App.Services;

/// <summary>
/// Builds a diagnostic-support zip from the locally-written log files and the
/// native helper's log snapshot, entirely in memory.
/// </summary>
internal static class LogExporter
{
    internal const int MaxFiles = 64;
    internal const int MaxInputBytesPerFile = 4 * 1024 * 1024;
    internal const int MaxTotalInputBytes = 16 * 1024 * 1024;
    /// <summary>
    /// Replaces a user log that is larger than its share of the remaining budget, and is sanitized
    /// like real content.
    /// </summary>
    private const string OmittedLog = "[Log omitted because its complete contents exceed the support log size limit.]\n";
    private const string SafeFailure = "Support logs could not be safely prepared.";
    /// <summary>
    /// With throwOnInvalidBytes set, invalid UTF-8 throws and ends up as the generic failure.
    /// </summary>
    private static readonly UTF8Encoding StrictUtf8 = new(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true);

    /// LOCAL_APPLICATION_DATA\ZalvoLioClient — spelled out here so this
    /// exporter doesn't depend on the logging service having run.
    public static string DefaultLogDirectory =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZalvoLioClient");

    public readonly record struct BundleResult(
        byte[] ZipBytes,
        IReadOnlyList<string> FileNames,
        string NativeDiagnosticsStatus = "unavailable")
    {
        /// <summary>
        /// True when there are no entries, for example a missing directory and no native logs;
        /// ZipBytes still holds a valid empty archive.
        /// </summary>
        public bool IsEmpty => FileNames.Count == 0;
    }

    public static async Task<BundleResult> ToBytesAsync()
    {
        // The snapshot is collected first, then packing runs on the thread pool against the
        // default directory.
        var native = await NativeLogSnapshot.CollectAsync().ConfigureAwait(false);
        return await Task.Run(() => ToBytes(null, native)).ConfigureAwait(false);
    }

    /// <summary>
    /// Reads <c>*.log</c> out of <paramref name="sourceDir"/> and packs them
    /// into an in-memory zip. A missing directory yields no user log entries;
    /// any other failure surfaces as an <see cref="InvalidOperationException"/>.
    /// Sanitization and capacity are guaranteed before any bytes are returned. If redaction
    /// reported failure no write is attempted and the exception contains no raw log content.
    /// </summary>
    public static BundleResult ToBytes(string? sourceDir = null)
        => ToBytes(sourceDir, native: null);

    internal static BundleResult ToBytes(string? sourceDir, NativeLogSnapshot.Result? native)
        => ToBytes(sourceDir, native, SharedModule.RedactLogForUpload);

    internal static BundleResult ToBytes(string? sourceDir, NativeLogSnapshot.Result? native, Func<string, string> redact)
    {
        // The outer catch discards every inner exception message so that no raw log text can leak
        // through the error.
        try
        {
        var dir = sourceDir ?? DefaultLogDirectory;
        var files = new List<string>();
        FileAttributes? attributes = null;
        // Only not-found errors mean "no user logs"; any other error, such as denied access, fails
        // the export.
        try
        {
            attributes = File.GetAttributes(dir);
        }
        catch (FileNotFoundException)
        {
        }
        catch (DirectoryNotFoundException)
        {
        }
        if (attributes.HasValue)
        {
            // A path that exists but is a file fails rather than being treated as empty.
            if ((attributes.Value & FileAttributes.Directory) == 0)
                throw new IOException();
            foreach (var path in Directory.EnumerateFiles(dir, "*.log", SearchOption.TopDirectoryOnly))
            {
                files.Add(path);
                if (files.Count > MaxFiles)
                    throw new IOException();
            }
        }
        // Case-insensitive ordinal sorting gives a deterministic entry order.
        files = files.OrderBy(p => Path.GetFileName(p), StringComparer.OrdinalIgnoreCase).ToList();

        // The previous helper log comes before the current one, and null or empty arrays are
        // dropped.
        var priority = new (string Name, byte[]? Bytes)[]
        {
            ("helper-ferrite.previous.log", native?.Previous),
            ("helper-ferrite.log", native?.Current)
        }.Where(item => item.Bytes is { Length: > 0 }).ToList();
        foreach (var name in NativeLogSnapshot.LifecycleNames)
        {
            var bytes = native?.Lifecycle?.GetValueOrDefault(name);
            if (bytes is { Length: > 0 })
            {
                if (bytes.Length > 128 * 1024)
                    throw new IOException();
                priority.Add(("helper-" + name, bytes));
            }
        }
        if (files.Count + priority.Count > MaxFiles)
            throw new IOException();
        // Native sizes are charged first, so user files share whatever is left of the 16 MiB.
        var inputTotal = priority.Sum(item => (long)item.Bytes!.Length);
        var outputTotal = 0L;
        if (priority.Any(item => item.Bytes!.Length > 256 * 1024) || inputTotal > MaxTotalInputBytes)
            throw new IOException();

        var rawFiles = new List<(string Name, byte[] Bytes)>(files.Count + priority.Count);
        foreach (var item in priority)
            rawFiles.Add((item.Name, SanitizeBytes(item.Bytes!, redact, ref outputTotal)));
        for (var index = 0; index < files.Count; index++)
        {
            var path = files[index];
            using var input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            var initialLength = input.Length;
            // Splits the remaining budget evenly over this and the later files, capped at 4 MiB;
            // for example, 15 MiB left over 3 files gives 5 MiB, capped to 4 MiB, and a 1 MiB
            // first file leaves 14/2 = 7 MiB, again capped to 4 MiB.
            var remaining = Math.Min(MaxInputBytesPerFile, (MaxTotalInputBytes - inputTotal) / (files.Count - index));
            byte[] bytes;
            // Length is read once at open; ReadWrite sharing lets writers continue, but only
            // initialLength bytes are read.
            if (initialLength > remaining)
                bytes = StrictUtf8.GetBytes(OmittedLog);
            else
            {
                bytes = new byte[checked((int)initialLength)];
                input.ReadExactly(bytes.AsSpan());
            }
            // Charges the bytes actually kept, which is the placeholder's length when a log was
            // omitted.
            inputTotal += bytes.Length;
            var name = Path.GetFileName(path);
            if (NativeLogSnapshot.LifecycleNames.Contains(name, StringComparer.OrdinalIgnoreCase))
                name = "legacy-user-" + name;
            rawFiles.Add((name, SanitizeBytes(bytes, redact, ref outputTotal)));
        }
        // Names that collide ignoring case would clash as zip entries, so the whole export fails
        // instead.
        if (rawFiles.Select(file => file.Name).Distinct(StringComparer.OrdinalIgnoreCase).Count() != rawFiles.Count)
            throw new IOException();

        using var buffer = new MemoryStream();
        // leaveOpen keeps the buffer usable after the archive is disposed, and that disposal
        // finishes the zip before ToArray runs.
        using (var zip = new ZipArchive(buffer, ZipArchiveMode.Create, leaveOpen: true))
            foreach (var (name, bytes) in rawFiles)
            {
                using var entryStream = zip.CreateEntry(name, CompressionLevel.Optimal).Open();
                entryStream.Write(bytes);
            }
        return new BundleResult(buffer.ToArray(), rawFiles.Select(file => file.Name).ToArray(), native?.Status ?? "unavailable");
        }
        catch (Exception)
        {
            throw new InvalidOperationException(SafeFailure);
        }
    }

    private static byte[] SanitizeBytes(byte[] bytes, Func<string, string> redact, ref long totalOutput)
    {
        if (bytes.Length > MaxInputBytesPerFile)
            throw new IOException();
        var original = StrictUtf8.GetString(bytes);
        if (original.IndexOf('\0') >= 0)
            throw new IOException();
        // A null result from redaction counts as failure.
        var sanitized = redact(original) ?? throw new IOException();
        if (sanitized.IndexOf('\0') >= 0)
            throw new IOException();
        var output = StrictUtf8.GetBytes(sanitized);
        // Checked after redaction because redaction can change the length; totalOutput grows only
        // when the entry is accepted.
        if (output.Length > MaxInputBytesPerFile || output.Length + totalOutput > MaxTotalInputBytes)
            throw new IOException();
        totalOutput += output.Length;
        return output;
    }

    /// <summary>
    /// Invariant culture keeps the yyyyMMdd-HHmmss digits independent of the user's locale.
    /// </summary>
    public static string DefaultUploadFileName(DateTime now)
        => $"zalvolio-logs-{now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture)}.zip";
}
