/*
 * Collects a fixed set of native diagnostic logs from one directory and passes them between
 * processes over a named pipe. On the reading side, each file is opened without following reparse
 * points and checked to be a regular file. Any file that exists but is too large or cannot be read
 * marks the result partial. Both directions use the same framing: a 4-byte little-endian length
 * followed by that many bytes. The request is the ASCII word and the reply is the JSON-serialized
 * Result. The server and the client both run IsBounded, so sizes, lifecycle names and status must
 * agree with the content.
 */
using System.Buffers.Binary;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Win32.SafeHandles;

namespace ZalvoLio.App.Services;

internal static class NativeLogSnapshot
{
    internal const string PipeName = "ZalvoLioNativeDiagnostics";
    internal const int SegmentBytes = 262_144;
    /// <summary>
    /// Byte arrays serialize as base64, so the largest valid payload is 2×262,144 + 5×131,072 =
    /// 1,179,648 raw bytes. That becomes 1,572,864 bytes of base64, leaving 65,536 bytes for JSON
    /// names and punctuation.
    /// </summary>
    internal const int ResponseBytes = 1_638_400;
    internal const int LifecycleBytes = 131_072;
    internal const int TimeoutMs = 3_000;
    internal const string Request = "snapshot";
    internal static readonly string[] LifecycleNames =
    [
        "helper.log",
        "vpn.log",
        "hardening.log",
        "killswitch.log",
        "wintun.log"
    ];
    /// <summary>
    /// FILE_FLAG_OPEN_REPARSE_POINT opens a link itself rather than its target, so the attribute
    /// check can see and reject it. FILE_FLAG_BACKUP_SEMANTICS is needed to get a handle to a
    /// directory.
    /// </summary>
    private const uint OpenReparsePoint = 0x00200000;
    private const uint BackupSemantics = 0x02000000;

