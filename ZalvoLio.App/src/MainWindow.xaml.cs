using System.Diagnostics;
using System.Runtime.InteropServices;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using ZalvoLio.App.Interop;
using ZalvoLio.App.Services;
using ZalvoLio.App.Views;

namespace ZalvoLio.App;

/// <summary>
/// The one window. It owns the storages, the device info, the VPN services and the view models,
/// shows the login page without an access token and the main pages after sign-in.
/// </summary>
public sealed partial class MainWindow : Window
{
    private readonly WindowsSettingsStorage _settings;
    private readonly WindowsTokenStorage _tokens;
    private readonly WindowsDeviceInfo _device;
    private readonly WindowsVpnService _vpn;
    private readonly WindowsCoreVpnService _coreVpn;
    private readonly LoginViewModelHandle _login;
    private readonly HomeViewModelHandle _home;
    private readonly CancellationTokenSource _closing = new();
    private VpnFlowCapture? _flowCapture;
    private LoginPage? _loginPage;
    private HomePage? _homePage;
    private AccountPage? _accountPage;
    private NotificationsPage? _notificationsPage;
    private SettingsPage? _settingsPage;
    private SubscriptionPlansPage? _plansPage;

    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(nint window);

    public MainWindow()
    {
        InitializeComponent();
        Title = "ZalvoLio";
        _settings = new WindowsSettingsStorage();
        _tokens = new WindowsTokenStorage(_settings);
        _device = new WindowsDeviceInfo();
        WindowsCrypto.Register();
        _vpn = new WindowsVpnService(DispatcherQueue);
        _coreVpn = new WindowsCoreVpnService(_vpn, _settings);
        _login = LoginViewModelHandle.Create(_tokens.Handle, _settings.Handle, _device.Handle);
        _home = HomeViewModelHandle.Create(_tokens.Handle, _settings.Handle, _device.Handle, _coreVpn.Handle);
        ApplyTheme(ThemeManager.Read(_settings));
        Closed += OnClosed;
        Activated += (_, e) =>
        {
            if (e.WindowActivationState != WindowActivationState.Deactivated) _plansPage?.RefreshInBackground();
        };
        _ = StartApiBootstrapAsync();
        StartQa();
        if (_tokens.HasTokens()) ShowMain(); else ShowLogin();
    }

    /// <summary>Restores the window if minimized and brings it in front of the others.</summary>
    internal void BringToFront()
    {
        if (AppWindow.Presenter is OverlappedPresenter { State: OverlappedPresenterState.Minimized } presenter)
            presenter.Restore();
        Activate();
        SetForegroundWindow(WinRT.Interop.WindowNative.GetWindowHandle(this));
    }

    private async Task StartApiBootstrapAsync()
    {
        try { await _coreVpn.StartApiBootstrapAsync(SharedModule.CreateWindowsApiBootstrapConfig()); }
        catch (Exception ex) { Debug.WriteLine("API bootstrap failed: " + ex.Message); }
    }

    private void ShowLogin()
    {
        CleanupMainPages();
        Navigation.Visibility = Visibility.Collapsed;
        _loginPage = new LoginPage();
        _loginPage.LoginSuccess += () => DispatcherQueue.TryEnqueue(ShowMain);
        _loginPage.Initialize(_login);
        LoginHost.Content = _loginPage;
        LoginHost.Visibility = Visibility.Visible;
    }

    private void ShowMain()
    {
        if (_homePage is not null) return;
        _loginPage?.Cleanup();
        _loginPage = null;
        LoginHost.Content = null;
        LoginHost.Visibility = Visibility.Collapsed;

        _homePage = new HomePage();
        _homePage.NavigateRequested += Navigate;
        _homePage.UnreadCountChanged += OnUnreadCountChanged;
        _homePage.Initialize(_home, _vpn);
        _accountPage = new AccountPage();
        _accountPage.Initialize(_home);
        _notificationsPage = new NotificationsPage();
        _notificationsPage.Initialize(_home);
        _settingsPage = new SettingsPage();
        _settingsPage.ThemeChangeRequested += ApplyTheme;
        _settingsPage.Initialize(_home, _settings);
        _plansPage = new SubscriptionPlansPage();
        _plansPage.ReauthenticateRequested += () => _ = SignOutAsync();
        _plansPage.Initialize(_home);

        Navigation.Visibility = Visibility.Visible;
        Navigate("home");
    }

