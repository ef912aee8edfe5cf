/*
 * Bridges native observation streams to UI-thread events. Create registers a managed callback with
 * a native observe export and gets back a job handle. From then on, native code calls the callback
 * on its own thread: the int observer maps an ordinal to T, while the JSON observer reads and
 * deserializes a string. Each result is posted to the DispatcherQueue, and Changed is raised
 * there. A GCHandle keeps the callback delegate alive while native code holds it. Dispose cancels
 * the job first and only then releases the delegate.
 */
using System;
using System.Runtime.InteropServices;
using System.Text.Json;
using Microsoft.UI.Dispatching;

namespace ZalvoLio.App.Interop;

internal sealed class IntFlowObserver<T> : IDisposable
{
    public event Action<T>? Changed;

    /// <summary>
    /// Native job handle returned by the observe export; it is zero once Dispose has cancelled it.
    /// </summary>
    private IntPtr _jobHandle;
    /// <summary>
    /// Keeps the callback delegate reachable after Create returns, since after that the native side
    /// is its only other user.
    /// </summary>
    private GCHandle _callbackGcHandle;
    private bool _disposed;

    private IntFlowObserver() { }

    public static IntFlowObserver<T> Create(
        IntPtr vmHandle,
        DispatcherQueue dispatcher,
        Func<int, T> mapOrdinal,
        Func<IntPtr, SharedNative.VpnStateCallback, IntPtr> observeExport)
    {
        var observer = new IntFlowObserver<T>();

        // Runs on a native thread, so mapOrdinal must be thread-safe. The lambda reads Changed
        // only when the queued work runs on the dispatcher, so handlers added after Create still
        // receive the first update.
        SharedNative.VpnStateCallback callback = (ordinal) =>
        {
            T state = mapOrdinal(ordinal);
            // The TryEnqueue result is ignored: if the queue rejects the work item, that update is
            // dropped.
            dispatcher.TryEnqueue(() => observer.Changed?.Invoke(state));
        };

        // The delegate is pinned before it is handed to native code. On failure the handle is
        // freed again, so no GCHandle leaks.
        GCHandle handle = GCHandle.Alloc(callback);
        IntPtr job = observeExport(vmHandle, callback);
        if (job == IntPtr.Zero)
        {
            handle.Free();
            throw new NativeInteropException(NativeError.GetLastError() ?? "Failed to start int flow observation");
        }

        observer._jobHandle = job;
        observer._callbackGcHandle = handle;
        return observer;
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;

        // Cancelling before freeing the GCHandle stops native code from calling a delegate that
        // could already have been collected.
        if (_jobHandle != IntPtr.Zero)
        {
            SharedNative.shared_cancel_observation(_jobHandle);
            _jobHandle = IntPtr.Zero;
        }
        if (_callbackGcHandle.IsAllocated)
        {
            _callbackGcHandle.Free();
        }

        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// If the owner never calls Dispose, the finalizer still cancels the native job; the _disposed
    /// flag makes repeat calls harmless.
    /// </summary>
    ~IntFlowObserver() { Dispose(); }
}

internal sealed class JsonFlowObserver<T> : IDisposable
{
    public event Action<T>? Changed;

    private IntPtr _jobHandle;
    private GCHandle _callbackGcHandle;
    private bool _disposed;

    private static readonly JsonSerializerOptions JsonOpts = new() { PropertyNameCaseInsensitive = true };

    private JsonFlowObserver() { }

    public static JsonFlowObserver<T> Create(
        IntPtr vmHandle,
        DispatcherQueue dispatcher,
        Func<IntPtr, JsonStringCallback, IntPtr> observeExport)
    {
        var observer = new JsonFlowObserver<T>();

        JsonStringCallback callback = (jsonPtr) =>
        {
            string? json = NativeString.ReadAndFree(jsonPtr);
            // A null string ends the callback quietly, and a null deserialization result is also
            // never posted.
            if (json == null) return;

            T? value = JsonSerializer.Deserialize<T>(json, JsonOpts);
            if (value != null)
            {
                dispatcher.TryEnqueue(() => observer.Changed?.Invoke(value));
            }
        };

        GCHandle handle = GCHandle.Alloc(callback);
        IntPtr job = observeExport(vmHandle, callback);
        if (job == IntPtr.Zero)
        {
            handle.Free();
            throw new NativeInteropException(NativeError.GetLastError() ?? "Failed to start JSON flow observation");
        }

        observer._jobHandle = job;
        observer._callbackGcHandle = handle;
        return observer;
    }

    /// <summary>
    /// Reads a single native JSON string outside any subscription and returns default(T) when the
    /// export yields null.
    /// </summary>
    public static T? Snapshot(Func<IntPtr> snapshotExport)
    {
        string? json = NativeString.ReadAndFree(snapshotExport());
        return json != null ? JsonSerializer.Deserialize<T>(json, JsonOpts) : default;
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;

        if (_jobHandle != IntPtr.Zero)
        {
            SharedNative.shared_cancel_observation(_jobHandle);
            _jobHandle = IntPtr.Zero;
        }
        if (_callbackGcHandle.IsAllocated)
        {
            _callbackGcHandle.Free();
        }

        GC.SuppressFinalize(this);
    }

    ~JsonFlowObserver() { Dispose(); }
}
