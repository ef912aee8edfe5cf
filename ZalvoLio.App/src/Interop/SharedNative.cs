/*
 * Declares, through P/Invoke, the entry points of a native library named "shared" and the callback
 * delegate shapes that library can call back into, with no managed logic of its own. Managed
 * strings go in as UTF-8, and most results come back as raw nint or int values that the marshaller
 * leaves uninterpreted, so the calling code must read, convert and release them. The create
 * functions return nint values that later calls take as handles. The view-model constructors take
 * the storage, device-info and VPN-service handles as parameters, so those handles must be created
 * first. Every import and every delegate uses cdecl, so both directions of a call agree on stack
 * cleanup.
 */
using System;
using System.Runtime.InteropServices;

namespace ZalvoLio.App.Interop;

/// <summary>
/// The class is static and contains only extern imports and delegate types, so it holds no state;
/// internal keeps this raw pointer-level surface inside the assembly.
/// </summary>
internal static class SharedNative
{
    /// <summary>
    /// This one name binds every import to the same library. When probing, the runtime adds
    /// platform prefixes and extensions, for example shared.dll on Windows or libshared.so on
    /// Linux. It loads the library on the first call to any import and throws DllNotFoundException
    /// there if the library cannot be found. A missing export surfaces as
    /// EntryPointNotFoundException only when that particular import is first called.
    /// </summary>
    private const string DllName = "shared";

    /// <summary>
    /// Takes a pointer-sized value and returns nothing, so the call gives no sign of success or
    /// failure. The marshaller never calls it on its own for any nint result below.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern void shared_free_string(nint ptr);

    /// <summary>
    /// Returns a raw nint, not a string. The marshaller does not read or free what it points to,
    /// and the caller must handle a zero value before converting it. Marshal.PtrToStringUTF8, for
    /// example, returns null for a zero pointer.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern nint shared_get_last_error();

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern void shared_gc_collect();

    /// <summary>
    /// Like shared_cancel_observation below, this takes a pointer-sized value by copy, and nothing
    /// here tracks which handles are live. Passing the same value twice, or zero, is handled, if at
    /// all, on the native side.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern void shared_dispose_handle(nint handle);

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern void shared_cancel_observation(nint jobHandle);

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern nint shared_get_app_version();

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern nint shared_get_platform();

