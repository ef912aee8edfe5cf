/*
 * Wraps a native subscription-plans view model that is created from an existing home view model.
 * Load starts native loading, and state arrives as SubscriptionPlansState through a
 * DispatcherQueue observer or a JSON snapshot.
 */
namespace ZalvoLio.App.Interop;

using System;
using System.Text.Json.Serialization.Metadata;
using Microsoft.UI.Dispatching;

using ZalvoLio.App.Interop.Dto;

internal sealed class SubscriptionPlansHandle : NativeHandle
{
    /// <summary>
    /// The constructor is private, so instances come only from Create.
    /// </summary>
    private SubscriptionPlansHandle(IntPtr handle) : base(handle) { }

    protected override void DisposeNative(IntPtr handle)
    {
        SharedNative.shared_dispose_subscription_plans_viewmodel(handle);
    }

    public void Load()
    {
        NativeError.CallVoid(() => SharedNative.shared_load_subscription_plans(Handle));
    }

    public JsonFlowObserver<SubscriptionPlansState> ObserveState(DispatcherQueue dispatcher)
    {
        return JsonFlowObserver<SubscriptionPlansState>.Create(
                Handle,
                dispatcher,
                SharedNative.shared_observe_subscription_plans
        );
    }

    public SubscriptionPlansState GetState()
    {
        return JsonFlowObserver<SubscriptionPlansState>.Snapshot(
                () => SharedNative.shared_get_subscription_plans_json(Handle)
        );
    }

    /// <summary>
    /// Reading home.Handle throws ObjectDisposedException if the home handle is already disposed,
    /// and the new object keeps no managed reference to home.
    /// </summary>
    public static SubscriptionPlansHandle Create(HomeViewModelHandle home)
    {
        var ptr = SharedNative.shared_create_subscription_plans_viewmodel(home.Handle);
        return new SubscriptionPlansHandle(ptr);
    }
}
