/*
 * Base class that owns one native pointer. The constructor rejects a zero pointer, and Handle
 * refuses access after disposal. Dispose or the finalizer releases the pointer once through
 * DisposeNative, which subclasses override.
 */
namespace ZalvoLio.App.Interop;

using System;

internal abstract class NativeHandle : IDisposable
{
    private IntPtr _handle;
    private bool _disposed;

    protected NativeHandle(IntPtr handle)
    {
        if (handle == IntPtr.Zero)
        {
            throw new NativeInteropException(NativeError.GetLastError() ?? "Failed to create native handle");
        }
        _handle = handle;
    }

    internal IntPtr Handle
    {
        get
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            return _handle;
        }
    }

    protected virtual void DisposeNative(IntPtr handle)
    {
        SharedNative.shared_dispose_handle(handle);
    }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    protected virtual void Dispose(bool disposing)
    {
        // The zero check also stops the finalizer of an object whose constructor threw from
        // releasing anything. The explicit path and the finalizer path both call DisposeNative.
        if (!_disposed && _handle != IntPtr.Zero)
        {
            DisposeNative(_handle);
            _handle = IntPtr.Zero;
            _disposed = true;
        }
    }

    ~NativeHandle()
    {
        Dispose(false);
    }
}