    private void Navigate(string tag)
    {
        Navigation.SelectedItem = tag == "settings"
            ? Navigation.SettingsItem
            : Navigation.MenuItems.OfType<NavigationViewItem>().FirstOrDefault(item => (string)item.Tag == tag);
    }

    private void OnNavigationSelectionChanged(NavigationView sender, NavigationViewSelectionChangedEventArgs args)
    {
        var tag = args.IsSettingsSelected ? "settings" : (args.SelectedItem as NavigationViewItem)?.Tag as string;
        sender.Content = tag switch
        {
            "home" => _homePage,
            "account" => _accountPage,
            "notifications" => _notificationsPage,
            "settings" => _settingsPage,
            "plans" => _plansPage,
            _ => sender.Content,
        };
        if (tag == "notifications") _notificationsPage?.Refresh();
        if (tag == "plans") _plansPage?.Refresh();
    }

    private void OnUnreadCountChanged(int count)
    {
        UnreadBadge.Value = count;
        UnreadBadge.Visibility = count > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void OnSignOutTapped(object sender, TappedRoutedEventArgs e) => _ = SignOutAsync();

    /// <summary>Ends any VPN session, clears the tokens and returns to the login page.</summary>
    private async Task SignOutAsync()
    {
        try
        {
            if (_vpn.State != WindowsVpnState.Disconnected) await _vpn.DisconnectAsync();
        }
        catch (Exception ex) { Debug.WriteLine("Disconnect before sign-out failed: " + ex.Message); }
        NativeError.CallVoid(() => SharedNative.shared_logout(_tokens.Handle));
        ShowLogin();
    }

    private void ApplyTheme(ThemeMode mode)
    {
        ThemeManager.Apply(RootGrid, mode);
    }

    /// <summary>The opt-in QA runs named on the command line (see README).</summary>
    private void StartQa()
    {
        if (Program.Qa.FlowCapture) _flowCapture = new VpnFlowCapture(_vpn);
        if (Program.Qa.CdnChecksumLeg is { } leg) _ = RunCdnChecksumQaAsync(leg);
    }

    /// <summary>
    /// Binds the QA to the running helper process and admits only the next connection, pinned to
    /// the named leg; the user starts it from the Home page within five minutes.
    /// </summary>
    private async Task RunCdnChecksumQaAsync(string leg)
    {
        try
        {
            using var helper = Process.GetProcessesByName(HelperServiceIdentity.ExecutableName).Single();
            var binding = new CdnChecksumQaBinding(leg, helper.Id,
                new DateTimeOffset(helper.StartTime.ToUniversalTime(), TimeSpan.Zero), helper.MainModule!.FileName);
            _coreVpn.RequireCdnHelperQaAdmission();
            Console.WriteLine("QA CDN integrity diagnostic: connect from the Home page to run it.");
            var outcome = await _coreVpn.RunCdnHelperQaAsync(binding, _closing.Token, DateTimeOffset.UtcNow.AddMinutes(5));
            Console.WriteLine($"QA CDN integrity diagnostic: {(outcome.Passed ? "passed" : "not passed")}; {outcome}");
        }
        catch (Exception ex) { Console.Error.WriteLine("QA CDN integrity diagnostic could not run: " + ex.Message); }
    }

    private void CleanupMainPages()
    {
        _homePage?.Cleanup();
        _accountPage?.Cleanup();
        _notificationsPage?.Cleanup();
        _settingsPage?.Cleanup();
        _plansPage?.Cleanup();
        _homePage = null;
        _accountPage = null;
        _notificationsPage = null;
        _settingsPage = null;
        _plansPage = null;
        Navigation.Content = null;
    }

    private void OnClosed(object sender, WindowEventArgs args)
    {
        _closing.Cancel();
        _loginPage?.Cleanup();
        CleanupMainPages();
        _flowCapture?.Dispose();
        _coreVpn.Dispose();
        _vpn.Dispose();
        _home.Dispose();
        _login.Dispose();
        _device.Dispose();
        _tokens.Dispose();
        _settings.Dispose();
    }
}
