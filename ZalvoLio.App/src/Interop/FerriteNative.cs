/*
 * Declares the C# entry points into the native "ferrite" library and wraps each one in a small
 * internal method. The wrappers convert managed argument types to the native widths, turn sentinel
 * results into managed values, and map failures into exceptions or -1. Capture status and snapshot
 * calls return native-allocated UTF-8 strings: each is read with a size limit and then handed back
 * to the library for release. Proxy and TUN starts return a handle that is later passed to Stop.
 * Other calls cover route selection, health and latency queries, probes, traffic counters and the
 * version string.
 */
using System;
using System.Runtime.InteropServices;

namespace ZalvoLio.App.Interop;

internal static class FerriteNative
{
    private const string DllName = "ferrite";

    /// <summary>
    /// Upper limit on a capture JSON payload: 512 * 1024 = 524,288 bytes, not counting the NUL
    /// terminator.
    /// </summary>
    internal const int MaxCaptureJsonBytes = 512 * 1024;

    internal const int SetRouteNonVless = -2;

    /// <summary>
    /// Every string parameter is marshaled as a NUL-terminated UTF-8 copy made for the duration of
    /// the call, so callers pass ordinary .NET strings.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    private static extern int zalvolio_simple_start_proxy_json([MarshalAs(UnmanagedType.LPUTF8Str)] string configJson, ushort socksPort, [MarshalAs(UnmanagedType.LPUTF8Str)] string logPath);

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    private static extern int zalvolio_simple_start_api_proxy_json([MarshalAs(UnmanagedType.LPUTF8Str)] string configJson, ushort socksPort, [MarshalAs(UnmanagedType.LPUTF8Str)] string logPath);

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    private static extern int zalvolio_simple_start_tun_json_named([MarshalAs(UnmanagedType.LPUTF8Str)] string tunName, [MarshalAs(UnmanagedType.LPUTF8Str)] string configJson, [MarshalAs(UnmanagedType.LPUTF8Str)] string logPath, ushort mtu);

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    private static extern int zalvolio_simple_stop(int handle);

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    private static extern void zalvolio_simple_drain_pending();

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    private static extern int zalvolio_simple_drop_pools();

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    private static extern int zalvolio_simple_set_route([MarshalAs(UnmanagedType.LPUTF8Str)] string outboundTag, [MarshalAs(UnmanagedType.LPUTF8Str)] string country, uint hops);

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    private static extern double zalvolio_probe_outbound([MarshalAs(UnmanagedType.LPUTF8Str)] string outboundJson, [MarshalAs(UnmanagedType.LPUTF8Str)] string targetUrl, int timeoutMs);

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    private static extern uint zalvolio_simple_get_outbound_latency([MarshalAs(UnmanagedType.LPUTF8Str)] string outboundTag);

    /// <summary>
    /// The native function returns a one-byte boolean, so U1 is needed; the default bool marshaling
    /// reads a 4-byte Win32 BOOL.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.U1)]
    private static extern bool zalvolio_simple_get_outbound_healthy([MarshalAs(UnmanagedType.LPUTF8Str)] string outboundTag);

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    private static extern int zalvolio_simple_get_connection_health([MarshalAs(UnmanagedType.LPUTF8Str)] string outboundTagsJson);

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    private static extern ulong zalvolio_get_uplink_bytes();

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    private static extern ulong zalvolio_get_downlink_bytes();

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    private static extern IntPtr zalvolio_simple_version();

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    private static extern int zalvolio_transport_capture_start();

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    private static extern int zalvolio_transport_capture_stop();

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    private static extern IntPtr zalvolio_transport_capture_status_json();

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    private static extern IntPtr zalvolio_transport_capture_snapshot_json();

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    private static extern void zalvolio_free_string(IntPtr value);

    internal static int CaptureStart() => zalvolio_transport_capture_start();

    internal static int CaptureStop() => zalvolio_transport_capture_stop();

    internal static string CaptureStatus() => ReadCaptureJson(zalvolio_transport_capture_status_json());

    internal static string CaptureSnapshot() => ReadCaptureJson(zalvolio_transport_capture_snapshot_json());

