/*
 * Stores two text credentials, "access" and "refresh", as separate files in one directory, passing
 * each through the injected protect callback on write and the unprotect callback on read. Lock
 * files opened with no sharing give mutual exclusion across processes. Acquire hands out numeric
 * handles that map to the open lock streams, and Release or Dispose closes them. One monitor
 * guards all handle bookkeeping, and after Dispose any Acquire call throws.
 */
using System.Diagnostics;

namespace ZalvoLio.App.Services;

/// <summary>
/// Windows implementation of the shared credential storage contract. The protection callback is injected
/// so tests can use a mock DPAPI protector while production uses ProtectedData.
/// </summary>
internal sealed class WindowsCredentialFileStore : IDisposable
{
    private readonly string _directory;
    private readonly Func<byte[], byte[]> _protect;
    private readonly Func<byte[], byte[]> _unprotect;
    private long _nextHandle;
    private bool _disposed;
    private readonly object _sync = new();
    /// <summary>
    /// Maps each handle returned by Acquire to its open lock-file stream; the file stays locked
    /// until that stream is disposed.
    /// </summary>
    private readonly Dictionary<long, FileStream> _locks = new();

    internal WindowsCredentialFileStore(string directory, Func<byte[], byte[]> protect, Func<byte[], byte[]> unprotect)
    {
        _directory = directory;
        _protect = protect;
        _unprotect = unprotect;
        // Creates the storage directory, including missing parents, so credential and lock files
        // have somewhere to go.
        Directory.CreateDirectory(directory);
    }

    internal void Save(string access, string refresh)
    {
        // Access is written before refresh, and each write replaces the whole file.
        Write("access", access);
        Write("refresh", refresh);
    }

    private void Write(string name, string value) => File.WriteAllBytes(Path.Combine(_directory, name), _protect(System.Text.Encoding.UTF8.GetBytes(value)));

    internal string? Read(string name)
    {
        if (name != "access" && name != "refresh") throw new ArgumentException("Unknown credential");
        // A missing file reads as null rather than an error; exceptions from the unprotect
        // callback propagate to the caller.
        try { return System.Text.Encoding.UTF8.GetString(_unprotect(File.ReadAllBytes(Path.Combine(_directory, name)))); }
        catch (FileNotFoundException) { return null; }
    }

    internal void Clear()
    {
        // File.Delete does nothing when the file is already absent, so clearing twice does not
        // throw.
        File.Delete(Path.Combine(_directory, "access"));
        File.Delete(Path.Combine(_directory, "refresh"));
    }

    internal long Acquire(string name, bool blocking)
    {
        // Lock names differ from credential names: "tokens" and "refresh" each get their own
        // "<name>.lock" file.
        if (name != "tokens" && name != "refresh") throw new ArgumentException("Unknown credential lock");
        var started = Stopwatch.StartNew();
        while (true)
        {
            lock (_sync)
            {
                // Checked under the monitor so Dispose cannot run between this test and adding the
                // new stream to the map.
                ObjectDisposedException.ThrowIf(_disposed, this);
                // Only the Win32 sharing and lock violation codes 32 and 33 count as contention,
                // and any other IO error propagates. On contention a non-blocking call returns 0,
                // and a blocking one falls through to retry.
                try
                {
                    // Exclusive FileStream handles are released when the process exits/crashes.
                    var stream = new FileStream(Path.Combine(_directory, name + ".lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
                    // Handles start at 1, so 0 can mean "not acquired" in the non-blocking path,
                    // and overflow throws instead of wrapping.
                    var handle = checked(++_nextHandle);
                    _locks.Add(handle, stream);
                    return handle;
                }
                catch (IOException ex) when ((ex.HResult & 0xffff) is 32 or 33) { if (!blocking) return 0; }
            }
            // The sleep happens outside the monitor so other threads can Release meanwhile.
            // Attempts repeat every 25 ms until 5 s have passed since the first one, then
            // TimeoutException is thrown. Because the file is opened without sharing, a second
            // Acquire of the same name in this process waits too.
            if (started.Elapsed >= TimeSpan.FromSeconds(5)) throw new TimeoutException("Credential storage is busy");
            Thread.Sleep(25);
        }
    }

    internal void Release(long handle)
    {
        lock (_sync)
        {
            // An unknown or already released handle throws instead of being ignored.
            if (!_locks.Remove(handle, out var stream)) throw new InvalidOperationException("Unknown credential lock");
            stream.Dispose();
        }
    }

    public void Dispose()
    {
        lock (_sync)
        {
            // Repeat calls return early, and once the map is emptied, Release of any earlier
            // handle throws.
            if (_disposed) return;
            _disposed = true;
            foreach (var stream in _locks.Values) stream.Dispose();
            _locks.Clear();
        }
    }
}