    [DllImport("kernel32.dll", ExactSpelling = true, SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern SafeFileHandle CreateFileW(string path, uint access, uint share, nint security, uint disposition, uint flags, nint template);

    /// <summary>
    /// A file that is missing or empty is simply left out. Status precedence is partial over
    /// complete over unavailable. For example, if ferrite.log is present but hardening.log exceeds
    /// 131,072 bytes, the status is partial.
    /// </summary>
    internal static Result Read(string directory)
    {
        var partial = false;
        var previous = Read(directory, "ferrite.previous.log", SegmentBytes, ref partial);
        var current = Read(directory, "ferrite.log", SegmentBytes, ref partial);
        var lifecycle = new Dictionary<string, byte[]>(StringComparer.Ordinal);
        foreach (var name in LifecycleNames)
        {
            var bytes = Read(directory, name, LifecycleBytes, ref partial);
            if (bytes is { Length: > 0 }) lifecycle.Add(name, bytes);
        }
        var any = current != null || previous != null || lifecycle.Count > 0;
        return new Result(partial ? "partial" : any ? "complete" : "unavailable", current, previous, lifecycle);
    }

    private static SafeFileHandle OpenWindowsHandle(string path, bool directory)
    {
        // Directories are opened with FILE_READ_ATTRIBUTES and FILE_SHARE_READ; files use
        // GENERIC_READ and read/write sharing so the writer can keep logging. Disposition 3 is
        // OPEN_EXISTING.
        var handle = CreateFileW(path, directory ? 0x80U : 0x80000000U, (uint)(directory ? 1 : 3), IntPtr.Zero, 3, OpenReparsePoint | (directory ? BackupSemantics : 0), IntPtr.Zero);
        if (handle.IsInvalid)
        {
            var error = Marshal.GetLastWin32Error();
            handle.Dispose();
            // Win32 errors 2 and 3 (file or path not found) become FileNotFoundException, so Read
            // treats the file as absent rather than partial.
            if (error is 2 or 3) throw new FileNotFoundException();
            throw new IOException("Native diagnostic file is unavailable.");
        }
        try
        {
            var attributes = File.GetAttributes(handle);
            // The open fails if the target is a reparse point or device, or if it is not the
            // expected kind (directory versus file).
            if ((attributes & (FileAttributes.ReparsePoint | FileAttributes.Device)) != 0 || ((attributes & FileAttributes.Directory) != 0) != directory)
                throw new IOException("Native diagnostic file is not regular.");
            return handle;
        }
        catch { handle.Dispose(); throw; }
    }

    private static FileStream OpenSegment(string path)
    {
        if (!OperatingSystem.IsWindows())
        {
            // Outside Windows, every ancestor directory is checked for a reparse point, and then
            // the file itself is checked.
            for (var current = new DirectoryInfo(Path.GetDirectoryName(path)!); current != null; current = current.Parent)
                if ((current.Attributes & FileAttributes.ReparsePoint) != 0)
                    throw new IOException("Redirected diagnostic directory.");
            var attributes = File.GetAttributes(path);
            if ((attributes & (FileAttributes.ReparsePoint | FileAttributes.Device | FileAttributes.Directory)) != 0)
                throw new IOException("Native diagnostic file is not regular.");
            return new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        }
        // Pushing from the leaf upward means enumeration opens the root first.
        var names = new Stack<string>();
        for (var current = new DirectoryInfo(Path.GetDirectoryName(Path.GetFullPath(path))!); current != null; current = current.Parent)
            names.Push(current.FullName);
        var opened = new List<SafeFileHandle>();
        try
        {
            // Directory handles are held without write or delete sharing while the file opens,
            // which keeps the path from being renamed or replaced in between.
            foreach (var name in names) opened.Add(OpenWindowsHandle(name, true));
            var handle = OpenWindowsHandle(path, false);
            try { return new FileStream(handle, FileAccess.Read); }
            catch { handle.Dispose(); throw; }
        }
        finally { foreach (var handle in opened) handle.Dispose(); }
    }

    /// <summary>
    /// One 3-second timeout covers the whole exchange. An unauthorized caller, a wrong length or a
    /// wrong request word ends the exchange with no reply. The client's read then hits end of
    /// stream, which is an IOException.
    /// </summary>
    internal static async Task ServeAsync(Stream pipe, Func<bool> authorize, Func<Result> snapshot, CancellationToken cancellation)
    {
        if (!authorize()) return;
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        timeout.CancelAfter(TimeoutMs);
        var requestLength = new byte[4];
        await pipe.ReadExactlyAsync(requestLength, timeout.Token);
        if (BinaryPrimitives.ReadInt32LittleEndian(requestLength) != Request.Length) return;
        var request = new byte[Request.Length];
        await pipe.ReadExactlyAsync(request, timeout.Token);
        if (!request.AsSpan().SequenceEqual(Encoding.ASCII.GetBytes(Request))) return;
        Result result;
        // A failing snapshot is reported as unavailable instead of aborting the reply.
        try { result = snapshot(); }
        catch (Exception) { result = new Result("unavailable", null, null, null); }
        if (!IsBounded(result)) result = new Result("unavailable", null, null, null);
        var response = JsonSerializer.SerializeToUtf8Bytes(result);
        // An oversized response is dropped without a reply rather than sent truncated.
        if (response.Length > ResponseBytes) return;
        var length = new byte[4];
        BinaryPrimitives.WriteInt32LittleEndian(length, response.Length);
        await pipe.WriteAsync(length, timeout.Token);
        await pipe.WriteAsync(response, timeout.Token);
        await pipe.FlushAsync(timeout.Token);
    }

    /// <summary>
    /// Connecting and the full request/reply share a single 3-second budget. The listed failures,
    /// including EndOfStreamException (a subclass of IOException), yield unavailable; any other
    /// exception propagates.
    /// </summary>
    internal static async Task<Result> CollectAsync(CancellationToken cancellation = default)
    {
        using var pipe = new NamedPipeClientStream(".", PipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
        try
        {
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
            timeout.CancelAfter(TimeoutMs);
            await pipe.ConnectAsync(timeout.Token);
            return await ReceiveAsync(pipe, timeout.Token);
        }
        catch (Exception exception) when (exception is IOException or TimeoutException or OperationCanceledException or UnauthorizedAccessException)
        {
            return new Result("unavailable", null, null, null);
        }
    }

    internal static async Task<Result> ReceiveAsync(Stream pipe, CancellationToken cancellation)
    {
        var length = new byte[4];
        BinaryPrimitives.WriteInt32LittleEndian(length, Request.Length);
        await pipe.WriteAsync(length, cancellation);
        await pipe.WriteAsync(Encoding.ASCII.GetBytes(Request), cancellation);
        await pipe.FlushAsync(cancellation);
        await pipe.ReadExactlyAsync(length, cancellation);
        var count = BinaryPrimitives.ReadInt32LittleEndian(length);
        // Zero, negative or over-limit lengths are rejected before anything is allocated.
        if (count <= 0 || count > ResponseBytes) return new Result("unavailable", null, null, null);
        var bytes = new byte[count];
        await pipe.ReadExactlyAsync(bytes, cancellation);
        try
        {
            var result = JsonSerializer.Deserialize<Result>(bytes);
            // Deserialize returns null for a JSON null, and unknown properties throw JsonException
            // because Result disallows them.
            return result is not null && IsBounded(result) ? result : new Result("unavailable", null, null, null);
        }
        catch (JsonException) { return new Result("unavailable", null, null, null); }
    }

    /// <summary>
    /// The specific not-found catches come before IOException, because both derive from it. Without
    /// that order, missing files would wrongly mark the result partial.
    /// </summary>
    private static byte[]? Read(string directory, string name, int limit, ref bool partial)
    {
        try
        {
            using var stream = OpenSegment(Path.Combine(directory, name));
            var length = stream.Length;
            if (length > limit) { partial = true; return null; }
            // The checked cast cannot overflow, because length is at most limit.
            var bytes = new byte[checked((int)length)];
            stream.ReadExactly(bytes);
            return bytes.Length == 0 ? null : bytes;
        }
        catch (FileNotFoundException) { return null; }
        catch (DirectoryNotFoundException) { return null; }
        catch (IOException) { partial = true; return null; }
        catch (UnauthorizedAccessException) { partial = true; return null; }
    }

    /// <summary>
    /// Lifecycle keys must come from LifecycleNames, and values must be non-null. A complete status
    /// needs some non-empty content, unavailable must have none, partial accepts either, and any
    /// other status fails.
    /// </summary>
    private static bool IsBounded(Result result) =>
        (result.Current?.Length ?? 0) <= SegmentBytes &&
        (result.Previous?.Length ?? 0) <= SegmentBytes &&
        (result.Lifecycle is null || result.Lifecycle.Count <= LifecycleNames.Length && result.Lifecycle.All(entry =>
            Array.Exists(LifecycleNames, name => StringComparer.Ordinal.Equals(name, entry.Key)) && entry.Value is not null && entry.Value.Length <= LifecycleBytes)) &&
        result.Status switch
        {
            "complete" => (result.Current is not null && result.Current.Length > 0) || (result.Previous is not null && result.Previous.Length > 0) || (result.Lifecycle?.Values.Any(bytes => bytes.Length > 0) ?? false),
            "partial" => true,
            "unavailable" => (result.Current is null || result.Current.Length == 0) && (result.Previous is null || result.Previous.Length == 0) && (result.Lifecycle?.Values.All(bytes => bytes.Length == 0) ?? true),
            _ => false
        };

    /// <summary>
    /// Disallow makes deserialization throw on extra JSON properties, which ReceiveAsync turns into
    /// unavailable.
    /// </summary>
    [JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
    internal sealed record Result(
        string Status,
        byte[]? Current = null,
        byte[]? Previous = null,
        Dictionary<string, byte[]>? Lifecycle = null);
}