    /// <summary>
    /// ExactSpelling stops the runtime from also trying suffixed variants of the entry-point name,
    /// so the export must be named exactly shared_redact_log_for_upload. The string is converted to
    /// a null-terminated UTF-8 copy that lives only for the duration of the call. outputLength is
    /// passed as a pointer to an int that the native side fills, which gives the caller a length to
    /// read the returned pointer by.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    internal static extern nint shared_redact_log_for_upload(
        [MarshalAs(UnmanagedType.LPUTF8Str)] string value,
        out int outputLength);

    /// <summary>
    /// Unlike shared_create_home_viewmodel, this takes no storage or service handles. Its nint
    /// result is not wrapped in any SafeHandle, so nothing releases it unless the caller passes it
    /// to a dispose import.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern nint shared_create_test_home_viewmodel();

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern void shared_dispose_home_viewmodel(nint handle);

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int shared_get_vpn_state(nint vmHandle);

    /// <summary>
    /// The callback is a managed delegate that is marshalled to a native function pointer for this
    /// call, and the marshaller keeps that thunk alive only while the call runs. If native code
    /// stores the pointer and calls it later, the caller must hold a reference to the delegate,
    /// such as a field, for as long as callbacks can arrive. Otherwise the garbage collector may
    /// reclaim it, and native code ends up calling freed code.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern nint shared_observe_vpn_state(nint vmHandle, VpnStateCallback callback);

    /// <summary>
    /// The four callbacks arrive as raw function pointers, not delegates, so the marshaller neither
    /// converts them nor keeps anything alive. The caller builds them, for example with
    /// Marshal.GetFunctionPointerForDelegate, and must keep the source delegates reachable. The
    /// order is positional only: swapping saveTokens and clearTokens still compiles, because both
    /// are nint.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern nint shared_create_token_storage(
        nint saveTokens,
        nint getAccessToken,
        nint getRefreshToken,
        nint clearTokens);

    /// <summary>
    /// The eight pointer-sized arguments must line up exactly with the native parameter order.
    /// Nothing in this declaration checks that each pointer was built from a delegate with the
    /// signature the native side expects. A mismatch shows up only at callback time, as corrupted
    /// arguments or a crash.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern nint shared_create_coordinated_token_storage(
        nint save,
        nint access,
        nint refresh,
        nint clear,
        nint readState,
        nint writeState,
        nint acquire,
        nint release);

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int shared_has_access_token(nint tokenStorageHandle);

    /// <summary>
    /// Follows the same pattern as shared_create_token_storage: four positional function pointers
    /// that nothing here checks. Their targets must stay valid for as long as native code can call
    /// them.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern nint shared_create_settings_storage(
        nint getString,
        nint putString,
        nint getBoolean,
        nint putBoolean);

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern nint shared_create_device_info(
        nint getPlatform,
        nint getDeviceName,
        nint getDeviceUuid);

    /// <summary>
    /// appVersion and osVersion are nullable. A null string is passed as a null pointer rather than
    /// as an empty UTF-8 string, so the native side can tell the two cases apart. Both UTF-8 copies
    /// are freed after the call returns, so any pointer the native side keeps to them is invalid
    /// afterwards.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern nint shared_create_device_info_with_versions(
        nint getPlatform,
        nint getDeviceName,
        nint getDeviceUuid,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string? appVersion,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string? osVersion);

    /// <summary>
    /// Takes three handles produced by the create functions above. They are passed by value as
    /// pointer-sized numbers, so a handle that is zero or already disposed is not caught here.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern nint shared_create_login_viewmodel(
        nint tokenStorageHandle,
        nint settingsStorageHandle,
        nint deviceInfoHandle);

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern void shared_dispose_login_viewmodel(nint handle);

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern nint shared_observe_login_ui_state(nint vmHandle, JsonStringCallback callback);

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern nint shared_get_login_ui_state(nint vmHandle);

    /// <summary>
    /// username and password become temporary UTF-8 copies for the duration of the call. Non-ASCII
    /// characters take more than one byte: "é" (U+00E9) becomes the two bytes C3 A9. The int result
    /// is handed back unchanged, and the native side, not this declaration, sets its meaning.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int shared_login(nint vmHandle,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string username,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string password);

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int shared_register(nint vmHandle,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string email,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string password);

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int shared_request_password_reset(nint vmHandle,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string usernameOrEmail);

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int shared_login_reset_state(nint vmHandle);

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern nint shared_observe_settings_state(nint vmHandle, JsonStringCallback callback);

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern nint shared_get_settings_state(nint vmHandle);

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern nint shared_create_subscription_plans_viewmodel(nint homeHandle);

    /// <summary>
    /// This dispose import returns an int, unlike shared_dispose_home_viewmodel and
    /// shared_dispose_login_viewmodel, which return void. Callers can therefore inspect a result
    /// here that the other dispose calls do not give.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int shared_dispose_subscription_plans_viewmodel(nint handle);

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int shared_load_subscription_plans(nint handle);

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern nint shared_get_subscription_plans_json(nint handle);

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern nint shared_observe_subscription_plans(nint handle, JsonStringCallback callback);

    /// <summary>
    /// The value is passed as a plain 32-bit int rather than a bool, so no bool marshalling takes
    /// place and the caller picks the encoding. The same holds for the three imports that follow.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int shared_set_direct_access_current_country(nint vmHandle, int value);

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int shared_set_tun_mode(nint vmHandle, int value);

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int shared_set_bypass_lan(nint vmHandle, int value);

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int shared_set_telemetry_consent(nint vmHandle, int value);

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern nint shared_observe_account_state(nint vmHandle, JsonStringCallback callback);

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern nint shared_get_account_state(nint vmHandle);

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int shared_load_account_devices(nint vmHandle);

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int shared_load_invoices(nint vmHandle);

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int shared_load_referral_program(nint vmHandle);

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int shared_load_support_tickets(nint vmHandle);

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int shared_reload_support_tickets(nint vmHandle);

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int shared_load_notifications(nint vmHandle);

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern nint shared_observe_notifications_state(nint vmHandle, JsonStringCallback callback);

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern nint shared_get_devices_json(nint vmHandle);

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int shared_delete_device(nint vmHandle,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string deviceId);

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern nint shared_get_notifications_json(nint vmHandle);

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int shared_mark_notification_read(nint vmHandle,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string notificationId);

    /// <summary>
    /// Takes eleven raw function pointers in a fixed order. Because all of them are nint, the
    /// compiler cannot tell startVpn from stopVpn, so any reordering here or at a call site
    /// compiles and fails only when native code calls the wrong target. Delegate types whose names
    /// line up, such as StartVpnCallback and PingOutboundCallback, are declared at the end of this
    /// class.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern nint shared_create_core_vpn_service(
        nint startVpn,
        nint stopVpn,
        nint isRunning,
        nint startProxy,
        nint findFreePort,
        nint getPlatform,
        nint supportsTun,
        nint getManagedSocksPort,
        nint pingOutbound,
        nint setVlessRoutes,
        nint probeOutboundJson);

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int shared_probe_all_destinations(nint vmHandle);

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int shared_supports_destination_probing(nint vmHandle);

    /// <summary>
    /// up and down are 64-bit, so totals past int.MaxValue (2,147,483,647) pass without wrapping.
    /// For example, 3,221,225,472 fits in a long, but in an int it would wrap to -1,073,741,824.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int shared_push_vpn_stats(nint vpnServiceHandle, long up, long down);

    /// <summary>
    /// health and withinVerifyingWindow are both plain ints, so no enum or bool marshalling
    /// applies; the values must use whatever encoding the native side expects.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int shared_push_vpn_health(nint vpnServiceHandle, int health, int withinVerifyingWindow);

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int shared_set_api_proxy_ready(nint vpnServiceHandle, int ready);

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern nint shared_create_windows_api_bootstrap_config();

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern nint shared_generate_windows_vpn_config(nint vmHandle);

    /// <summary>
    /// This import and the two that follow take no handle, so whatever they register is not tied to
    /// any view model or service. If native code keeps the pointer, the delegate behind it must
    /// stay reachable for as long as it may be called.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int shared_set_aes_decryptor(nint decryptFn);

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int shared_set_rsa_decryptor(nint decryptFn);

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int shared_set_rsa_signer(nint signFn, nint freeFn);

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int shared_update_profile(nint vmHandle,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string email,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string firstName,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string lastName);

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int shared_change_password(nint vmHandle,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string newPassword);

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int shared_change_password_with_current(nint vmHandle,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string newPassword,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string currentPassword);

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int shared_request_account_deletion(nint vmHandle);

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern nint shared_get_invoices_json(nint vmHandle);

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern nint shared_get_referral_json(nint vmHandle);

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern nint shared_get_support_tickets_json(nint vmHandle);

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int shared_create_support_ticket(nint vmHandle,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string summary,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string description);

    /// <summary>
    /// The log content is passed as a raw pointer with a separate length instead of as a string.
    /// The marshaller therefore does not copy or re-encode it, and embedded zero values are not
    /// treated as terminators. The caller must keep the buffer fixed and valid until the call
    /// returns, and logContentLen must not exceed the buffer's size. The five string arguments are
    /// temporary UTF-8 copies as usual.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int shared_create_support_ticket_with_debug_log(
        nint vmHandle,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string summary,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string description,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string priority,
        nint logContent,
        int logContentLen,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string logFileName,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string logNote);

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int shared_create_referral_link(nint vmHandle,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string name);

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int shared_delete_referral_link(nint vmHandle,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string linkName);

    /// <summary>
    /// amount is passed as text, not as a number, so it reaches the native side exactly as given.
    /// For example, "10.50" stays "10.50", with no floating-point rounding or culture-specific
    /// decimal separator applied here.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int shared_request_top_up(nint vmHandle,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string method,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string currency,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string amount);

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int shared_set_notifications_enabled(nint vmHandle, int enabled);

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int shared_load_support_ticket_comments(nint vmHandle,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string issueKey);

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int shared_reload_support_ticket_comments(nint vmHandle,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string issueKey);

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern nint shared_get_support_comments_json(nint vmHandle,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string issueKey);

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int shared_add_support_comment(nint vmHandle,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string issueKey,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string comment);

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int shared_load_payment_methods(nint vmHandle);

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern nint shared_get_top_up_invoice_link(nint vmHandle);

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int shared_prepare_billing_methods(nint vmHandle,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string countryCode);

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern nint shared_get_billing_state(nint vmHandle);

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern nint shared_observe_billing_state(nint vmHandle, JsonStringCallback callback);

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int shared_login_via_google(nint vmHandle,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string idToken);

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int shared_prepare_telegram_code(nint vmHandle);

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int shared_stop_telegram_auth(nint vmHandle);

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int shared_login_via_telegram(nint vmHandle, nint openUrlCallback);

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int shared_logout(nint tokenStorageHandle);

    /// <summary>
    /// Unlike shared_create_login_viewmodel, this also takes a VPN-service handle, so that fourth
    /// handle must already exist when it is called. All four handles go by value and are not
    /// validated here.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern nint shared_create_home_viewmodel(
        nint tokenStorageHandle,
        nint settingsStorageHandle,
        nint deviceInfoHandle,
        nint vpnServiceHandle);

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern nint shared_observe_home_state(nint vmHandle, JsonStringCallback callback);

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern nint shared_get_home_state(nint vmHandle);

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int shared_connect_vpn(nint vmHandle);

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int shared_disconnect_vpn(nint vmHandle);

    /// <summary>
    /// deviceId is a temporary UTF-8 copy and sessionGeneration is a 64-bit long; both go by value,
    /// and nothing here checks that either one is current.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int shared_confirm_device_registration_conflict(nint vmHandle,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string deviceId,
        long sessionGeneration);

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int shared_dismiss_device_registration_conflict(nint vmHandle,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string deviceId,
        long sessionGeneration);

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int shared_set_destination_country(nint vmHandle,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string countryCode);

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int shared_reload_data(nint vmHandle);

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int shared_refresh_account_summary(nint vmHandle);

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int shared_test_connectivity(nint vmHandle);

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int shared_check_updates_manual(nint vmHandle,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string platform,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string arch,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string currentVersion);

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int shared_reset_update_check_status(nint vmHandle);

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern nint shared_observe_update_check_status(nint vmHandle, JsonStringCallback callback);

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern nint shared_get_update_check_status(nint vmHandle);

    /// <summary>
    /// The Checked shapes return an int separately from their result, whereas ClearTokensCallback,
    /// GetTokenCallback and the settings callbacks return void or the value itself.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate int CheckedClearTokensCallback();

    /// <summary>
    /// The out parameter becomes a pointer to a pointer-sized slot. The managed callback assigns
    /// value, and the thunk writes it back through that pointer, so the value and the int return
    /// travel separately.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate int CheckedGetTokenCallback(out nint value);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate int CheckedSaveTokensCallback(nint accessToken, nint refreshToken);

    /// <summary>
    /// key arrives as a raw pointer, and the thunk does not convert nint parameters to strings. The
    /// callback therefore has to read it itself, for example with a Marshal.PtrToString method that
    /// matches the native encoding.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate int CheckedSettingsReadCallback(nint key, out nint value);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate int CheckedSettingsWriteCallback(nint key, nint value);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate void ClearTokensCallback();

    /// <summary>
    /// Returning nint means the callback hands native code an unmanaged pointer that it must
    /// produce itself. A managed string can move during garbage collection, so the memory returned
    /// must lie outside the managed heap or stay pinned for as long as native code reads it.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate nint DeviceInfoStringCallback();

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate int FindFreePortCallback(int basePort);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate nint GetTokenCallback();

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate int IntCallback();

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate int IsRunningCallback();

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate void OpenUrlCallback(nint url);

    /// <summary>
    /// Returns a 64-bit long and takes timeoutMs and apiPort as 32-bit ints; tag and url are raw
    /// pointers that the callback must read itself.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate long PingOutboundCallback(nint tag, nint url, int timeoutMs, int apiPort);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate long ProbeOutboundJsonCallback(nint outboundJson, nint url, int timeoutMs);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate void SaveTokensCallback(nint accessToken, nint refreshToken);

    /// <summary>
    /// The acquire callback returns a long and SessionLockReleaseCallback takes a long, so a value
    /// produced by one fits the other without truncation. blocking is an int, not a bool.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate long SessionLockAcquireCallback(nint name, int blocking);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate int SessionLockReleaseCallback(long handle);

    /// <summary>
    /// routesJson is a raw pointer, not a string. The thunk does not copy it, and nothing here
    /// guarantees it stays valid after the callback returns.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate void SetVlessRoutesCallback(nint routesJson, int apiPort, int hops);

    /// <summary>
    /// Both defaultValue and the result are ints, so no bool marshalling applies on either side of
    /// this callback.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate int SettingsGetBoolCallback(nint key, int defaultValue);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate nint SettingsGetStringCallback(nint key);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate void SettingsPutBoolCallback(nint key, int value);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate void SettingsPutStringCallback(nint key, nint value);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate void StartProxyCallback(nint config, int socksPort, nint allLinksJson);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate void StartVpnCallback(nint config, nint email, int socksPort, nint allLinksJson);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate void StopVpnCallback();

    /// <summary>
    /// Native code passes a raw int, so an ordinal outside whatever range the managed side expects
    /// reaches the callback unchecked. Casting it to an enum does not throw; it just yields an
    /// unnamed value.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate void VpnStateCallback(int stateOrdinal);
}
