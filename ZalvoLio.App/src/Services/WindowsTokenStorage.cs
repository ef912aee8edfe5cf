/*
 * Connects a native token store to managed storage by giving it eight callback function pointers.
 * Tokens are saved to and read from per-user files that ProtectedData encrypts, settings go
 * through WindowsSettingsStorage, and named session locks are acquired and released through the
 * file store. Each callback catches all exceptions and returns -1, so no managed exception reaches
 * native code. The delegates are kept alive by GCHandles for as long as the native handle exists,
 * and Dispose releases the native handle before it frees them.
 */
using System.Runtime.InteropServices;
using ZalvoLio.App.Interop;

namespace ZalvoLio.App.Services;

internal sealed class WindowsTokenStorage : IDisposable
{
    readonly WindowsCredentialFileStore _files;
    readonly WindowsSettingsStorage _settings;
    /// <summary>
    /// Holds one GCHandle per delegate passed to native code, so each delegate stays reachable
    /// while its function pointer is in use.
    /// </summary>
    readonly List<GCHandle> _callbacks = [];
    nint _handle;
    bool _disposed;

    public nint Handle => _handle;

    public WindowsTokenStorage(WindowsSettingsStorage settings)
    {
        _settings = settings;
        // Uses null entropy and CurrentUser scope, so only the same Windows user account can
        // unprotect the stored token files.
        _files = new(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZalvoLioClient", "tokens"),
            data => System.Security.Cryptography.ProtectedData.Protect(data, null, System.Security.Cryptography.DataProtectionScope.CurrentUser),
            data => System.Security.Cryptography.ProtectedData.Unprotect(data, null, System.Security.Cryptography.DataProtectionScope.CurrentUser));
        // If creation throws or returns a zero handle, Dispose frees the GCHandles already
        // allocated and the file store, and then the exception is rethrown.
        try
        {
            _handle = SharedNative.shared_create_coordinated_token_storage(
                Keep(new SharedNative.CheckedSaveTokensCallback(OnSave)),
                Keep(new SharedNative.CheckedGetTokenCallback(OnAccess)),
                Keep(new SharedNative.CheckedGetTokenCallback(OnRefresh)),
                Keep(new SharedNative.CheckedClearTokensCallback(OnClear)),
                Keep(new SharedNative.CheckedSettingsReadCallback(OnReadState)),
                Keep(new SharedNative.CheckedSettingsWriteCallback(OnWriteState)),
                Keep(new SharedNative.SessionLockAcquireCallback(OnAcquire)),
                Keep(new SharedNative.SessionLockReleaseCallback(OnRelease)));
            // A zero handle means the native store could not be created; the native last-error
            // text is used, with a fixed message when none is set.
            if (_handle == nint.Zero) throw new NativeInteropException(NativeError.GetLastError() ?? "Credential storage unavailable");
        }
        catch { Dispose(); throw; }
    }

    /// <summary>
    /// A function pointer from GetFunctionPointerForDelegate is only valid while its delegate is
    /// alive, so the delegate is rooted here before the pointer is returned.
    /// </summary>
    nint Keep(Delegate callback)
    {
        _callbacks.Add(GCHandle.Alloc(callback));
        return Marshal.GetFunctionPointerForDelegate(callback);
    }

    int OnSave(nint access, nint refresh)
    {
        try
        {
            _files.Save(Marshal.PtrToStringUTF8(access), Marshal.PtrToStringUTF8(refresh)); return 0;
        }
        catch { return -1; }
    }
    int OnAccess(out nint value) => Read(() => _files.Read("access"), out value);
    int OnRefresh(out nint value) => Read(() => _files.Read("refresh"), out value);
    int OnReadState(nint key, out nint value) => Read(() => _settings.ReadRequired(Marshal.PtrToStringUTF8(key)), out value);
    /// <summary>
    /// Return codes are 1 for a value, 0 for no value (value left zero) and -1 for a failure. The
    /// UTF-8 buffer is allocated with the COM task allocator, and this class never frees it.
    /// </summary>
    static int Read(Func<string?> read, out nint value)
    {
        value = nint.Zero;
        try
        {
            var secret = read();
            if (secret is null) return 0;
            value = Marshal.StringToCoTaskMemUTF8(secret);
            return 1;
        }
        catch { return -1; }
    }
    int OnClear()
    {
        try
        {
            _files.Clear(); return 0;
        }
        catch { return -1; }
    }
    int OnWriteState(nint key, nint value)
    {
        try
        {
            _settings.WriteRequired(Marshal.PtrToStringUTF8(key), Marshal.PtrToStringUTF8(value)); return 0;
        }
        catch { return -1; }
    }
    /// <summary>
    /// Returns the file store's lock handle, or -1 if acquiring fails; any non-zero blocking value
    /// asks the store to wait.
    /// </summary>
    long OnAcquire(nint name, int blocking)
    {
        try { return _files.Acquire(Marshal.PtrToStringUTF8(name), blocking != 0); }
        catch { return -1; }
    }
    int OnRelease(long handle)
    {
        try
        {
            _files.Release(handle); return 0;
        }
        catch { return -1; }
    }
    public bool HasTokens()
    {
        var result = SharedNative.shared_has_access_token(_handle);
        // Native result 1 means a token exists and 0 means none; any other value is treated as a
        // failure and thrown with the native error text.
        return result == 1 ? true : result == 0 ? false : throw new NativeInteropException(NativeError.GetLastError() ?? "Credential storage unavailable");
    }
    public void Dispose()
    {
        // A second Dispose returns at once, so handles are never freed twice.
        if (_disposed) return; _disposed = true;
        // The native handle is disposed first so native code cannot call a callback after its
        // delegate's GCHandle is freed.
        if (_handle != nint.Zero) { SharedNative.shared_dispose_handle(_handle); _handle = nint.Zero; }
        foreach (var callback in _callbacks) callback.Free();
        _callbacks.Clear();
        _files.Dispose();
    }
}
