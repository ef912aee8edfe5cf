using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;

namespace ZalvoLio.App.Services;

/// <summary>
/// WinTUN virtual NIC — loads wintun.dll from disk via LoadLibrary.
/// </summary>
internal sealed class WintunAdapter : IDisposable
{
    // ── DLL interop ──
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern nint LoadLibraryW(string lpFileName);
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern nint GetProcAddress(nint hModule, string lpProcName);
    [DllImport("kernel32.dll")] private static extern bool FreeLibrary(nint hModule);

    /// <summary>
    /// The module and export delegates are static, so they are shared by every instance, loaded
    /// once per process and never freed here.
    /// </summary>
    private static nint _wintunModule;
    private static WintunCreateAdapterFunc _createAdapter;
    private static WintunOpenAdapterFunc _openAdapter;
    private static WintunCloseAdapterFunc _closeAdapter;
    private static WintunStartSessionFunc _startSession;
    private static WintunEndSessionFunc _endSession;
    private static WintunGetAdapterLuidFunc _getAdapterLuid;

    /// <summary>
    /// A fixed GUID keeps the adapter identity stable across runs; Create falls back to a random
    /// one only on ERROR_ALREADY_EXISTS.
    /// </summary>
    private static readonly Guid AdapterGuid = new("9B3D5F2E-1A4C-4D8E-B9F7-2C6E8A1D3F4B");
    public const string AdapterName = "VLESS.io VPN";
    private const string TunnelType = "ZalvoLio";

    /// <summary>
    /// 8 * 1024 * 1024 = 8,388,608 bytes (0x800000), which StartSession passes as the default ring
    /// capacity.
    /// </summary>
    public const uint RingCapacity = 8 * 1024 * 1024;

    private nint _adapter;
    private nint _session;
    private bool _disposed;

    public nint AdapterHandle => _adapter;
    public nint SessionHandle => _session;
    public bool IsCreated => _adapter != IntPtr.Zero;
    public bool IsSessionActive => _session != IntPtr.Zero;

    // ── WinTUN delegate declarations ──
    [UnmanagedFunctionPointer(CallingConvention.StdCall, SetLastError = true)]
    private delegate nint WintunCreateAdapterFunc([MarshalAs(UnmanagedType.LPWStr)] string name, [MarshalAs(UnmanagedType.LPWStr)] string tunnelType, ref Guid requestedGuid);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate nint WintunOpenAdapterFunc([MarshalAs(UnmanagedType.LPWStr)] string name);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate void WintunCloseAdapterFunc(nint adapter);
    [UnmanagedFunctionPointer(CallingConvention.StdCall, SetLastError = true)]
    private delegate nint WintunStartSessionFunc(nint adapter, uint capacity);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate void WintunEndSessionFunc(nint session);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate void WintunGetAdapterLuidFunc(nint adapter, out long luid);

    // ── Init: load wintun.dll from app directory ──
    private static void EnsureLoaded()
    {
        // Only a non-zero module handle marks the library as loaded, and it is set before the
        // exports are resolved, so a missing export leaves the handle set and the delegates null.
        if (_wintunModule != IntPtr.Zero) return; // already loaded

        string path = Path.Combine(AppContext.BaseDirectory, "wintun.dll");

        if (!File.Exists(path))
        {
            throw new FileNotFoundException($"wintun.dll not found at {path}");
        }

        // Loading by full path from the app directory picks this copy of wintun.dll rather than
        // whatever the DLL search order would find.
        _wintunModule = LoadLibraryW(path);
        if (_wintunModule == IntPtr.Zero)
            throw new Win32Exception(Marshal.GetLastWin32Error(), $"Failed to load wintun.dll from {path}");

        _createAdapter = GetWintunDelegate<WintunCreateAdapterFunc>("WintunCreateAdapter");
        _openAdapter = GetWintunDelegate<WintunOpenAdapterFunc>("WintunOpenAdapter");
        _closeAdapter = GetWintunDelegate<WintunCloseAdapterFunc>("WintunCloseAdapter");
        _startSession = GetWintunDelegate<WintunStartSessionFunc>("WintunStartSession");
        _endSession = GetWintunDelegate<WintunEndSessionFunc>("WintunEndSession");
        _getAdapterLuid = GetWintunDelegate<WintunGetAdapterLuidFunc>("WintunGetAdapterLUID");
    }

