using System.ComponentModel;
using System.Runtime.InteropServices;

namespace ZalvoLio.App.Services;

/// <summary>
/// Managed P/Invoke wrapper around wintun.dll — the kernel-mode layer-3 TUN
/// driver.
///
/// SAFETY CONTRACT: This class only *creates* a WinTun adapter and its session.
/// It NEVER touches IP addresses, routes, MTU, or default gateway. Those operations
/// are still managed exclusively by VpnConnectionManager. WinTun is just a packet
/// sink/source exposed as a normal kernel network adapter.
/// </summary>
internal sealed class WintunAdapter : IDisposable
{
    public const string AdapterName = "VLESS.io VPN";
    private const string TunnelType = "ZalvoLio";
    /// <summary>
    /// 8 MiB (0x800000 bytes) ring capacity, also StartSession's default.
    /// </summary>
    public const uint RingCapacity = 0x800000;
    /// <summary>
    /// A fixed GUID gives the adapter the same identity on every run; Create falls back to a random
    /// GUID only when this one is already taken.
    /// </summary>
    private static readonly Guid AdapterGuid = new("9B3D5F2E-1A4C-4D8E-B9F7-2C6E8A1D3F4B");

    // ── Kernel32 P/Invoke ──
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern IntPtr LoadLibraryW(string lpFileName);

    [DllImport("kernel32.dll", CharSet = CharSet.Ansi, SetLastError = true)]
    private static extern IntPtr GetProcAddress(IntPtr hModule, string lpProcName);

    [DllImport("kernel32.dll")]
    private static extern bool FreeLibrary(IntPtr hModule);

    // ── WinTun delegate signatures (from wintun.dll exports) ──
    [UnmanagedFunctionPointer(CallingConvention.StdCall, SetLastError = true)]
    private delegate IntPtr WintunCreateAdapterFunc([MarshalAs(UnmanagedType.LPWStr)] string name, [MarshalAs(UnmanagedType.LPWStr)] string tunnelType, ref Guid requestedGuid);

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate IntPtr WintunOpenAdapterFunc([MarshalAs(UnmanagedType.LPWStr)] string name);

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate void WintunCloseAdapterFunc(IntPtr adapter);

    [UnmanagedFunctionPointer(CallingConvention.StdCall, SetLastError = true)]
    private delegate IntPtr WintunStartSessionFunc(IntPtr adapter, uint capacity);

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate void WintunEndSessionFunc(IntPtr session);

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate void WintunGetAdapterLuidFunc(IntPtr adapter, out long luid);

    /// <summary>
    /// The module handle and delegates are static and shared by every instance, so wintun.dll is
    /// loaded at most once per process.
    /// </summary>
    private static IntPtr _wintunModule;
    private static WintunCreateAdapterFunc? _createAdapter;
    private static WintunOpenAdapterFunc? _openAdapter;
    private static WintunCloseAdapterFunc? _closeAdapter;
    private static WintunStartSessionFunc? _startSession;
    private static WintunEndSessionFunc? _endSession;
    private static WintunGetAdapterLuidFunc? _getAdapterLuid;

    // ── Instance state ──
    private IntPtr _adapter;
    private IntPtr _session;
    private bool _disposed;

    /// <summary>The WinTun adapter handle (0 if not created).</summary>
    public IntPtr AdapterHandle => _adapter;

    /// <summary>The WinTun session handle (0 if not started).</summary>
    public IntPtr SessionHandle => _session;

    public bool IsCreated => _adapter != IntPtr.Zero;
    public bool IsSessionActive => _session != IntPtr.Zero;

    // ── Static init ──

    private static void EnsureLoaded()
    {
        // A non-zero handle means the delegates below were resolved on an earlier call.
        if (_wintunModule != IntPtr.Zero) { return; }

        // The DLL is loaded only from the application directory, never through the default search
        // path.
        var dllPath = Path.Combine(AppContext.BaseDirectory, "wintun.dll");
        if (!File.Exists(dllPath))
        {
            throw new FileNotFoundException("wintun.dll not found at " + dllPath);
        }

        _wintunModule = LoadLibraryW(dllPath);
        if (_wintunModule == IntPtr.Zero)
        {
            throw new Win32Exception(Marshal.GetLastWin32Error(),
                "Failed to load wintun.dll from " + dllPath);
        }

        _createAdapter = GetFunction<WintunCreateAdapterFunc>("WintunCreateAdapter");
        _openAdapter = GetFunction<WintunOpenAdapterFunc>("WintunOpenAdapter");
        _closeAdapter = GetFunction<WintunCloseAdapterFunc>("WintunCloseAdapter");
        _startSession = GetFunction<WintunStartSessionFunc>("WintunStartSession");
        _endSession = GetFunction<WintunEndSessionFunc>("WintunEndSession");
        // All six exports are resolved up front, so a DLL missing any one of them fails here and
        // not partway through a later call.
        _getAdapterLuid = GetFunction<WintunGetAdapterLuidFunc>("WintunGetAdapterLUID");
    }

