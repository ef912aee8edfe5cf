/*
 * Drives the VPN connection as a state machine with two engine paths: a HelperClient that hosts
 * the engine, or an in-process proxy supplied as start, stop and health delegates. A single-slot
 * semaphore serializes connect and disconnect. Connect attempts give up at once if it is taken,
 * while disconnects wait for it. Helper events are queued onto the dispatcher and ignored unless
 * they come from the current helper. Each state change resets health tracking and publishes
 * health, and while Connected a one-second timer republishes it through HealthUpdated.
 */
using System.Security.Principal;
using Microsoft.UI.Dispatching;

namespace ZalvoLio.App.Services;

internal sealed class WindowsVpnService : IDisposable
{
    private static readonly string VpnLogPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "ZalvoLioClient", "vpnservice.log");

    private readonly bool _isAdmin;
    private readonly DispatcherQueue _dispatcher;
    private readonly NetworkChangeMonitor _networkMonitor;
    private HelperClient? _helper;
    private readonly Func<HelperClient> _createHelper;
    /// <summary>
    /// Set before DisconnectAsync waits for the lock, so queued helper events and new connects back
    /// off while a teardown is pending.
    /// </summary>
    private bool _disconnectRequested;
    /// <summary>
    /// Set only while DisconnectOwnedHelperAsync is tearing down its matching helper;
    /// DisconnectRequested combines it with the flag above.
    /// </summary>
    private bool _ownedDisconnectRunning;
    /// <summary>
    /// Whoever holds this slot owns lifecycle changes; CurrentCount 1 means it is free.
    /// </summary>
    private readonly SemaphoreSlim _lifecycle = new(initialCount: 1, maxCount: 1);
    private string _lastConfig = "";
    private string _lastServerIp = "";
    /// <summary>
    /// Non-null means the proxy path owns the connection. The connect guards make this exclusive
    /// with _helper.
    /// </summary>
    private Action? _stopConnectedProxy;
    private Func<int>? _readProxyHealth;
    /// <summary>
    /// -1 means unknown; helper samples can set it to 0 or 1.
    /// </summary>
    private int _observedHealth = -1;
    private bool _withinHealthWindow;
    /// <summary>
    /// Time of the last health sample or state change, in milliseconds from _healthClock.
    /// </summary>
    private long _healthSampleAt;
    private Timer? _healthTimer;
    /// <summary>
    /// Incremented on each state change and on Dispose, so timer ticks queued for an earlier state
    /// are discarded.
    /// </summary>
    private long _healthRevision;
    private readonly Func<long> _healthClock;
    /// <summary>
    /// When false, no periodic timer starts, and health is published only on samples and state
    /// changes.
    /// </summary>
    private readonly bool _startHealthTimer;
    private bool _lastBypassLan;
    private bool _disposed;

    /// <summary>
    /// Arguments are a health value of -1, 0 or 1 and a flag that is true while the sample is
    /// recent (helper path) or the state change is recent (proxy path).
    /// </summary>
    public event Action<int, bool>? HealthUpdated;

    bool DisconnectRequested => _disconnectRequested || _ownedDisconnectRunning;
    /// <summary>
    /// True only when the lock is free, no engine is attached and the state is idle or failed.
    /// </summary>
    internal bool CanStartProxy => _lifecycle.CurrentCount == 1 &&
        _helper is null && _stopConnectedProxy is null &&
        State is WindowsVpnState.Disconnected or WindowsVpnState.Error;

    public WindowsVpnState State { get; private set; }
    /// <summary>
    /// Transitional states (elevation, connecting, disconnecting) disable the connect or disconnect
    /// action.
    /// </summary>
    internal static bool IsConnectionActionEnabled(WindowsVpnState state) => state is WindowsVpnState.Disconnected or WindowsVpnState.Connected or WindowsVpnState.Error;
    public string? ErrorMessage { get; private set; }
    public long StatsUp { get; private set; }
    public long StatsDown { get; private set; }
    public string CurrentPhase { get; private set; } = "";
    internal bool TrafficStatsAvailable => State == WindowsVpnState.Connected && _helper is not null;
    internal HelperClient? Helper => _helper;
    internal bool IsHelperHostingEngine => _helper is { IsConnected: true };

    public event Action<WindowsVpnState>? StateChanged;
    public event Action<string>? PhaseChanged;
    public event Action<long, long>? StatsUpdated;

    /// <summary>
    /// Administrator membership is checked on the current Windows identity, and each connection
    /// creates a fresh HelperClient.
    /// </summary>
    public WindowsVpnService(DispatcherQueue dispatcher)
        : this(
            dispatcher,
            new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator),
            () => new HelperClient())
    {
    }

    internal WindowsVpnService(
        DispatcherQueue dispatcher,
        bool isAdmin,
        Func<HelperClient> createHelper,
        Func<long>? healthClock = null,
        bool startHealthTimer = true)
    {
        _dispatcher = dispatcher;
        // The default clock is TickCount64, which is in milliseconds and matches the 5,000 and
        // 30,000 thresholds in PublishHealth.
        _healthClock = healthClock ?? (() => Environment.TickCount64);
        _startHealthTimer = startHealthTimer;
        _networkMonitor = new NetworkChangeMonitor(OnNetworkChanged);
        _isAdmin = isAdmin;
        _createHelper = createHelper;
        Log($"Created, isAdmin={_isAdmin}");
    }

    public async Task ConnectAsync(string config, string serverIp, bool bypassLan)
    {
        Log($"ConnectAsync state={State} isAdmin={_isAdmin}");

        // A zero timeout returns false at once if another lifecycle operation holds the lock, so
        // an overlapping connect is dropped without error.
        if (!await _lifecycle.WaitAsync(0))
        {
            return;
        }
        try
        {
            // Connecting proceeds only from Disconnected or Error with no helper or proxy
            // attached.
            if (_disposed
                || DisconnectRequested
                || _helper is not null
                || _stopConnectedProxy is not null
                || State is not (WindowsVpnState.Disconnected or WindowsVpnState.Error))
            {
                return;
            }
            _lastConfig = config;
            _lastServerIp = serverIp;
            _lastBypassLan = bypassLan;
            ErrorMessage = null;

            // This returns once the connect request is sent; Connected is reached later, when the
            // helper reports the "connected" phase.
            await ConnectViaHelperAsync(config, serverIp, bypassLan);
        }
        finally
        {
            _lifecycle.Release();
        }
    }

    /// <summary>
    /// Unlike ConnectAsync, this path is Connected as soon as start returns true. stop and
    /// readHealth are stored before start runs and stay stored if start fails or throws, so a later
    /// disconnect or Dispose still calls stop.
    /// </summary>
    internal async Task ConnectProxyAsync(Func<bool> start, Action stop, Func<int> readHealth)
    {
        if (!await _lifecycle.WaitAsync(0))
        {
            return;
        }
        try
        {
            if (_disposed
                || DisconnectRequested
                || _helper is not null
                || _stopConnectedProxy is not null
                || State is not (WindowsVpnState.Disconnected or WindowsVpnState.Error))
            {
                return;
            }
            ErrorMessage = null;
            StatsUp = StatsDown = 0;
            _stopConnectedProxy = stop;
            _readProxyHealth = readHealth;
            SetState(WindowsVpnState.Connecting);
            SetPhase("Starting proxy engine...");
            if (!start())
            {
                throw new InvalidOperationException("Proxy engine could not start.");
            }
            SetPhase("Connected");
            SetState(WindowsVpnState.Connected);
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
            SetState(WindowsVpnState.Error);
        }
        finally
        {
            _lifecycle.Release();
        }
    }

    /// <summary>
    /// Each handler captures this helper instance, so events from a helper that has since been
    /// replaced are ignored.
    /// </summary>
    private async Task ConnectViaHelperAsync(string config, string serverIp, bool bypassLan)
    {
        SetState(WindowsVpnState.RequestingElevation);
        SetPhase("Connecting to helper service...");

        // If a failure happens after the connect request has started, the helper is kept so a
        // later disconnect can still ask it to restore the network; before that point it is
        // disposed.
        bool connectSent = false;
        try
        {
            var helper = _createHelper();
            _helper = helper;

            helper.PhaseChanged += phase => OnHelperPhase(helper, phase);
            helper.StatsReceived += (up, down) => OnHelperStats(helper, up, down);
            helper.HealthReceived += (health, verifying) => OnHelperHealth(helper, health, verifying);
            helper.ErrorReceived += msg => OnHelperError(helper, msg);
            helper.ConnectFailed += msg => OnHelperConnectFailed(helper, msg);
            helper.ConnectionLost += msg => OnHelperError(helper, msg);
            helper.CrashDetected += restart => OnHelperCrash(helper, restart);
            helper.Disconnected += () => OnHelperDisconnected(helper);

            await helper.ConnectAsync();
            SetState(WindowsVpnState.Connecting);
            SetPhase("Starting VPN engine...");
            connectSent = true;
            await helper.SendConnectAsync(config, serverIp, bypassLan);
        }
        catch (HelperServiceNotInstalledException ex)
        {
            ErrorMessage = ex.Message;
            SetState(WindowsVpnState.Error);
            CleanupHelper();
        }
        catch (HelperServiceNotRunningException ex)
        {
            ErrorMessage = ex.Message;
            SetState(WindowsVpnState.Error);
            CleanupHelper();
        }
        catch (Exception ex)
        {
            Log("Helper error: " + ex.Message);
            ErrorMessage = ex.Message;
            SetState(WindowsVpnState.Error);
            if (!connectSent) CleanupHelper();
        }
    }

    public async Task DisconnectAsync()
    {
        // The flag is raised before the blocking wait, so pending phase and health events stop
        // acting while this waits behind a connect. Exceptions from the teardown still reach the
        // caller.
        _disconnectRequested = true;
        await _lifecycle.WaitAsync().ConfigureAwait(false);
        try { await DisconnectLockedAsync().ConfigureAwait(false); }
        finally { _disconnectRequested = false; _lifecycle.Release(); }
    }

    internal async Task<bool> DisconnectOwnedHelperAsync(HelperClient expectedHelper, CancellationToken cancellationToken)
    {
        // Cancellation applies only to waiting for the lock. If a different helper is current by
        // then, nothing is torn down and false is returned.
        await _lifecycle.WaitAsync(cancellationToken).ConfigureAwait(false);
        bool owned = false;
        try
        {
            if (!ReferenceEquals(_helper, expectedHelper)) return false;
            owned = true;
            _ownedDisconnectRunning = true;
            await DisconnectLockedAsync().ConfigureAwait(false);
            return true;
        }
        finally
        {
            if (owned) _ownedDisconnectRunning = false;
            _lifecycle.Release();
        }
    }

    /// <summary>
    /// Callers must hold the lifecycle lock. If nothing is attached and the state is Disconnected,
    /// this returns at once. If nothing is attached but the state is something else, it throws, so
    /// the state ends in Error and the exception is rethrown.
    /// </summary>
    private async Task DisconnectLockedAsync()
    {
        if (State == WindowsVpnState.Disconnected && _helper is null && _stopConnectedProxy is null) return;
        try
        {
            // The network monitor is turned off first so network changes during teardown do not
            // trigger pool drops.
            _networkMonitor.IsActive = false;
            SetState(WindowsVpnState.Disconnecting);
            SetPhase("Restoring network settings...");
            if (_stopConnectedProxy is { } stopProxy)
            {
                stopProxy();
                _stopConnectedProxy = null;
                _readProxyHealth = null;
            }
            else if (_helper is { } helper)
            {
                // If SendDisconnectAsync throws, the helper stays current, so a later disconnect
                // sends the request again.
                await helper.SendDisconnectAsync().ConfigureAwait(false);
                CleanupHelper();
            }
            else
            {
                throw new InvalidOperationException("Network restoration could not be confirmed. Restart the helper service and app before reconnecting.");
            }
            ErrorMessage = null;
            SetState(WindowsVpnState.Disconnected);
        }
        catch (Exception ex)
        {
            ErrorMessage = "Network restoration is unconfirmed: " + ex.Message;
            SetPhase("Network restoration is unconfirmed");
            SetState(WindowsVpnState.Error);
            throw;
        }
    }

    // ---- Helper event handlers ----

    private void OnHelperPhase(HelperClient helper, string phase)
    {
        // Helper events arrive off the UI thread, so they are queued onto the dispatcher. They are
        // ignored once the helper is replaced, a disconnect is pending, or the service is tearing
        // down or failed.
        _dispatcher.TryEnqueue(() =>
        {
            if (!ReferenceEquals(_helper, helper) || DisconnectRequested || State is WindowsVpnState.Disconnecting or WindowsVpnState.Error)
            {
                return;
            }

            // Known engine phase codes are mapped to display text, and unknown codes are shown as
            // they are.
            string display = phase switch
            {
                "spawning_xray" => "Starting VPN engine...",
                "applying_killswitch" => "Applying kill-switch...",
                "hardening_network" => "Hardening network...",
                "connected" => "Connected",
                _ => phase,
            };
            SetPhase(display);

            if (phase == "connected")
            {
                SetState(WindowsVpnState.Connected);
                _networkMonitor.IsActive = true;
            }
        });
    }

    private void OnHelperStats(HelperClient helper, long up, long down)
    {
        _dispatcher.TryEnqueue(() =>
        {
            // Counters are accepted only from the current helper while Connected, so late samples
            // after a disconnect are dropped.
            if (!ReferenceEquals(_helper, helper) || State != WindowsVpnState.Connected) return;
            StatsUp = up;
            StatsDown = down;
            StatsUpdated?.Invoke(up, down);
        });
    }

    private void OnHelperHealth(HelperClient helper, int health, bool verifying)
    {
        _dispatcher.TryEnqueue(() =>
        {
            if (_disposed || DisconnectRequested || !ReferenceEquals(_helper, helper) || State != WindowsVpnState.Connected)
            {
                return;
            }
            // Any value other than 0 or 1 becomes -1; for example, a reported 2 is stored as
            // unknown.
            _observedHealth = health is 0 or 1 ? health : -1;
            _withinHealthWindow = verifying;
            _healthSampleAt = _healthClock();
            PublishHealth();
        });
    }

    /// <summary>
    /// On the helper path, a sample counts as fresh for 5,000 ms. A sample taken at 10,000 and read
    /// at 16,000 is 6,000 ms old, so (-1, false) is published. The proxy path reads health live,
    /// and its flag stays true for 30,000 ms after the last state change.
    /// </summary>
    internal void PublishHealth()
    {
        if (_disposed || DisconnectRequested || State != WindowsVpnState.Connected)
        {
            HealthUpdated?.Invoke(-1, false);
            return;
        }
        bool fresh = _healthClock() - _healthSampleAt <= 5_000;
        if (_readProxyHealth is { } read)
        {
            int health;
            try { health = read(); } catch { health = -1; }
            HealthUpdated?.Invoke(health is 0 or 1 ? health : -1, _healthClock() - _healthSampleAt <= 30_000);
        }
        else HealthUpdated?.Invoke(fresh ? _observedHealth : -1, fresh && _withinHealthWindow);
    }

    /// <summary>
    /// Also used for ConnectionLost. The helper is not disposed, so it stays current and a later
    /// disconnect can still ask it to restore the network.
    /// </summary>
    private void OnHelperError(HelperClient helper, string msg)
    {
        _dispatcher.TryEnqueue(() =>
        {
            if (!ReferenceEquals(_helper, helper)) return;
            if (State == WindowsVpnState.Disconnected) return;
            _networkMonitor.IsActive = false;
            ErrorMessage = "Network restoration is unconfirmed: " + msg;
            SetPhase("Network restoration is unconfirmed");
            SetState(WindowsVpnState.Error);
        });
    }

    /// <summary>
    /// The helper is cleaned up before SetState, so StateChanged handlers already see no helper
    /// attached.
    /// </summary>
    private void OnHelperConnectFailed(HelperClient helper, string message)
    {
        _dispatcher.TryEnqueue(() =>
        {
            if (!ReferenceEquals(_helper, helper) || DisconnectRequested) return;
            _networkMonitor.IsActive = false;
            ErrorMessage = message;
            SetPhase("Connection failed");
            CleanupHelper();
            SetState(WindowsVpnState.Error);
        });
    }

    /// <summary>
    /// A restart only updates the phase and leaves the state unchanged; a crash without restart
    /// moves the state to Error.
    /// </summary>
    private void OnHelperCrash(HelperClient helper, bool willRestart)
    {
        _dispatcher.TryEnqueue(() =>
        {
            if (!ReferenceEquals(_helper, helper) || DisconnectRequested) return;
            if (willRestart)
            {
                SetPhase("VPN engine crashed — restarting...");
            }
            else
            {
                ErrorMessage = "VPN crashed.";
                SetState(WindowsVpnState.Error);
            }
        });
    }

    /// <summary>
    /// SetState runs before CleanupHelper, so StateChanged handlers are invoked while _helper is
    /// still set.
    /// </summary>
    private void OnHelperDisconnected(HelperClient helper)
    {
        _dispatcher.TryEnqueue(() =>
        {
            if (!ReferenceEquals(_helper, helper)) return;
            _networkMonitor.IsActive = false;
            ErrorMessage = null;
            SetState(WindowsVpnState.Disconnected);
            CleanupHelper();
        });
    }

    // ---- Network change handling ----

    private void OnNetworkChanged()
    {
        // The state is checked before queuing, and the helper's connection is checked again inside
        // the queued work.
        if (State != WindowsVpnState.Connected) return;
        // Nothing awaits this async lambda, so all failures are caught and logged inside it.
        _dispatcher.TryEnqueue(async () =>
        {
            try
            {
                // Tell the VPN engine to drop pooled outbound connections — they
                // were established over the previous network.
                if (_helper is { IsConnected: true })
                {
                    await _helper.SendDropPoolsAsync();
                }
                Log("Network changed — dropped pooled ferrite connections");
            }
            catch (Exception ex)
            {
                Log("DropPools on network change failed: " + ex.Message);
            }
        });
    }

    // ---- Utility ----

    private void SetState(WindowsVpnState state)
    {
        // Repeating the current state changes nothing, so the health timer is not restarted.
        if (State == state) return;
        State = state;
        // Each real change stops the old timer, bumps the revision and resets the sample, so the
        // published health starts as unknown. The flag starts true only for Connected.
        _healthTimer?.Dispose();
        _healthTimer = null;
        var revision = ++_healthRevision;
        _observedHealth = -1;
        _withinHealthWindow = state == WindowsVpnState.Connected;
        _healthSampleAt = _healthClock();
        PublishHealth();
        if (state == WindowsVpnState.Connected && _startHealthTimer)
        {
            // Ticks every 1000 ms on the thread pool and queues a publish onto the dispatcher. The
            // revision check drops ticks queued just before a later state change or Dispose.
            _healthTimer = new Timer(_ => _dispatcher.TryEnqueue(() =>
            {
                if (!_disposed && revision == _healthRevision) PublishHealth();
            }), null, 1000, 1000);
        }
        Log($"State → {state}");
        if (state == WindowsVpnState.Disconnected)
        {
            SetPhase("");
        }
        // Subscribers are notified last, after health has been republished and the phase cleared
        // on Disconnected.
        StateChanged?.Invoke(state);
    }

    private void SetPhase(string phase)
    {
        CurrentPhase = phase;
        PhaseChanged?.Invoke(phase);
    }

    private void CleanupHelper()
    {
        _helper?.Dispose();
        _helper = null;
    }

    /// <summary>
    /// Logging failures are swallowed so a write error on the log file never affects connection
    /// handling.
    /// </summary>
    private static void Log(string msg)
    {
        try
        {
            File.AppendAllText(VpnLogPath,
                WindowsLogTimestamp.Format(DateTime.UtcNow) + " INFO  [vpnservice] " + msg + "\n");
        }
        catch { }
    }

    /// <summary>
    /// Dispose does not take the lifecycle lock. It bumps the revision to void queued timer ticks,
    /// calls the proxy's stop delegate, and disposes any helper without sending it a disconnect
    /// request.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _healthRevision++;
        _healthTimer?.Dispose();
        _healthTimer = null;
        _networkMonitor.Dispose();
        _stopConnectedProxy?.Invoke();
        _stopConnectedProxy = null;
        _readProxyHealth = null;
        CleanupHelper();
    }
}
