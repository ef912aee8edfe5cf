/*
 * Drives the home screen: the VPN connect orb, status and phase text, traffic counters,
 * destination picker, balance, notification badge, device-registration conflict panel and error
 * line. Initialize must run before anything else works, because every handler checks the
 * view-model and service fields for null and does nothing while they are unset. Two sources feed
 * the UI: HomeState from the view-model observer, which is cached in _sharedState, and the live
 * state of WindowsVpnService. ApplyVpnState and ApplyErrorState read both, so every shared-state
 * update also refreshes the VPN visuals. VPN service handlers post their UI work through
 * DispatcherQueue, and Cleanup disposes the observer and detaches those three service handlers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using ZalvoLio.App.Interop;
using ZalvoLio.App.Interop.Dto;
using ZalvoLio.App.Views.Components;
using ZalvoLio.App.Services;
using ZalvoLio.App.Util;
using Microsoft.Windows.ApplicationModel.Resources;
using Windows.Foundation;

namespace ZalvoLio.App.Views;

internal sealed partial class HomePage : Page
{
    /// <summary>
    /// A single static loader shared by all instances; every visible string is looked up by
    /// resource key.
    /// </summary>
    private static readonly ResourceLoader Resources = new();

    /// <summary>
    /// These three fields stay null until Initialize runs, so the handlers below return early or
    /// fall back to Disconnected.
    /// </summary>
    private HomeViewModelHandle? _viewModel;
    private JsonFlowObserver<HomeState>? _stateObserver;
    private WindowsVpnService? _vpnService;

    public event Action<int>? UnreadCountChanged;
    public event Action<string>? NavigateRequested;

    // Track last known state to avoid unnecessary UI updates
    private HomeState _sharedState = new();
    /// <summary>
    /// Change-detection key for the destination picker. A built key always contains the "|"
    /// separators, so it never equals this empty start and the first update always fills the
    /// picker.
    /// </summary>
    private string _lastDestEntriesHash = "";
    /// <summary>
    /// Starts at -1 so the first real count, even 0, passes the equality check and raises
    /// UnreadCountChanged.
    /// </summary>
    private int _lastUnreadCount = -1;
    /// <summary>
    /// Set while a bring-into-view callback is queued, so at most one such callback is pending at a
    /// time.
    /// </summary>
    private bool _errorVisibilityQueued;

    public HomePage()
    {
        InitializeComponent();
        CancelDeviceConflictButton.Content = Resources.GetString("AccountCancelButton");
        HomeScrollViewer.SizeChanged += (_, _) =>
        {
            DestPicker.EnsureExpandedVisible();
            EnsureErrorVisible();
        };
        // EnsureErrorVisible does nothing before IsLoaded, so an error set earlier is scrolled to
        // once loading finishes.
        Loaded += (_, _) => EnsureErrorVisible();

        // Set accessibility names for buttons that use icon + adjacent text
        Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(ReloadButton, ReloadText.Text);
        Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(SpeedTestButton, SpeedTestText.Text);
    }

    public void Initialize(HomeViewModelHandle viewModel, WindowsVpnService vpnService)
    {
        _viewModel = viewModel;
        _vpnService = vpnService;

        // The reload is requested before the observer exists; the state read at the end of this
        // method picks up whatever it has produced by then.
        viewModel.ReloadData();

        // Observe shared state changes
        _stateObserver = viewModel.ObserveHomeState(DispatcherQueue);
        // The observer receives the page's DispatcherQueue, and OnSharedStateChanged touches
        // controls without enqueuing anything itself.
        _stateObserver.Changed += OnSharedStateChanged;

        // Wire up VPN events
        _vpnService.StateChanged += OnVpnStateChanged;
        _vpnService.PhaseChanged += OnPhaseChanged;
        _vpnService.StatsUpdated += OnStatsUpdated;
        Orb.ConnectClicked += OnConnectClick_Orb;

        // Destination picker events
        DestPicker.SelectionChanged += OnDestSelected;
        DestPicker.Expanded += OnDestPickerExpanded;
        DestPicker.ReloadRequested += () => _viewModel?.ReloadData();

        // Connect and propagate ring geometry to the mesh background.
        Orb.SizeChanged += (_, _) => UpdateRingCenter();
        HomeScrollViewer.ViewChanged += (_, _) => UpdateRingCenter();
        SizeChanged += (_, _) => UpdateRingCenter();
        Loaded += (_, _) => UpdateRingCenter();

        // Apply initial shared state
        var state = viewModel.GetHomeState();
        // GetHomeState can return null; in that case only the VPN state is applied, using the
        // default empty HomeState.
        if (state != null)
            ApplySharedState(state);
        ApplyVpnState(_vpnService.State);
    }

    private void UpdateRingCenter()
    {
        // Maps the orb's centre into MeshBackground coordinates and uses half its width as the
        // radius. For example, a 200-wide orb at offset (100,50) gives centre (200,150) and radius
        // 100. It skips work until both elements have width, and a failed transform leaves the
        // previous values in place.
        if (Orb.ActualWidth < 1 || MeshBackground.ActualWidth < 1) return;
        try
        {
            var t = Orb.TransformToVisual(MeshBackground);
            var center = t.TransformPoint(new Point(Orb.ActualWidth / 2, Orb.ActualHeight / 2));
            MeshBackground.RingCenter = new System.Numerics.Vector2((float)center.X, (float)center.Y);
            MeshBackground.RingBaseRadius = (float)(Orb.ActualWidth / 2.0);
        }
        catch
        {
        }
    }

    private void OnSharedStateChanged(HomeState state)
    {
        ApplySharedState(state);
    }

    private void OnBalanceAccountClick(object sender, RoutedEventArgs e)
    {
        NavigateRequested?.Invoke("account");
    }

    private void ApplySharedState(HomeState state)
    {
        // Stored first because ApplyVpnState and ApplyErrorState read _sharedState instead of
        // taking the state as a parameter.
        _sharedState = state;
        ApplyVpnState(_vpnService?.State ?? WindowsVpnState.Disconnected);

        DeviceConflictPanel.Visibility = state.DeviceRegistrationConflict is null
            ? Visibility.Collapsed
            : Visibility.Visible;
        DeviceConflictName.Text = state.DeviceRegistrationConflict?.DeviceName ?? "";
        // Both conflict buttons are enabled only while a conflict exists and is not already being
        // confirmed.
        ConfirmDeviceConflictButton.IsEnabled =
            state.DeviceRegistrationConflict is { IsConfirming: false };
        CancelDeviceConflictButton.IsEnabled = ConfirmDeviceConflictButton.IsEnabled;
        ConfirmDeviceConflictButton.Content = Resources.GetString(
            state.DeviceRegistrationConflict?.IsConfirming == true
                ? "HomeDeviceConflictConfirming"
                : "HomeDeviceConflictConfirm");

        // Balance restriction panel
        BalanceRestrictionPanel.Visibility = state.BalanceDepleted == true
            ? Visibility.Visible
            : Visibility.Collapsed;

        // Country
        CountryText.Text = string.IsNullOrEmpty(state.SelectedDestination)
            ? Resources.GetString("HomeCountryAutoBestRoute")
            : CountryUtil.GetCountryName(state.SelectedDestination);

        // Balance
        BalanceText.Text = BalanceDisplay.GetText(
            state.UserBalance,
            Resources.GetString("AccountUnknownPlaceholder"));

        UpdateNotifBellBadge(state.UnreadNotifications);

        // Destination picker
        UpdateDestPicker(state);

        // Button
        ReloadButton.IsEnabled = !state.IsReloading;

        // Speed test button
        SpeedTestButton.IsEnabled = !state.IsTestingLatency;
        // Latency comes from the "socks-in" entry: 85 shows "85ms", while a missing value or one
        // of 0 or less shows the default label.
        if (state.IsTestingLatency)
        {
            SpeedTestText.Text = Resources.GetString("HomeSpeedTestTesting");
        }
        else if (state.Latencies.TryGetValue("socks-in", out var lat) && lat > 0)
        {
            SpeedTestText.Text = $"{lat}ms";
        }
        else
        {
            SpeedTestText.Text = Resources.GetString("HomeSpeedTestDefault");
        }
    }

    private void OnConfirmDeviceConflict(object sender, RoutedEventArgs e)
    {
        var viewModel = _viewModel;
        var conflict = _sharedState.DeviceRegistrationConflict;
        if (viewModel is null || conflict is not { IsConfirming: false })
            return;

        // Both buttons are disabled at once to block repeat clicks until the next state update. If
        // the call throws, reapplying the cached state restores their enabled state before the
        // error is shown.
        ConfirmDeviceConflictButton.IsEnabled = CancelDeviceConflictButton.IsEnabled = false;
        try
        {
            viewModel.ConfirmDeviceRegistrationConflict(conflict);
        }
        catch
        {
            ApplySharedState(_sharedState);
            ErrorText.Text = Resources.GetString("HomeDeviceConflictFailed");
            ErrorText.Visibility = Visibility.Visible;
            EnsureErrorVisible();
        }
    }

    private void OnCancelDeviceConflict(object sender, RoutedEventArgs e)
    {
        var viewModel = _viewModel;
        var conflict = _sharedState.DeviceRegistrationConflict;
        if (viewModel is null || conflict is not { IsConfirming: false })
            return;

        try
        {
            // Unlike confirm, dismiss leaves the buttons enabled while the call runs.
            viewModel.DismissDeviceRegistrationConflict(conflict);
        }
        catch
        {
            ErrorText.Text = Resources.GetString("HomeDeviceConflictFailed");
            ErrorText.Visibility = Visibility.Visible;
            EnsureErrorVisible();
        }
    }

    private void OnVpnStateChanged(WindowsVpnState state)
    {
        // The service's current state is re-read at dispatch time, so a queued but outdated event
        // value is replaced. The event argument is used only when the service is gone.
        DispatcherQueue.TryEnqueue(() => ApplyVpnState(_vpnService?.State ?? state));
    }

    private void ApplyVpnState(WindowsVpnState state)
    {
        // During a device conflict the orb stays usable only when Connected, so the user can still
        // disconnect but not start a new connection. A disabled orb is drawn at half opacity.
        Orb.IsEnabled = WindowsVpnService.IsConnectionActionEnabled(state) &&
                        (_sharedState.DeviceRegistrationConflict is null || state == WindowsVpnState.Connected);
        Orb.Opacity = Orb.IsEnabled ? 1.0 : 0.5;
        VpnStatusText.Text = Resources.GetString(_sharedState.GetStatusResource(state));
        PhaseText.Visibility = state == WindowsVpnState.Connected
            ? Visibility.Collapsed
            : Visibility.Visible;
        // In transitional states the orb's accessible action name repeats the status text, since
        // no action applies then.
        Orb.SetActionName(state switch
        {
            WindowsVpnState.Connected => Resources.GetString("HomeDisconnectAction"),
            WindowsVpnState.RequestingElevation or WindowsVpnState.Connecting
            or WindowsVpnState.Disconnecting => VpnStatusText.Text,
            _ => Resources.GetString("HomeConnectAction")
        });
        // The orb uses a numeric state: 0 idle, 1 transitional, 2 connected.
        Orb.VpnState = state switch
        {
            WindowsVpnState.Connected => 2,
            WindowsVpnState.RequestingElevation or WindowsVpnState.Connecting
            or WindowsVpnState.Disconnecting => 1,
            _ => 0
        };
        MeshBackground.IsConnected = state == WindowsVpnState.Connected;
        // The visible error is derived from both the shared state and the service's error message,
        // so it is refreshed whenever either changes.
        ApplyErrorState();

        TrafficPanel.Visibility = _vpnService?.TrafficStatsAvailable == true
            ? Visibility.Visible
            : Visibility.Collapsed;
    }

    private void ApplyErrorState()
    {
        var error = _sharedState.GetVisibleError(
            _vpnService?.State ?? WindowsVpnState.Disconnected,
            _vpnService?.ErrorMessage);
        SetErrorMessage(error);
    }

    private void SetErrorMessage(string? message)
    {
        var text = message ?? "";
        // A scroll is needed only when the text changes, or when non-empty text is currently
        // hidden. The same message already showing causes no jump.
        var wasHidden = ErrorText.Text != text ||
                        (text.Length > 0 && ErrorText.Visibility != Visibility.Visible);
        ErrorText.Text = text;
        ErrorText.Visibility = text.Length == 0
            ? Visibility.Collapsed
            : Visibility.Visible;
        if (wasHidden)
            EnsureErrorVisible();
    }

    private void EnsureErrorVisible()
    {
        if (_errorVisibilityQueued || !IsLoaded ||
            ErrorText.Visibility != Visibility.Visible ||
            string.IsNullOrEmpty(ErrorText.Text))
        {
            return;
        }

        _errorVisibilityQueued = true;
        // Low priority lets layout run before scrolling. The checks are repeated inside the
        // callback because the error may be cleared or the page unloaded while it waits. If
        // enqueuing fails, the flag is reset so a later call can retry.
        if (!DispatcherQueue.TryEnqueue(
                Microsoft.UI.Dispatching.DispatcherQueuePriority.Low,
                () =>
            {
                _errorVisibilityQueued = false;
                if (!IsLoaded ||
                    ErrorText.Visibility != Visibility.Visible ||
                    string.IsNullOrEmpty(ErrorText.Text))
                {
                    return;
                }

                ErrorText.UpdateLayout();
                ErrorText.StartBringIntoView(new BringIntoViewOptions
                {
                    AnimationDesired = false
                });
            }))
        {
            _errorVisibilityQueued = false;
        }
    }

    private void OnPhaseChanged(string phase)
    {
        DispatcherQueue.TryEnqueue(() => PhaseText.Text = phase);
    }

    private void OnStatsUpdated(long up, long down)
    {
        DispatcherQueue.TryEnqueue(() =>
        {
            // Counters are dropped if traffic stats became unavailable before the queued update
            // runs.
            if (_vpnService?.TrafficStatsAvailable != true)
                return;

            TrafficUpText.Text = "↑ " + FormatBytes(up);
            TrafficDownText.Text = "↓ " + FormatBytes(down);
        });
    }

    private void OnConnectClick_Orb()
    {
        // The state at click time is captured, and DoConnect ignores the click if the service
        // state changed before the queued call runs. For example, a click while Connected that
        // arrives after the service entered Disconnecting does nothing.
        var state = _vpnService?.State;
        if (state is null || !WindowsVpnService.IsConnectionActionEnabled(state.Value))
            return;

        DispatcherQueue.TryEnqueue(async () => await DoConnect(state.Value));
    }

    private async void OnConnectClick(object sender, RoutedEventArgs e)
    {
        // The button path passes no clicked state, so only the service's own enabled check
        // applies.
        await DoConnect();
    }

    private Task DoConnect(WindowsVpnState? clickedState = null)
    {
        if (_vpnService is null || _viewModel is null)
            return Task.CompletedTask;

        var actionState = _vpnService.State;
        if (!WindowsVpnService.IsConnectionActionEnabled(actionState) ||
            (clickedState.HasValue && clickedState.Value != actionState))
        {
            return Task.CompletedTask;
        }

        try
        {
            // Connected disconnects, and any other enabled state connects. Both calls are
            // synchronous, so the returned task is already complete.
            if (actionState == WindowsVpnState.Connected)
            {
                _viewModel.DisconnectVpn();
            }
            else
            {
                _viewModel.ConnectVpn();
            }
        }
        catch (Exception ex)
        {
            // This message lasts only until the next ApplyVpnState, which replaces it with the
            // value from GetVisibleError.
            SetErrorMessage(ex.Message);
        }

        return Task.CompletedTask;
    }

    private void UpdateDestPicker(HomeState state)
    {
        // Loading is updated on every call, but the entries are rebuilt only when the key below
        // changes.
        DestPicker.SetLoading(state.IsReloading);

        // Build a hash of destination entries + latencies to detect changes
        var entriesHash = string.Join(",", state.DestinationCountries) + "|" +
                          string.Join(",", state.DestinationLatencies.Select(kv => $"{kv.Key}:{kv.Value}")) + "|" +
                          state.SelectedDestination;

        if (entriesHash == _lastDestEntriesHash) return;
        _lastDestEntriesHash = entriesHash;

        var entries = new List<DestinationPicker.Entry>(state.DestinationCountries.Count);
        foreach (var code in state.DestinationCountries)
        {
            // A country without a measured latency gets 0.
            entries.Add(state.DestinationLatencies.TryGetValue(code, out var lat)
                ? new DestinationPicker.Entry(code, lat)
                : new DestinationPicker.Entry(code, 0));
        }

        DestPicker.SetEntries(entries, state.SelectedDestination);
    }

    private void OnDestPickerExpanded()
    {
        if (_viewModel is null || !_viewModel.SupportsDestinationProbing)
            return;
        _viewModel.ProbeAllDestinations();
    }

    private void OnDestSelected(string code)
    {
        if (_viewModel is null) return;
        // The picker reports automatic routing as an empty code, which is passed on as null.
        _viewModel.SetDestinationCountry(string.IsNullOrEmpty(code) ? null : code);
    }

    private void OnReloadClick(object sender, RoutedEventArgs e)
        => _viewModel?.ReloadData();

    private void OnSpeedTestClick(object sender, RoutedEventArgs e)
        => _viewModel?.TestConnectivity();

    private void OnNotifBellClick(object sender, RoutedEventArgs e)
    {
        NavigateRequested?.Invoke("notifications");
    }

    private void UpdateNotifBellBadge(int count)
    {
        // The badge and UnreadCountChanged update only when the count actually changes.
        if (count == _lastUnreadCount) return;
        _lastUnreadCount = count;

        if (count > 0)
        {
            // Counts above 9 collapse to "9+", so 12 shows "9+"; 0 or fewer hides the badge.
            NotifBellBadgeText.Text = count > 9 ? "9+" : count.ToString();
            NotifBellBadge.Visibility = Visibility.Visible;
        }
        else
        {
            NotifBellBadge.Visibility = Visibility.Collapsed;
        }
        UnreadCountChanged?.Invoke(count);
    }

    private static string FormatBytes(long bytes)
    {
        // Uses 1024-based units with one decimal: 1023 shows "1023 B", 1536 shows "1.5 KB", and GB
        // is the largest unit.
        if (bytes < 1024) return $"{bytes} B";
        if (bytes < 1024 * 1024) return $"{bytes / 1024.0:F1} KB";
        if (bytes < 1024L * 1024 * 1024) return $"{bytes / (1024.0 * 1024):F1} MB";
        return $"{bytes / (1024.0 * 1024 * 1024):F1} GB";
    }

    public void Cleanup()
    {
        // Disposing the observer ends shared-state updates, and the service handlers are removed
        // so the service no longer calls into this page.
        _stateObserver?.Dispose();
        _stateObserver = null;

        if (_vpnService is not null)
        {
            _vpnService.StateChanged -= OnVpnStateChanged;
            _vpnService.PhaseChanged -= OnPhaseChanged;
            _vpnService.StatsUpdated -= OnStatsUpdated;
        }
    }
}