    /// <summary>
    /// Takes ownership of a native string pointer: it measures the string, copies it, and always
    /// returns the pointer to zalvolio_free_string.
    /// </summary>
    private static string ReadCaptureJson(IntPtr value)
    {
        // A null pointer is rejected before the try block, so nothing is freed for it.
        if (value == IntPtr.Zero) throw new InvalidOperationException("Capture result unavailable.");
        try
        {
            // Scans for the NUL terminator without trusting the native side to bound its length:
            // at most MaxCaptureJsonBytes + 1 bytes are read. For "abc\0" the loop stops with
            // length 3.
            int length = 0;
            while (length <= MaxCaptureJsonBytes && Marshal.ReadByte(value, length) != 0) length++;
            // Length can only exceed the limit when no NUL was found in the first 524,288 bytes;
            // the finally block still frees the pointer when this throws.
            if (length > MaxCaptureJsonBytes) throw new InvalidOperationException("Capture result exceeds its bound.");
            return Marshal.PtrToStringUTF8(value, length)!;
        }
        finally { zalvolio_free_string(value); }
    }

    /// <summary>
    /// The checked cast throws OverflowException before the native call when the port is outside
    /// 0..65535; for example, 70000 is rejected. The native int handle is widened to long.
    /// </summary>
    internal static long StartProxyJson(string configJson, int socksPort, string logPath) =>
        zalvolio_simple_start_proxy_json(configJson, checked((ushort)socksPort), logPath);

    internal static long StartApiProxyJson(string configJson, int socksPort, string logPath) =>
        zalvolio_simple_start_api_proxy_json(configJson, checked((ushort)socksPort), logPath);

    internal static long StartTunJsonNamed(string tunName, string configJson, string logPath, int mtu) =>
        zalvolio_simple_start_tun_json_named(tunName, configJson, logPath, checked((ushort)mtu));

    /// <summary>
    /// The checked cast throws OverflowException for a handle outside the int range instead of
    /// passing a truncated value to native code.
    /// </summary>
    internal static int Stop(long handle) => zalvolio_simple_stop(checked((int)handle));

    internal static void DrainPending() => zalvolio_simple_drain_pending();

    internal static int DropPools() => zalvolio_simple_drop_pools();

    /// <summary>
    /// The unchecked cast reinterprets the bits, so a negative count reaches native code as a large
    /// unsigned value; -1 becomes 4,294,967,295.
    /// </summary>
    internal static int SetRoute(string outboundTag, string country, int hops) =>
        zalvolio_simple_set_route(outboundTag, country, unchecked((uint)hops));

    internal static double ProbeOutbound(string outboundJson, string targetUrl, int timeoutMs) =>
        zalvolio_probe_outbound(outboundJson, targetUrl, timeoutMs);

    internal static int GetOutboundLatency(string outboundTag)
    {
        // uint.MaxValue is the native "no measurement" value and becomes -1; other values are
        // returned as milliseconds cast to int.
        uint latency = zalvolio_simple_get_outbound_latency(outboundTag);
        return latency == uint.MaxValue ? -1 : (int)latency;
    }

    internal static bool IsOutboundHealthy(string outboundTag) => zalvolio_simple_get_outbound_healthy(outboundTag);

    internal static int GetConnectionHealth(string outboundTagsJson)
    {
        try
        {
            // Any native result other than 0 or 1 is folded into -1, so callers see only three
            // states: 0, 1, or unknown.
            int health = zalvolio_simple_get_connection_health(outboundTagsJson);
            return health is 0 or 1 ? health : -1;
        }
        catch (EntryPointNotFoundException)
        {
            // The native export may be absent from older native builds.
            return -1;
        }
    }

    /// <summary>
    /// Native counters are unsigned 64-bit; a count above long.MaxValue would show up here as a
    /// negative number.
    /// </summary>
    internal static long GetUplinkBytes() => unchecked((long)zalvolio_get_uplink_bytes());

    internal static long GetDownlinkBytes() => unchecked((long)zalvolio_get_downlink_bytes());

    /// <summary>
    /// The version pointer is not passed to zalvolio_free_string here.
    /// </summary>
    internal static string Version() => Marshal.PtrToStringUTF8(zalvolio_simple_version())!;
}