    /// <summary>Look up a wintun.dll export, and fail loudly if the export
    /// is missing.</summary>
    internal static T GetWintunDelegate<T>(string name) where T : Delegate
    {
        // GetProcAddress is searched in the module loaded by EnsureLoaded, so this must run after
        // LoadLibraryW has succeeded.
        nint ptr = GetProcAddress(_wintunModule, name);
        if (ptr == IntPtr.Zero)
            throw new EntryPointNotFoundException($"wintun.dll missing export: {name}");
        return Marshal.GetDelegateForFunctionPointer<T>(ptr);
    }

    // ── Public ──

    public void Create()
    {
        EnsureLoaded();

        // Ensure no conflicting adapter already exists
        nint staleAdapter = _openAdapter(AdapterName);
        if (staleAdapter != IntPtr.Zero)
        {
            Log("Found stale adapter — closing it first");
            _closeAdapter(staleAdapter);
            // The short pause gives the driver time to finish removing the old adapter before a
            // new one with the same name is requested.
            Thread.Sleep(200); // give WinTUN time to fully clean up
        }

        // The GUID is copied into a local because the native call takes it by reference.
        Guid guid = AdapterGuid;
        _adapter = _createAdapter(AdapterName, TunnelType, ref guid);
        if (_adapter == IntPtr.Zero)
        {
            // Read the error immediately, before any other call can overwrite the thread's
            // last-error value.
            int err = Marshal.GetLastWin32Error();
            // ERROR_ALREADY_EXISTS (183) means GUID conflict — retry with fresh GUID
            if (err == 183) // ERROR_ALREADY_EXISTS
            {
                Log("GUID conflict from prior crash — retrying with fresh GUID");
                Guid freshGuid = Guid.NewGuid();
                _adapter = _createAdapter(AdapterName, TunnelType, ref freshGuid);
            }
            if (_adapter == IntPtr.Zero)
            {
                // Re-read after the retry so the thrown error reflects the last attempt; error 5
                // is access denied, which gets an elevation hint.
                err = Marshal.GetLastWin32Error();
                throw new Win32Exception(err,
                    $"WintunCreateAdapter failed: error {err} (0x{err:X}). " +
                    (err == 5 ? "Access denied — run as Administrator." : ""));
            }
        }
        Log($"Adapter 'VLESS.io VPN' created");
    }

    public void StartSession(uint capacity = RingCapacity)
    {
        if (_adapter == IntPtr.Zero) throw new InvalidOperationException("Adapter not created");
        // A new session handle overwrites any previous one without ending it, so call this once
        // per created adapter.
        _session = _startSession(_adapter, capacity);
        if (_session == IntPtr.Zero)
        {
            int err = Marshal.GetLastWin32Error();
            throw new Win32Exception(err, $"WintunStartSession failed: error {err}");
        }
        Log($"Session started (ring buffer: {capacity / 1048576} MiB)");
    }

    public long GetLuid()
    {
        if (_adapter == IntPtr.Zero) throw new InvalidOperationException("Adapter not created");
        _getAdapterLuid(_adapter, out long luid);
        return luid;
    }

    public void Destroy()
    {
        // The session is ended before the adapter is closed, and both handles are zeroed so
        // repeated calls do nothing.
        if (_session != IntPtr.Zero) { _endSession(_session); _session = IntPtr.Zero; Log("Session ended"); }
        if (_adapter != IntPtr.Zero) { _closeAdapter(_adapter); _adapter = IntPtr.Zero; Log("Adapter closed"); }
    }

    // ── Log ──

    private static void Log(string msg)
    {
        try
        {
            // Logging failures are swallowed so that a log write can never break adapter setup or
            // teardown.
            File.AppendAllText(Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "ZalvoLioClient", "wintun.log"),
                $"{DateTime.Now:HH:mm:ss} {msg}\n");
        }
        catch { }
    }

    public void Dispose()
    {
        // Dispose runs Destroy at most once; Destroy itself may still be called directly any
        // number of times.
        if (_disposed) return;
        _disposed = true;
        Destroy();
    }
}
