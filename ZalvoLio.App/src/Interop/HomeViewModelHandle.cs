/*
 * Wraps a native home view model in a disposable handle. Get methods return one-off snapshots, and
 * Observe methods build observers that deliver VPN, home and update-check state through the given
 * DispatcherQueue. Command methods go through NativeError.CallVoid, so a negative native result
 * becomes a NativeInteropException carrying the native last-error text. Instances come from Create
 * or CreateTest. Every member reads Handle, which throws ObjectDisposedException once the handle
 * is disposed.
 */
namespace ZalvoLio.App.Interop;

using System;
using ZalvoLio.App.Interop.Dto;
using Microsoft.UI.Dispatching;

internal sealed class HomeViewModelHandle : NativeHandle
{
    public HomeViewModelHandle(IntPtr handle) : base(handle)
    { }

    /// <summary>
    /// Overrides the base release so this object is freed by the home-specific native dispose
    /// function.
    /// </summary>
    protected override void DisposeNative(IntPtr handle)
    {
        SharedNative.shared_dispose_home_viewmodel(handle);
    }

    /// <summary>
    /// A negative ordinal signals failure and becomes an exception. Any other value is cast to the
    /// VpnState member with that numeric value, so 2 yields whichever member equals 2.
    /// </summary>
    public VpnState GetVpnState()
    {
        var ordinal = SharedNative.shared_get_vpn_state(Handle);
        if (ordinal < 0)
        {
            // NativeError.Throw raises the exception itself, and the outer throw only lets this
            // branch end without a return value.
            throw NativeError.Throw();
        }

        return (VpnState)ordinal;
    }

    /// <summary>
    /// Each pushed value goes through the same ordinal-to-enum cast that GetVpnState uses.
    /// </summary>
    public IntFlowObserver<VpnState> ObserveVpnState(DispatcherQueue dispatcher)
    {
        return IntFlowObserver<VpnState>.Create(
            Handle,
            dispatcher,
            ordinal => (VpnState)ordinal,
            SharedNative.shared_observe_vpn_state);
    }

    public JsonFlowObserver<HomeState> ObserveHomeState(DispatcherQueue dispatcher)
    {
        return JsonFlowObserver<HomeState>.Create(
            Handle,
            dispatcher,
            SharedNative.shared_observe_home_state);
    }

    public HomeState GetHomeState()
    {
        return JsonFlowObserver<HomeState>.Snapshot(() => SharedNative.shared_get_home_state(Handle));
    }

    public void ConnectVpn()
    {
        NativeError.CallVoid(() => SharedNative.shared_connect_vpn(Handle));
    }

    public void DisconnectVpn()
    {
        NativeError.CallVoid(() => SharedNative.shared_disconnect_vpn(Handle));
    }

    /// <summary>
    /// Only the conflict's DeviceId and SessionGeneration reach native code, and
    /// DismissDeviceRegistrationConflict sends the same pair.
    /// </summary>
    public void ConfirmDeviceRegistrationConflict(DeviceRegistrationConflict conflict)
    {
        NativeError.CallVoid(() => SharedNative.shared_confirm_device_registration_conflict(
            Handle,
            conflict.DeviceId,
            conflict.SessionGeneration));
    }

    public void DismissDeviceRegistrationConflict(DeviceRegistrationConflict conflict)
    {
        NativeError.CallVoid(() => SharedNative.shared_dismiss_device_registration_conflict(
            Handle,
            conflict.DeviceId,
            conflict.SessionGeneration));
    }

    /// <summary>
    /// A null code is passed through to native code unchanged.
    /// </summary>
    public void SetDestinationCountry(string? code)
    {
        NativeError.CallVoid(() => SharedNative.shared_set_destination_country(Handle, code));
    }

    public void ReloadData()
    {
        NativeError.CallVoid(() => SharedNative.shared_reload_data(Handle));
    }

    /// <summary>Re-fetches the account summary.</summary>
    public void RefreshAccountSummary()
    {
        NativeError.CallVoid(() => SharedNative.shared_refresh_account_summary(Handle));
    }

    public void TestConnectivity()
    {
        NativeError.CallVoid(() => SharedNative.shared_test_connectivity(Handle));
    }

    /// <summary>Probe every destination.</summary>
    public void ProbeAllDestinations()
    {
        NativeError.CallVoid(() => SharedNative.shared_probe_all_destinations(Handle));
    }

    /// <summary>
    /// Each read calls native code, and any nonzero result counts as true.
    /// </summary>
    public bool SupportsDestinationProbing =>
        SharedNative.shared_supports_destination_probing(Handle) != 0;

    /// <summary>Manual update check.</summary>
    public void CheckUpdatesManual(string platform, string arch, string currentVersion)
    {
        NativeError.CallVoid(() => SharedNative.shared_check_updates_manual(Handle, platform, arch, currentVersion));
    }

    /// <summary>Resets the update check status.</summary>
    public void ResetUpdateCheckStatus()
    {
        NativeError.CallVoid(() => SharedNative.shared_reset_update_check_status(Handle));
    }

    /// <summary>Observe update check status changes reactively.</summary>
    public JsonFlowObserver<UpdateCheckStatus> ObserveUpdateCheckStatus(DispatcherQueue dispatcher)
    {
        return JsonFlowObserver<UpdateCheckStatus>.Create(
            Handle,
            dispatcher,
            SharedNative.shared_observe_update_check_status);
    }

    /// <summary>Get current update check status snapshot.</summary>
    public UpdateCheckStatus GetUpdateCheckStatus()
    {
        return JsonFlowObserver<UpdateCheckStatus>.Snapshot(() => SharedNative.shared_get_update_check_status(Handle));
    }

    public static HomeViewModelHandle CreateTest()
    {
        var ptr = SharedNative.shared_create_test_home_viewmodel();
        return new HomeViewModelHandle(ptr);
    }

    /// <summary>
    /// The four pointers are handed to native code as they are. A zero result makes the
    /// NativeHandle constructor throw with the native last error.
    /// </summary>
    public static HomeViewModelHandle Create(
        IntPtr tokenStorage,
        IntPtr settings,
        IntPtr deviceInfo,
        IntPtr vpnService)
    {
        var ptr = SharedNative.shared_create_home_viewmodel(
            tokenStorage,
            settings,
            deviceInfo,
            vpnService);
        return new HomeViewModelHandle(ptr);
    }
}