    /// <summary>
    /// Throws rather than returning null, which is why the delegate fields can be used with '!'
    /// after EnsureLoaded.
    /// </summary>
    internal static T GetFunction<T>(string name) where T : Delegate
    {
        var ptr = GetProcAddress(_wintunModule, name);
        if (ptr == IntPtr.Zero)
        {
            throw new EntryPointNotFoundException("wintun.dll missing export: " + name);
        }
        return Marshal.GetDelegateForFunctionPointer<T>(ptr);
    }

    // ── Adapter lifecycle ──

    /// <summary>
    /// Creates the WinTun adapter. Purely additive: no IP/route/MTU changes.
    /// </summary>
    public void Create()
    {
        // Loads wintun.dll and binds the delegates on first use, so Create must run before any
        // other instance method.
        EnsureLoaded();

        // Remove stale adapter from a previous crash before creating a new one.
        var stale = _openAdapter!(AdapterName);
        if (stale != IntPtr.Zero)
        {
            Log("Found stale adapter — closing it first");
            _closeAdapter!(stale);
            // Short pause to give the driver time to release the old adapter before the name is
            // reused.
            Thread.Sleep(200);
        }

        var requestedGuid = AdapterGuid;
        _adapter = _createAdapter!(AdapterName, TunnelType, ref requestedGuid);
        if (_adapter == IntPtr.Zero)
        {
            // Read the error straight after the failed call, before any other P/Invoke can
            // overwrite it.
            var err = Marshal.GetLastWin32Error();
            // 183 is ERROR_ALREADY_EXISTS: the fixed GUID is still registered, so one retry is
            // made with a fresh GUID.
            if (err == 183)
            {
                Log("GUID conflict from prior crash — retrying with fresh GUID");
                var freshGuid = Guid.NewGuid();
                _adapter = _createAdapter!(AdapterName, TunnelType, ref freshGuid);
            }
            if (_adapter == IntPtr.Zero)
            {
                // Re-read the error because the retry may have failed for a different reason.
                err = Marshal.GetLastWin32Error();
                throw new Win32Exception(err, $"WintunCreateAdapter failed: error {err} (0x{err:X}). " +
                    (err == 5 ? "Access denied — run as Administrator." : ""));
            }
        }
        Log($"Adapter '{AdapterName}' created");
    }

    /// <summary>Gets the adapter's LUID.</summary>
    public long GetLuid()
    {
        // GetLuid and StartSession both need a live adapter handle from Create.
        if (_adapter == IntPtr.Zero) { throw new InvalidOperationException("Adapter not created"); }
        _getAdapterLuid!(_adapter, out long luid);
        return luid;
    }

    /// <summary>
    /// Starts a packet session on the adapter.
    /// </summary>
    /// <param name="capacity">Ring buffer size in bytes (e.g., 0x800000 = 8 MiB).</param>
    public void StartSession(uint capacity = RingCapacity)
    {
        if (_adapter == IntPtr.Zero) { throw new InvalidOperationException("Adapter not created"); }
        // A zero handle means failure; _session stays zero, so IsSessionActive remains false.
        _session = _startSession!(_adapter, capacity);
        if (_session == IntPtr.Zero)
        {
            var err = Marshal.GetLastWin32Error();
            throw new Win32Exception(err, $"WintunStartSession failed: error {err}");
        }
        // The MiB figure uses integer division, e.g. 0x800000 / 1048576 = 8.
        Log($"Session started (ring buffer: {capacity / (1024 * 1024)} MiB)");
    }

    /// <summary>
    /// Destroys the session and closes the adapter. After this, the WinTun NIC
    /// disappears from the Windows Network Connections panel.
    /// </summary>
    public void Destroy()
    {
        // The session is ended before the adapter is closed, and each handle is zeroed, so calling
        // Destroy twice does nothing.
        if (_session != IntPtr.Zero)
        {
            _endSession!(_session);
            _session = IntPtr.Zero;
            Log("Session ended");
        }
        if (_adapter != IntPtr.Zero)
        {
            _closeAdapter!(_adapter);
            _adapter = IntPtr.Zero;
            Log("Adapter closed");
        }
    }

    private static void Log(string msg)
    {
        try
        {
            var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZalvoLioClient", "wintun.log");
            // Log failures are swallowed so logging can never break adapter setup or teardown.
            File.AppendAllText(path, $"{DateTime.Now:HH:mm:ss} {msg}\n");
        }
        catch { /* best-effort */ }
    }

    public void Dispose()
    {
        if (_disposed) { return; }
        // The flag is set before Destroy, so a second Dispose returns even if the first one threw.
        _disposed = true;
        Destroy();
        // Do NOT FreeLibrary — static module stays loaded for process lifetime,
        // avoiding the risk of stale GetProcAddress pointers after unload.
    }
}
