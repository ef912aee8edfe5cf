/*
 * Wraps a native login view model. UI state arrives as LoginUiState through a DispatcherQueue
 * observer or a snapshot. Login, registration, password reset and Telegram code actions are
 * forwarded to native code, and each throws NativeInteropException when the native call returns a
 * negative value. Disposal frees the object with the login-specific native dispose function.
 */
namespace ZalvoLio.App.Interop;

using System;
using ZalvoLio.App.Interop.Dto;
using Microsoft.UI.Dispatching;

internal sealed class LoginViewModelHandle : NativeHandle
{
    public LoginViewModelHandle(IntPtr handle) : base(handle)
    { }

    protected override void DisposeNative(IntPtr handle)
    {
        SharedNative.shared_dispose_login_viewmodel(handle);
    }

    // ViewModel FlowObserver

    public JsonFlowObserver<LoginUiState> ObserveUiState(DispatcherQueue dispatcher)
    {
        return JsonFlowObserver<LoginUiState>.Create(
            Handle,
            dispatcher,
            SharedNative.shared_observe_login_ui_state);
    }

    public LoginUiState GetUiState()
    {
        return JsonFlowObserver<LoginUiState>.Snapshot(() => SharedNative.shared_get_login_ui_state(Handle));
    }

    /// <summary>
    /// Only a negative return is treated as failure, and no other result of the call reaches the
    /// caller.
    /// </summary>
    public void Login(string username, string password)
    {
        NativeError.CallVoid(() => SharedNative.shared_login(Handle, username, password));
    }

    public void Register(string email, string password)
    {
        NativeError.CallVoid(() => SharedNative.shared_register(Handle, email, password));
    }

    public void RequestPasswordReset(string usernameOrEmail)
    {
        NativeError.CallVoid(() => SharedNative.shared_request_password_reset(Handle, usernameOrEmail));
    }

    public void PrepareTelegramCode()
    {
        NativeError.CallVoid(() => SharedNative.shared_prepare_telegram_code(Handle));
    }

    public void StopTelegramAuth()
    {
        NativeError.CallVoid(() => SharedNative.shared_stop_telegram_auth(Handle));
    }

    public void ResetState()
    {
        NativeError.CallVoid(() => SharedNative.shared_login_reset_state(Handle));
    }

    /// <summary>
    /// Unlike the home view model, creation takes no VPN service pointer. A zero result throws
    /// through the NativeHandle constructor.
    /// </summary>
    public static LoginViewModelHandle Create(IntPtr tokenStorageHandle, IntPtr settingsStorageHandle, IntPtr deviceInfoHandle)
    {
        var ptr = SharedNative.shared_create_login_viewmodel(tokenStorageHandle, settingsStorageHandle, deviceInfoHandle);
        return new LoginViewModelHandle(ptr);
    }
}
