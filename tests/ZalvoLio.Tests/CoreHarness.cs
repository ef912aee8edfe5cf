using System.Runtime.InteropServices;
using ZalvoLio.App.Interop;
using ZalvoLio.App.Services;

namespace ZalvoLio.Tests;

/// <summary>
/// The app's registrations with the core, with in-memory token and settings storages in place of
/// DPAPI and the registry, which this machine lacks: device info is the real WindowsDeviceInfo.
/// </summary>
internal sealed class CoreHarness : IDisposable
{
    private readonly List<GCHandle> _keep = [];
    public readonly Dictionary<string, string> Tokens = new();
    public readonly Dictionary<string, string> Settings = new();
    public readonly List<(string Config, string Email, string Links)> VpnStarts = [];
    public readonly List<string> ProbedOutbounds = [];
    public int VpnStops;
    public bool Running;
    public WindowsDeviceInfo Device { get; } = new();
    public nint TokenStorage { get; }
    public nint SettingsStorage { get; }
    public nint VpnService { get; }

    public CoreHarness()
    {
        TokenStorage = SharedNative.shared_create_token_storage(
            Keep(new SharedNative.SaveTokensCallback((a, r) =>
            {
                Tokens["access"] = Marshal.PtrToStringUTF8(a)!;
                Tokens["refresh"] = Marshal.PtrToStringUTF8(r)!;
            })),
            Keep(new SharedNative.GetTokenCallback(() => Tokens.TryGetValue("access", out var v) ? Marshal.StringToCoTaskMemUTF8(v) : 0)),
            Keep(new SharedNative.GetTokenCallback(() => Tokens.TryGetValue("refresh", out var v) ? Marshal.StringToCoTaskMemUTF8(v) : 0)),
            Keep(new SharedNative.ClearTokensCallback(Tokens.Clear)));
        SettingsStorage = SharedNative.shared_create_settings_storage(
            Keep(new SharedNative.SettingsGetStringCallback(k => Settings.TryGetValue(Marshal.PtrToStringUTF8(k)!, out var v) ? Marshal.StringToCoTaskMemUTF8(v) : 0)),
            Keep(new SharedNative.SettingsPutStringCallback((k, v) => Settings[Marshal.PtrToStringUTF8(k)!] = Marshal.PtrToStringUTF8(v)!)),
            Keep(new SharedNative.SettingsGetBoolCallback((k, d) => Settings.TryGetValue(Marshal.PtrToStringUTF8(k)!, out var v) ? (v == "1" ? 1 : 0) : d)),
            Keep(new SharedNative.SettingsPutBoolCallback((k, v) => Settings[Marshal.PtrToStringUTF8(k)!] = v != 0 ? "1" : "0")));
        VpnService = SharedNative.shared_create_core_vpn_service(
            Keep(new SharedNative.StartVpnCallback((c, e, _, l) => VpnStarts.Add((Marshal.PtrToStringUTF8(c)!, Marshal.PtrToStringUTF8(e)!, Marshal.PtrToStringUTF8(l)!)))),
            Keep(new SharedNative.StopVpnCallback(() => VpnStops++)),
            Keep(new SharedNative.IsRunningCallback(() => Running ? 1 : 0)),
            Keep(new SharedNative.StartProxyCallback((_, _, _) => { })),
            Keep(new SharedNative.FindFreePortCallback(p => p)),
            Keep(new SharedNative.DeviceInfoStringCallback(() => 0)),
            Keep(new SharedNative.IntCallback(() => 1)),
            Keep(new SharedNative.IntCallback(() => 10999)),
            Keep(new SharedNative.PingOutboundCallback((_, _, _, _) => -1)),
            Keep(new SharedNative.SetVlessRoutesCallback((_, _, _) => { })),
            Keep(new SharedNative.ProbeOutboundJsonCallback((o, _, _) => { ProbedOutbounds.Add(Marshal.PtrToStringUTF8(o)!); return 42; })));
    }

    public HomeViewModelHandle CreateHome() =>
        HomeViewModelHandle.Create(TokenStorage, SettingsStorage, Device.Handle, VpnService);

    public LoginViewModelHandle CreateLogin() =>
        LoginViewModelHandle.Create(TokenStorage, SettingsStorage, Device.Handle);

    private nint Keep(Delegate callback)
    {
        _keep.Add(GCHandle.Alloc(callback));
        return Marshal.GetFunctionPointerForDelegate(callback);
    }

    public void Dispose()
    {
        SharedNative.shared_dispose_handle(VpnService);
        SharedNative.shared_dispose_handle(SettingsStorage);
        SharedNative.shared_dispose_handle(TokenStorage);
        Device.Dispose();
        foreach (var handle in _keep) handle.Free();
    }
}
