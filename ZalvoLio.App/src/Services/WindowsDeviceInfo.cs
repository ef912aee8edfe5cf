/*
 * Gives native code three string callbacks (platform, machine name and a persistent device id). It
 * passes them, with the app and OS versions, to create a native device-info object whose handle is
 * exposed through Handle. The strings are copied once into COM task memory, and the callbacks
 * return those same pointers. That memory and the delegates held by GCHandles must therefore
 * outlive the native object, and Dispose tears them down in that order.
 */
using System.Runtime.InteropServices;
using ZalvoLio.App.Interop;

namespace ZalvoLio.App.Services;

/// <summary>
/// Provides Windows device information to the Rust interop layer via FFI callbacks.
/// </summary>
internal sealed class WindowsDeviceInfo : IDisposable
{
    /// <summary>
    /// Loaded once per process, on first use of the class, and shared by every instance.
    /// </summary>
    private static readonly string DeviceUuid = LoadOrCreateUuid();

    /// <summary>Gets the native handle for use in FFI calls.</summary>
    public IntPtr Handle => _handle;

    private IntPtr _handle;
    private bool _disposed;
    private readonly GCHandle _platformHandle, _nameHandle, _uuidHandle;
    private readonly IntPtr _platformPtr, _namePtr, _uuidPtr;

    /// <summary>
    /// Initializes a new instance of the <see cref="WindowsDeviceInfo"/> class.
    /// </summary>
    public WindowsDeviceInfo()
    {
        _platformPtr = Marshal.StringToCoTaskMemUTF8("windows");
        _namePtr = Marshal.StringToCoTaskMemUTF8(Environment.MachineName);
        _uuidPtr = Marshal.StringToCoTaskMemUTF8(DeviceUuid);

        // Each lambda returns a pointer stored in this instance, so native code sees the same
        // buffers until Dispose frees them.
        SharedNative.DeviceInfoStringCallback platformFn = () => _platformPtr;
        SharedNative.DeviceInfoStringCallback nameFn = () => _namePtr;
        SharedNative.DeviceInfoStringCallback uuidFn = () => _uuidPtr;

        _platformHandle = GCHandle.Alloc(platformFn);
        _nameHandle = GCHandle.Alloc(nameFn);
        _uuidHandle = GCHandle.Alloc(uuidFn);

        _handle = SharedNative.shared_create_device_info_with_versions(
            Marshal.GetFunctionPointerForDelegate(platformFn),
            Marshal.GetFunctionPointerForDelegate(nameFn),
            Marshal.GetFunctionPointerForDelegate(uuidFn),
            SharedModule.GetAppVersion(),
            Environment.OSVersion.VersionString);

        if (_handle == IntPtr.Zero)
        {
            // Prefers the native side's last error message and falls back to a fixed text.
            throw new NativeInteropException(NativeError.GetLastError() ?? "Failed to create DeviceInfoProvider");
        }
    }

    private static string LoadOrCreateUuid()
    {
        var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZalvoLioClient", "device_uuid");
        // An existing file is read and trimmed, and a read error falls through to creating a new
        // id.
        try { if (File.Exists(path)) return File.ReadAllText(path).Trim(); } catch { }
        var uuid = Guid.NewGuid().ToString();
        // Write errors are ignored, so the new id is still returned, but a different one may be
        // generated on the next run.
        try { Directory.CreateDirectory(Path.GetDirectoryName(path)!); File.WriteAllText(path, uuid); } catch { }
        return uuid;
    }

    /// <inheritdoc/>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        // The native object is disposed first so it can no longer call the callbacks once their
        // delegates and strings are freed below.
        if (_handle != IntPtr.Zero) { SharedNative.shared_dispose_handle(_handle); _handle = IntPtr.Zero; }
        if (_platformHandle.IsAllocated) _platformHandle.Free();
        if (_nameHandle.IsAllocated) _nameHandle.Free();
        if (_uuidHandle.IsAllocated) _uuidHandle.Free();
        Marshal.FreeCoTaskMem(_platformPtr);
        Marshal.FreeCoTaskMem(_namePtr);
        Marshal.FreeCoTaskMem(_uuidPtr);
    }
}
