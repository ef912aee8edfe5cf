/*
 * Connects the native core's VPN callback table to the managed WindowsVpnService and to an
 * in-process Ferrite proxy engine. The constructor wraps instance methods in delegates, pins them
 * with GCHandles and passes their function pointers to the native core, which then calls back to
 * start or stop a TUN or proxy connection, start a local proxy, probe outbounds and steer VLESS
 * routes. Engine state is guarded by _engineLock. Every start or stop goes through
 * BeginEngineRequest, which bumps _startRequest, and background work checks its captured request
 * number again before acting, so superseded work drops out. Route updates wait in _pendingRoutes
 * until a single worker can apply them to the engine that is ready. A one-shot QA attempt can be
 * armed, consumed by the next TUN start, run over the helper-hosted connection and then
 * disconnected.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text.Json;
using ZalvoLio.App.Interop;

namespace ZalvoLio.App.Services;

/// <summary>
/// Windows C# implementation of the C core_vpn_service_callbacks vtable.
/// Routes the core's startVpn/stopVpn/isRunning callbacks into WindowsVpnService.
/// Also owns a ferrite.dll proxy engine that the C core can call via startProxyCallback.
/// </summary>
internal sealed class WindowsCoreVpnService : IDisposable
{
    /// <summary>
    /// Fixed loopback port for both Ferrite start paths. It is reported to the native core through
    /// OnGetManagedSocksPort and used as the port for the QA exchange.
    /// </summary>
    internal const int ManagedSocksPort = 10999;
    private const string DefaultProbeUrl = "http://1.1.1.1/cdn-cgi/trace";
    /// <summary>
    /// Used whenever the caller passes a timeout of zero or less.
    /// </summary>
    private const int DefaultProbeTimeoutMs = 5000;
    /// <summary>
    /// Which engine readiness and route steering are bound to. None follows a stop, Vpn is a TUN
    /// connection hosted by the helper, Proxy is the API or host proxy started by this class, and
    /// ConnectedProxy is a user connection in proxy (non-TUN) mode.
    /// </summary>
    private enum RouteEngineTarget { None, Vpn, Proxy, ConnectedProxy }

    /// <summary>
    /// State of the single QA run. Its Cancellation is linked to the caller's token, so either the
    /// caller or this class can end it. Prepared turns true once a VPN start has consumed the
    /// attempt.
    /// </summary>
    sealed class HelperQaAttempt(
        CdnChecksumQaBinding binding,
        CancellationToken cancellationToken,
        DateTimeOffset? connectBeforeUtc) : IDisposable
    {
        internal readonly CdnChecksumQaBinding Binding = binding;
        /// <summary>
        /// Set by PrepareVpnConnection from the leg-pinning step, even when pinning fails, and
        /// reported in the final outcome.
        /// </summary>
        internal CdnChecksumQaLegInventory EligibleLegs;
        /// <summary>
        /// Cancelled by a superseding start or stop, a route change, a dropped connection, a
        /// refused pin or Dispose. Every admission check reads it.
        /// </summary>
        internal readonly CancellationTokenSource Cancellation =
            CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        internal readonly DateTimeOffset? ConnectBeforeUtc = connectBeforeUtc;
        /// <summary>
        /// The _startRequest and _routeRevision values at the moment of preparation. The attempt
        /// counts as current only while both still match.
        /// </summary>
        internal long Request;
        internal long RouteRevision;
        internal bool Prepared;
        /// <summary>
        /// Captured only once the prepared request is the live one. It must stay the same object as
        /// _vpnService.Helper for the attempt to stay current.
        /// </summary>
        internal HelperClient Helper;

        /// <summary>
        /// Only the linked token source is released. The attempt itself is dropped by clearing
        /// _helperQa.
        /// </summary>
        public void Dispose()
        {
            Cancellation.Dispose();
        }
    }

    private readonly WindowsVpnService _vpnService;
    private readonly WindowsSettingsStorage _settings;
    /// <summary>
    /// Native service handle. It stays zero when native callbacks are not registered, and becomes
    /// zero again after Dispose. SetApiProxyReady and the health push skip native calls while it is
    /// zero.
    /// </summary>
    private IntPtr _handle;
    private bool _disposed;
    /// <summary>
    /// A positive value is a running Ferrite proxy engine, and -1 means none. The reuse checks and
    /// RouteEngineReady test for a value above zero.
    /// </summary>
    private long _proxyEngineHandle = -1;
    private readonly object _engineLock = new();
    /// <summary>
    /// The raw config of the running proxy engine, before patching. An incoming config is compared
    /// to it, so an identical request reuses the engine instead of restarting it.
    /// </summary>
    private string _proxyConfig;
    // Cached VLESS outbound JSON per tag, used by ping probes and route steering.
    private Dictionary<string, string> _vlessOutboundJsonByTag = new();
    /// <summary>
    /// True while DrainPending runs. If the drain throws, it stays true, so reuse checks reject the
    /// engine and the next StopProxyFerrite drains again even when no handle is left.
    /// </summary>
    private bool _proxyDrainPending;
    /// <summary>
    /// Generation counter, only ever increased by BeginEngineRequest. Tasks capture its value and
    /// quit when it has moved on.
    /// </summary>
    private long _startRequest;
    private RouteEngineTarget _routeEngineTarget;
    /// <summary>
    /// Increased by every engine request and every route update. A route batch or QA attempt
    /// stamped with an older revision is stale.
    /// </summary>
    private long _routeRevision;
    /// <summary>
    /// The latest route batch not yet applied. A newer batch replaces it instead of queuing behind
    /// it.
    /// </summary>
    private (long Request, long Revision, Dictionary<string, string> Routes, int Hops)? _pendingRoutes;
    /// <summary>
    /// Ensures that at most one ApplyPendingRoutesAsync worker runs at a time.
    /// </summary>
    private bool _routeWorkerRunning;
    private HelperQaAttempt _helperQa;
    /// <summary>
    /// Set when a QA run is accepted and never cleared, so each instance allows one QA run.
    /// </summary>
    private bool _helperQaUsed;
    /// <summary>
    /// Once set, PrepareVpnConnection and IsVpnStartCurrentLocked reject every VPN start that does
    /// not carry the armed QA attempt.
    /// </summary>
    private bool _requireHelperQaAdmission;
    /// <summary>
    /// These three delegates can be injected through the internal constructor. They default to
    /// CdnChecksumQa and the system clock.
    /// </summary>
    private readonly Func<CdnChecksumQaBinding, bool, HelperClient, bool> _verifyHelperQa;
    private readonly Func<int, CancellationToken, Task<CdnChecksumQaResult>> _helperQaExchange;
    private readonly Func<DateTimeOffset> _helperQaUtcNow;
    /// <summary>
    /// Changed only through SetApiProxyReady, which also reports the value to the native core.
    /// </summary>
    internal bool ApiProxyReady { get; private set; }

    /// <summary>
    /// Each delegate passed to native code is pinned here so it is not collected while the core may
    /// still call its function pointer. Dispose frees the handles after the native handle is gone.
    /// </summary>
    private readonly GCHandle _startVpnHandle;
    private readonly GCHandle _stopVpnHandle;
    private readonly GCHandle _isRunningHandle;
    private readonly GCHandle _startProxyHandle;
    private readonly GCHandle _findPortHandle;
    private readonly GCHandle _platformHandle;
    private readonly GCHandle _supportsTunHandle;
    private readonly GCHandle _managedSocksPortHandle;
    private readonly GCHandle _pingOutboundHandle;
    private readonly GCHandle _setVlessRoutesHandle;
    private readonly GCHandle _probeOutboundJsonHandle;

    /// <summary>
    /// Each Log call appends one timestamped line here.
    /// </summary>
    private static readonly string LogPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "ZalvoLioClient", "corevpn.log");
    private static readonly string FerriteLogPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "ZalvoLioClient", "ferrite.log");
    // Geo data directory — ferrite loads geoip.dat/geosite.dat from this path
    private static readonly string GeoAssetDir = Path.Combine(AppContext.BaseDirectory, "data");
    private static readonly string AppDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "ZalvoLioClient");

    public IntPtr Handle => _handle;

    /// <summary>
    /// Public entry point. It always registers the native callbacks and creates the native handle.
    /// </summary>
    public WindowsCoreVpnService(WindowsVpnService vpnService, WindowsSettingsStorage settings)
        : this(vpnService, settings, true)
    {
    }

    /// <summary>
    /// With registerNativeCallbacks false, no delegates are pinned and no native handle is created.
    /// The GCHandle fields stay unallocated, so Dispose skips freeing them, and readiness changes
    /// stay managed-only.
    /// </summary>
    internal WindowsCoreVpnService(
        WindowsVpnService vpnService,
        WindowsSettingsStorage settings,
        bool registerNativeCallbacks,
        Func<CdnChecksumQaBinding, bool, HelperClient, bool> verifyHelperQa = null,
        Func<int, CancellationToken, Task<CdnChecksumQaResult>> helperQaExchange = null,
        Func<DateTimeOffset> helperQaUtcNow = null)
    {
        _vpnService = vpnService;
        _settings = settings;
        // The defaults are used unless a caller injects replacements.
        _verifyHelperQa = verifyHelperQa ?? CdnChecksumQa.VerifyHelperBinding;
        _helperQaExchange = helperQaExchange ?? CdnChecksumQa.RunExchangeAsync;
        _helperQaUtcNow = helperQaUtcNow ?? (() => DateTimeOffset.UtcNow);

        // Push VPN health from C# WindowsVpnService into the C core's health cache
        _vpnService.StateChanged += OnVpnStateChanged;
        // The two handlers are removed in Dispose under _engineLock.
        _vpnService.HealthUpdated += OnVpnHealthUpdated;

        // Persist the UTF-8 platform identifier so the returned pointer stays valid
        // for the lifetime of this service instance.
        _platformPtr = Marshal.StringToCoTaskMemUTF8("windows");

        // The platform string is already allocated at this point, so Dispose frees it even on this
        // path.
        if (!registerNativeCallbacks) return;

        var startDelegate = new SharedNative.StartVpnCallback(OnStartVpn);
        var stopDelegate = new SharedNative.StopVpnCallback(OnStopVpn);
        var isRunningDelegate = new SharedNative.IsRunningCallback(OnIsRunning);
        var startProxyDelegate = new SharedNative.StartProxyCallback(OnStartProxy);
        var findPortDelegate = new SharedNative.FindFreePortCallback(OnFindFreePort);
        var platformDelegate = new SharedNative.DeviceInfoStringCallback(OnGetPlatform);
        var supportsTunDelegate = new SharedNative.IntCallback(OnSupportsTun);
        var getManagedSocksPortDelegate = new SharedNative.IntCallback(OnGetManagedSocksPort);
        var pingOutboundDelegate = new SharedNative.PingOutboundCallback(OnPingOutbound);
        var setVlessRoutesDelegate = new SharedNative.SetVlessRoutesCallback(OnSetVlessRoutes);
        var probeOutboundJsonDelegate = new SharedNative.ProbeOutboundJsonCallback(OnProbeOutboundJson);

        // Keep GC handles alive so delegates are not collected while native holds them.
        _startVpnHandle = GCHandle.Alloc(startDelegate);
        _stopVpnHandle = GCHandle.Alloc(stopDelegate);
        _isRunningHandle = GCHandle.Alloc(isRunningDelegate);
        _startProxyHandle = GCHandle.Alloc(startProxyDelegate);
        _findPortHandle = GCHandle.Alloc(findPortDelegate);
        _platformHandle = GCHandle.Alloc(platformDelegate);
        _supportsTunHandle = GCHandle.Alloc(supportsTunDelegate);
        _managedSocksPortHandle = GCHandle.Alloc(getManagedSocksPortDelegate);
        _pingOutboundHandle = GCHandle.Alloc(pingOutboundDelegate);
        _setVlessRoutesHandle = GCHandle.Alloc(setVlessRoutesDelegate);
        _probeOutboundJsonHandle = GCHandle.Alloc(probeOutboundJsonDelegate);

        // The pointers must be passed in the order that shared_create_core_vpn_service declares. A
        // swapped pair would make the core call the wrong method with the wrong signature.
        _handle = SharedNative.shared_create_core_vpn_service(
            Marshal.GetFunctionPointerForDelegate(startDelegate),
            Marshal.GetFunctionPointerForDelegate(stopDelegate),
            Marshal.GetFunctionPointerForDelegate(isRunningDelegate),
            Marshal.GetFunctionPointerForDelegate(startProxyDelegate),
            Marshal.GetFunctionPointerForDelegate(findPortDelegate),
            Marshal.GetFunctionPointerForDelegate(platformDelegate),
            Marshal.GetFunctionPointerForDelegate(supportsTunDelegate),
            Marshal.GetFunctionPointerForDelegate(getManagedSocksPortDelegate),
            Marshal.GetFunctionPointerForDelegate(pingOutboundDelegate),
            Marshal.GetFunctionPointerForDelegate(setVlessRoutesDelegate),
            Marshal.GetFunctionPointerForDelegate(probeOutboundJsonDelegate));

        if (_handle == IntPtr.Zero)
        {
            // The error is read before Dispose releases the delegates, the platform string and
            // the event subscriptions.
            var error = NativeError.GetLastError() ?? "Failed to create CoreVpnService";
            Dispose();
            throw new NativeInteropException(error);
        }

        Log("Created");
    }

    // ── C callbacks ──────────────────────────────────────────────────────────────

    private void OnStartVpn(IntPtr configPtr, IntPtr emailPtr, int socksPort, IntPtr allLinksJsonPtr)
    {
        // A null config pointer becomes an empty string. The checks run synchronously on the
        // native caller's thread, and only the connect itself is moved to the thread pool.
        var config = Marshal.PtrToStringUTF8(configPtr) ?? "";

        // Extract server IPs for routing exemptions
        var allLinksJson = allLinksJsonPtr != IntPtr.Zero
            ? Marshal.PtrToStringUTF8(allLinksJsonPtr)
            : null;
        var serverIp = ExtractServerIps(allLinksJson);
        // Both settings default to true when unset.
        var bypassLan = _settings.GetBool("bypass_lan", true);
        var tunMode = _settings.GetBool("vpn_tun_mode", true);
        // Resolved once, and only for the proxy path.
        var healthTags = tunMode ? "[]" : FerriteConfigHelper.ExtractUserHealthTags(config);
        // A null result means the start was refused or superseded under the lock. Nothing then
        // runs in the background.
        var startOperation = PrepareVpnConnection(config, serverIp, bypassLan, tunMode, healthTags);
        if (startOperation != null)
            _ = Task.Run(startOperation);
    }

    /// <summary>
    /// Does all admission and bookkeeping under _engineLock. It returns the async connect step, or
    /// null when refused. With an armed, unprepared QA attempt, only a TUN start inside the
    /// admission window is allowed, and the config is rewritten to pin the leg matching the
    /// binding's hash.
    /// </summary>
    private Func<Task> PrepareVpnConnection(string config, string serverIp, bool bypassLan, bool tunMode, string healthTags)
    {
        var (vpnRequest, qa) = (0L, (HelperQaAttempt)null);
        lock (_engineLock)
        {
            // When QA admission is required, only a connection started while the
            // armed QA attempt is still open may proceed.
            if (_requireHelperQaAdmission
                && (_helperQa is not { Prepared: false } || !IsHelperQaAdmissionOpenLocked(_helperQa)))
                return null;
            // In TUN mode the start is dropped when CanStartProxy is false. In proxy mode the
            // returned task disconnects first instead.
            if (tunMode && !_vpnService.CanStartProxy) return null;
            // The QA pin belongs to one prepared VPN start only.
            var attempt = _helperQa is { Prepared: false } ? _helperQa : null;
            if (attempt != null && !attempt.Prepared)
            {
                if (!IsHelperQaAdmissionOpenLocked(attempt) || !tunMode)
                {
                    // A non-TUN start or an expired window retires the QA attempt, so it cannot be
                    // consumed by a later start.
                    attempt.Cancellation.Cancel();
                    return null;
                }
                // Pinning rewrites the config to use only the leg whose hash matches
                // attempt.Binding.LegSha256. Only the rewritten config is used from here on.
                var pinned = CdnChecksumQa.TryPinNormalHelperLeg(
                    config, attempt.Binding.LegSha256, out var pinnedConfig, out _, out var eligibleLegs);
                attempt.EligibleLegs = eligibleLegs;
                if (!pinned)
                {
                    attempt.Cancellation.Cancel();
                    return null;
                }
                config = pinnedConfig;
            }
            // A new start request invalidates pending routes from earlier sessions.
            (vpnRequest, qa) = (BeginEngineRequest(tunMode ? RouteEngineTarget.Vpn : RouteEngineTarget.ConnectedProxy), attempt);
            if (qa is { Prepared: false })
            {
                qa.Request = vpnRequest;
                qa.RouteRevision = _routeRevision;
                qa.Prepared = true;
            }

            // The cache is replaced as a whole, never changed in place, so lock-free readers in
            // ProbeViaFerriteAsync see either the old map or the new one.
            _vlessOutboundJsonByTag = FerriteConfigHelper.ExtractVlessOutbounds(config);

            if (tunMode)
            {
                // In TUN mode the helper hosts the engine. The local proxy engine is stopped and
                // ApiProxyReady is cleared.
                StopProxyFerrite();
            }
        }

        Log($"OnStartVpn tunMode={tunMode} serverIp={serverIp} bypassLan={bypassLan}");
        // The returned task checks IsVpnStartCurrentLocked again before each step, because a stop
        // or another start may run between the steps while locks are released.
        return async () =>
        {
            try
            {
                if (!tunMode)
                {
                    Task disconnect = null;
                    lock (_engineLock)
                    {
                        if (!IsVpnStartCurrentLocked(vpnRequest, qa)) return;
                        // The disconnect is started under the lock but awaited outside it, so the
                        // lock is never held across an await.
                        if (!_vpnService.CanStartProxy) disconnect = _vpnService.DisconnectAsync();
                    }
                    if (disconnect != null) await disconnect;
                }
                Task operation;
                lock (_engineLock)
                {
                    if (!IsVpnStartCurrentLocked(vpnRequest, qa)) return;
                    // Proxy mode gives ConnectProxyAsync callbacks to start the engine, stop it
                    // and read health. The stop callback takes _engineLock itself.
                    operation = tunMode
                        ? _vpnService.ConnectAsync(config, serverIp, bypassLan)
                        : _vpnService.ConnectProxyAsync(
                            () => SpawnProxyFerrite(config),
                            () => { lock (_engineLock) StopProxyFerrite(); },
                            () => FerriteNative.GetConnectionHealth(healthTags));
                }
                await operation;
            }
            catch (Exception ex)
            {
                Log($"ConnectAsync failed: {ex.Message}");
            }
        };
    }

    /// <summary>
    /// A start stays current only if nothing was disposed or superseded, and, when QA admission is
    /// required, only if it carries the attempt. A carried attempt must still be the live
    /// _helperQa, prepared for this exact request and inside its admission window.
    /// </summary>
    private bool IsVpnStartCurrentLocked(
        long request,
        HelperQaAttempt qa) =>
        !_disposed
        && request == _startRequest
        && (!_requireHelperQaAdmission || qa is not null)
        && (qa is null
            || (ReferenceEquals(_helperQa, qa) && qa.Prepared && qa.Request == request
                && IsHelperQaAdmissionOpenLocked(qa)));

    private void OnStopVpn()
    {
        Log("OnStopVpn");
        long request;
        lock (_engineLock)
        {
            // The new request retargets routing to None, clears pending routes and readiness, and
            // makes any start task still running quit at its next check.
            request = BeginEngineRequest(RouteEngineTarget.None);
        }
        _ = Task.Run(async () =>
        {
            try
            {
                Task operation;
                // A later start makes this stop stale, so the disconnect is skipped rather than
                // tearing down the newer connection.
                lock (_engineLock) { if (request != _startRequest || _disposed) return; operation = _vpnService.DisconnectAsync(); }
                await operation;
            }
            catch (Exception ex) { Log($"DisconnectAsync failed: {ex.Message}"); }
        });
    }

    private int OnIsRunning()
    {
        // Returns 1 only in the Connected state. Connecting, Disconnecting and Error all give 0.
        return _vpnService.State == WindowsVpnState.Connected ? 1 : 0;
    }

    private void OnStartProxy(IntPtr configPtr, int socksPort, IntPtr allLinksJsonPtr)
    {
        // A null config pointer becomes an empty string before the reuse comparison.
        var config = Marshal.PtrToStringUTF8(configPtr) ?? "";

        long request;
        lock (_engineLock)
        {
            // A user VPN or connected proxy owns the engine, so a host proxy request is ignored
            // while either is the target.
            if (_disposed || _routeEngineTarget is RouteEngineTarget.Vpn or RouteEngineTarget.ConnectedProxy) return;

            // An identical, already running proxy engine is reused as is.
            if (_vpnService.CanStartProxy && _proxyEngineHandle > 0 && !_proxyDrainPending
                && _proxyConfig == config)
            {
                // The reuse path does not bump _startRequest, so route steering and pending work
                // for the running engine stay valid.
                SetApiProxyReady(true);
                return;
            }
            request = BeginEngineRequest(RouteEngineTarget.Proxy);
        }

        // Fire and forget. The task's boolean result is not observed here.
        _ = StartHostProxyAsync(config, request);
    }

    /// <summary>
    /// Starts the typed local proxy control/monitor plane and verifies that it is
    /// still the current request once it reports readiness.
    /// </summary>
    internal async Task StartApiBootstrapAsync(string config)
    {
        // The cache is cleared and readiness is checked again after start, because a stop, a user
        // connection or Dispose can bump _startRequest while the engine starts. Each failure
        // surfaces as an exception.
        long request;
        lock (_engineLock)
        {
            if (_disposed) throw new ObjectDisposedException(nameof(WindowsCoreVpnService));
            request = BeginEngineRequest(RouteEngineTarget.Proxy);
            _vlessOutboundJsonByTag = new();
        }

        // CanStartProxy false means the VPN service must be disconnected before a local proxy may
        // run.
        if (!_vpnService.CanStartProxy)
            await _vpnService.DisconnectAsync().ConfigureAwait(false);

        if (!await StartHostProxyAsync(config, request).ConfigureAwait(false))
            throw new InvalidOperationException("The local API connection could not start. Retry after network recovery.");

        lock (_engineLock)
        {
            if (_disposed || request != _startRequest || !ApiProxyReady)
                throw new InvalidOperationException("The local API connection changed during startup. Retry.");
        }
    }

    /// <summary>
    /// Returns true when an identical engine is reused or a new one starts, and false when the
    /// request is superseded, starting is still not allowed, or the start throws. Its first and
    /// second lock blocks bracket the await of the disconnect.
    /// </summary>
    private Task<bool> StartHostProxyAsync(string config, long request) => Task.Run(async () =>
    {
        try
        {
            Task disconnect = null;
            lock (_engineLock)
            {
                if (_disposed || request != _startRequest) return false;
                if (!_vpnService.CanStartProxy) disconnect = _vpnService.DisconnectAsync();
            }
            if (disconnect is not null) await disconnect.ConfigureAwait(false);

            // Identical finished bootstraps are idempotent, while any changed
            // config replaces the listener engine.
            lock (_engineLock)
            {
                // Checked again after the await, because another request or state change may have
                // happened while the lock was released.
                if (_disposed || request != _startRequest || !_vpnService.CanStartProxy) return false;
                if (_proxyEngineHandle > 0 && !_proxyDrainPending && _proxyConfig == config)
                {
                    SetApiProxyReady(true);
                    return true;
                }
                // Runs under _engineLock, as SpawnProxyFerrite requires.
                return SpawnProxyFerrite(config);
            }
        }
        catch
        {
            // Exceptions from SpawnProxyFerrite or the disconnect end here and turn into a false
            // result.
            Log("The local API proxy could not start; readiness remains unavailable.");
            return false;
        }
    });

    /// <summary>
    /// Must be called under _engineLock or before the native handle exists. A nonzero native return
    /// throws, and the exception reaches whichever caller changed the state.
    /// </summary>
    private void SetApiProxyReady(bool ready)
    {
        ApiProxyReady = ready;
        if (_handle != IntPtr.Zero)
        {
            if (SharedNative.shared_set_api_proxy_ready(_handle, ready ? 1 : 0) != 0)
                throw new NativeInteropException("The local API readiness update failed.");
        }
    }

    /// <summary>
    /// Starts a proxy-only Ferrite engine on localhost on the managed SOCKS port.
    /// Must be called under _engineLock. Returns true on success.
    /// </summary>
    private bool SpawnProxyFerrite(string config)
    {
        // Stop and drain any previous proxy engine first (caller is in a synchronous callback)
        StopProxyFerrite();

        // The previous engine has been stopped and drained before this point, so a failed start
        // leaves no engine and readiness cleared.
        try
        {
            Directory.CreateDirectory(AppDir);
            // Stdout log paths are patched first, then the geo asset directory is injected into
            // the result. The cache below is read from this patched form.
            var patchedConfig = FerriteConfigHelper.InjectGeoAssetDir(
                FerriteConfigHelper.PatchStdoutLogPaths(config), GeoAssetDir);
            _vlessOutboundJsonByTag = FerriteConfigHelper.ExtractVlessOutbounds(patchedConfig);
            // The flag brackets the drain. If DrainPending throws, the flag stays set and the next
            // StopProxyFerrite drains again.
            _proxyDrainPending = true;
            FerriteNative.DrainPending();
            _proxyDrainPending = false;
            // A Proxy target (API bootstrap or host proxy) starts the API variant. ConnectedProxy,
            // reached through ConnectProxyAsync, starts the plain proxy.
            var api = _routeEngineTarget == RouteEngineTarget.Proxy;
            var handle = api
                ? FerriteNative.StartApiProxyJson(patchedConfig, ManagedSocksPort, FerriteLogPath)
                : FerriteNative.StartProxyJson(patchedConfig, ManagedSocksPort, FerriteLogPath);
            // A handle of zero or less means the start failed. _proxyEngineHandle then stays -1
            // from the earlier stop.
            if (handle <= 0)
            {
                Log($"OnStartProxy: ferrite startProxyJson failed (handle={handle})");
                return false;
            }

            _proxyEngineHandle = handle;
            // The raw config is stored, not patchedConfig, so later requests compare like with
            // like.
            _proxyConfig = config;
            // Publish readiness only after the engine started.
            SetApiProxyReady(true);
            // Route batches queued while no engine was ready can now be applied.
            FlushPendingRoutes();
            Log($"OnStartProxy: ferrite proxy engine started on 127.0.0.1:{ManagedSocksPort} (handle={handle})");
            return true;
        }
        catch (Exception ex)
        {
            Log($"OnStartProxy: start failed: {ex.Message}");
            // The exception is rethrown after logging. StartHostProxyAsync turns it into a false
            // result.
            throw;
        }
    }

    /// <summary>
    /// Stops and drains the proxy ferrite engine. Caller must hold _engineLock
    /// or be in a non-concurrent context.
    /// </summary>
    private void StopProxyFerrite()
    {
        // Readiness and the stored config are cleared first, even when no engine is running.
        SetApiProxyReady(false);
        _proxyConfig = null;
        // The drain is skipped only when there is neither a handle nor an earlier drain left
        // unfinished.
        if (_proxyEngineHandle <= 0 && !_proxyDrainPending) return;
        if (_proxyEngineHandle > 0) { Log($"Stopping proxy ferrite engine (handle={_proxyEngineHandle})"); FerriteNative.Stop(_proxyEngineHandle); }
        _proxyDrainPending = true;
        FerriteNative.DrainPending();
        _proxyDrainPending = false;
        // Reset last, so a throw from Stop or DrainPending leaves the handle set for the next
        // attempt.
        _proxyEngineHandle = -1;
    }

    /// <summary>
    /// Binding to port 0 lets the OS pick a free loopback port. The listener is closed again at
    /// once, and basePort is returned only if the socket operations throw.
    /// </summary>
    private int OnFindFreePort(int basePort)
    {
        // Try to find a free port; fall back to basePort on failure
        try
        {
            var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            listener.Start();
            var port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
        catch
        {
            return basePort;
        }
    }

    // Must persist for the lifetime of _handle — the returned pointer is the
    // same for every call. Freed in Dispose().
    private readonly IntPtr _platformPtr;

    private IntPtr OnGetPlatform()
    {
        // The same unmanaged pointer is returned on every call. The core must not free it, because
        // Dispose frees it.
        return _platformPtr;
    }

    /// <summary>Real VLESS latency: returns round-trip ms through VLESS, or -1.</summary>
    private long OnProbeOutboundJson(IntPtr outboundJsonPtr, IntPtr urlPtr, int timeoutMs)
    {
        // Unlike OnPingOutbound, this takes the outbound JSON directly, so it needs no cached tag.
        var outboundJson = Marshal.PtrToStringUTF8(outboundJsonPtr) ?? "";
        var url = Marshal.PtrToStringUTF8(urlPtr) ?? "";
        if (string.IsNullOrEmpty(outboundJson)) return -1;

        var probeUrl = !string.IsNullOrEmpty(url) && url.StartsWith("http://", StringComparison.Ordinal)
            ? url : DefaultProbeUrl;
        var timeout = timeoutMs > 0 ? timeoutMs : DefaultProbeTimeoutMs;

        try
        {
            // When the helper hosts the engine, the probe goes over its pipe. Otherwise it runs
            // against the in-process Ferrite engine.
            if (_vpnService.IsHelperHostingEngine)
            {
                var helper = _vpnService.Helper;
                if (helper == null) return -1;
                // Blocks the native caller's thread until the helper answers or the probe times
                // out.
                var helperMs = helper.SendProbeAsync(outboundJson, probeUrl, timeout)
                                     .GetAwaiter().GetResult();
                // Fractional milliseconds are rounded, so 42.6 becomes 43. Any negative result
                // maps to -1.
                return helperMs >= 0 ? (long)Math.Round(helperMs) : -1;
            }
            var ms = FerriteNative.ProbeOutbound(outboundJson, probeUrl, timeout);
            return ms >= 0 ? (long)Math.Round(ms) : -1;
        }
        catch (Exception ex)
        {
            Log($"OnProbeOutboundJson failed: {ex.Message}");
            return -1;
        }
    }

    /// <summary>
    /// Returns latency in milliseconds, or -1 on any failure, including exceptions from the probe.
    /// </summary>
    private long OnPingOutbound(IntPtr tagPtr, IntPtr urlPtr, int timeoutMs, int apiPort)
    {
        var tag = Marshal.PtrToStringUTF8(tagPtr) ?? "";
        var url = Marshal.PtrToStringUTF8(urlPtr) ?? "";
        Log($"OnPingOutbound tag={tag} url={url} timeout={timeoutMs}");
        try
        {
            // Blocks the native caller's thread on the async probe.
            var result = ProbeViaFerriteAsync(tag, url, timeoutMs).GetAwaiter().GetResult();
            Log($"OnPingOutbound tag={tag} result={result}ms");
            return result;
        }
        catch (Exception ex) { Log($"OnPingOutbound({tag}) failed: {ex.Message}"); return -1; }
    }

    /// <summary>
    /// Probe a VLESS outbound's latency. Prefers the cached VLESS outbound JSON sourced from
    /// whichever engine currently hosts the live listener:
    ///   - VPN mode: the helper hosts it, so the probe MUST be submitted over the helper's
    ///     typed probe endpoint.
    ///   - Connected proxy mode: the UI process hosts it, so the probe runs in-process
    ///     against the proxy engine.
    /// Falls back to a cached tag-based latency only when no outbound JSON is cached at all.
    /// </summary>
    private async Task<long> ProbeViaFerriteAsync(string outboundTag, string url, int timeoutMs)
    {
        // The same URL and timeout defaults as OnProbeOutboundJson apply here.
        var probeUrl = !string.IsNullOrEmpty(url) && url.StartsWith("http://", StringComparison.Ordinal)
            ? url
            : DefaultProbeUrl;
        var timeout = timeoutMs > 0 ? timeoutMs : DefaultProbeTimeoutMs;

        // The dictionary is read without _engineLock. It is only ever replaced wholesale, never
        // changed in place.
        _vlessOutboundJsonByTag.TryGetValue(outboundTag, out var outboundJson);

        // IsHelperHostingEngine is read without the lock, so the branch reflects the state at call
        // time.
        if (_vpnService.IsHelperHostingEngine)
        {
            // The helper hosts the engine: latency MUST come from the helper pipe.
            if (outboundJson == null)
            {
                Log($"OnPingOutbound({outboundTag}): no cached outbound JSON and Helper hosts the engine — cannot probe");
                return -1;
            }
            var helper = _vpnService.Helper;
            if (helper == null) return -1;
            var helperMs = await helper.SendProbeAsync(outboundJson, probeUrl, timeout);
            return helperMs >= 0 ? (long)Math.Round(helperMs) : -1;
        }

        // UI process hosts the engine (proxy mode): probe in-process.
        if (outboundJson != null)
        {
            var ms = FerriteNative.ProbeOutbound(outboundJson, probeUrl, timeout);
            return ms >= 0 ? (long)Math.Round(ms) : -1;
        }

        // Last resort: cached tag-based latency.
        var cachedMs = FerriteNative.GetOutboundLatency(outboundTag);
        return cachedMs >= 0 ? cachedMs : -1;
    }

    /// <summary>
    /// Must be called before any QA attempt or user connection has started. After that, every VPN
    /// start must carry the armed attempt, and RunCdnHelperQaAsync requires a deadline.
    /// </summary>
    internal void RequireCdnHelperQaAdmission()
    {
        lock (_engineLock)
        {
            if (_disposed || _helperQaUsed || _helperQa != null
                || _routeEngineTarget is RouteEngineTarget.Vpn or RouteEngineTarget.ConnectedProxy)
                throw new InvalidOperationException(
                    "The QA connection must be selected before a user connection starts.");
            _requireHelperQaAdmission = true;
        }
    }

    /// <summary>
    /// The window is open while the attempt is not cancelled and, if a deadline exists, the
    /// injected clock is before it. A deadline of 12:00:05Z is open at 12:00:04Z and closed from
    /// 12:00:05Z on.
    /// </summary>
    private bool IsHelperQaAdmissionOpenLocked(HelperQaAttempt attempt) =>
        !attempt.Cancellation.IsCancellationRequested
            && (attempt.ConnectBeforeUtc is not { } deadline
                || _helperQaUtcNow() < deadline);

    internal bool IsCdnHelperQaArmed(CdnChecksumQaBinding binding)
    {
        // True only for an attempt still waiting for a VPN start. Once PrepareVpnConnection marks
        // it Prepared, this returns false.
        lock (_engineLock)
            return !_disposed && _helperQa is { Prepared: false } attempt
                && attempt.Binding == binding && IsHelperQaAdmissionOpenLocked(attempt);
    }

    /// <summary>
    /// Runs the one-shot CDN checksum QA exchange through the helper-hosted
    /// connection, then disconnects the owned helper and reports the outcome.
    /// </summary>
    internal async Task<CdnChecksumQaOutcome> RunCdnHelperQaAsync(
        CdnChecksumQaBinding binding,
        CancellationToken cancellationToken,
        DateTimeOffset? connectBeforeUtc = null)
    {
        // Arms an attempt under the lock, then polls until a TUN start has prepared it and the
        // helper connection is live. It verifies the binding, runs the exchange over the managed
        // SOCKS port, and always disconnects the captured helper before reporting. The refused
        // outcome leaves _helperQaUsed untouched.
        HelperQaAttempt attempt;
        lock (_engineLock)
        {
            // Beyond state checks, an explicit deadline must use offset zero (UTC) and lie in the
            // future. The binding is verified without a helper first.
            if (_disposed || _helperQaUsed || _helperQa != null
                || !_vpnService.CanStartProxy
                || _routeEngineTarget is RouteEngineTarget.Vpn or RouteEngineTarget.ConnectedProxy
                || _requireHelperQaAdmission && connectBeforeUtc is null
                || connectBeforeUtc is { } explicitDeadline && (explicitDeadline.Offset
                    != TimeSpan.Zero || explicitDeadline <= _helperQaUtcNow())
                || cancellationToken.IsCancellationRequested
                || !_verifyHelperQa(binding, false, null))
                return CdnChecksumQaOutcome.Refused();
            // Set before any waiting, so a second call is refused even if this run fails or is
            // cancelled.
            _helperQaUsed = true;
            attempt = new HelperQaAttempt(binding, cancellationToken, connectBeforeUtc);
            _helperQa = attempt;
        }
        var stopwatch = Stopwatch.StartNew();
        var nextAbsenceProgress = TimeSpan.Zero;
        CdnChecksumQaResult exchange = null;
        bool exchangeOk = false, disconnectOk = false, postDisconnectOk = false;
        try
        {
            // Loops every 100 ms until IsHelperQaCurrentLocked holds. It leaves through
            // cancellation or once the attempt stops being the live _helperQa.
            while (true)
            {
                var observed = attempt.Cancellation.Token;
                observed.ThrowIfCancellationRequested();
                bool current;
                lock (_engineLock)
                {
                    if (_disposed || !ReferenceEquals(_helperQa, attempt))
                        throw new OperationCanceledException();
                    // The helper is captured once, only after this attempt's request is the live
                    // one, so a helper from an earlier connection is never used.
                    if (attempt.Prepared && attempt.Request == _startRequest && attempt.Helper == null)
                        attempt.Helper = _vpnService.Helper;
                    current = IsHelperQaCurrentLocked(attempt);
                }
                if (current) break;
                await Task.Delay(100, attempt.Cancellation.Token).ConfigureAwait(false);
                // A progress line is written at most once every 30 seconds of waiting.
                if (stopwatch.Elapsed - nextAbsenceProgress >= TimeSpan.FromSeconds(30))
                {
                    nextAbsenceProgress = stopwatch.Elapsed;
                    Console.WriteLine("QA CDN integrity diagnostic: waiting for the owned normal helper connection; no diagnostic traffic.");
                }
            }
            // The binding is verified again against the captured helper. A mismatch throws and is
            // swallowed below, leaving exchangeOk false.
            if (!_verifyHelperQa(binding, true, attempt.Helper))
                throw new InvalidOperationException();
            exchange = await _helperQaExchange(ManagedSocksPort, attempt.Cancellation.Token)
                .ConfigureAwait(false);
            // Rechecked after the exchange, because a route change or drop during it cancels or
            // supersedes the attempt.
            lock (_engineLock)
                exchangeOk = IsHelperQaCurrentLocked(attempt) && !attempt.Cancellation.IsCancellationRequested
                        && _verifyHelperQa(binding, true, attempt.Helper);
        }
        catch (OperationCanceledException) { }
        catch { }
        finally
        {
            // Owned cleanup runs once even after cancellation.
            lock (_engineLock)
                if (attempt.Prepared && attempt.Request == _startRequest && attempt.Helper == null)
                    attempt.Helper = _vpnService.Helper;
            // The helper may still be captured here if the attempt was prepared but the loop ended
            // early. Without a captured helper, no disconnect is attempted and both disconnect
            // flags stay false.
            var stableHelper = attempt.Helper;
            if (stableHelper is not null)
            {
                try
                {
                    Console.WriteLine("QA CDN integrity diagnostic: restoring the owned helper connection; completion requires its acknowledgement.");
                    // The disconnect gets its own 10-second deadline, independent of the caller's
                    // cancellation, so cleanup still runs after cancel.
                    using var disconnectDeadline = new CancellationTokenSource(TimeSpan.FromSeconds(10));
                    disconnectOk = await _vpnService
                        .DisconnectOwnedHelperAsync(stableHelper, disconnectDeadline.Token)
                        .ConfigureAwait(false);
                    // After the disconnect succeeds, the binding must verify again without an
                    // active exchange.
                    postDisconnectOk = disconnectOk && _verifyHelperQa(binding, false, stableHelper);
                }
                catch { }
            }
            lock (_engineLock)
            {
                // exchangeOk also fails if the request or route revision moved at any point before
                // cleanup finished.
                exchangeOk = exchangeOk && !_disposed && ReferenceEquals(_helperQa, attempt)
                    && attempt.Request == _startRequest
                    && attempt.RouteRevision == _routeRevision;
                // Release the one-shot authority before returning control.
                if (ReferenceEquals(_helperQa, attempt))
                {
                    // Only release the route target when this attempt is the one
                    // that advanced startRequest to its own request value.
                    if (attempt.Prepared && attempt.Request == _startRequest)
                        BeginEngineRequest(RouteEngineTarget.None);
                    // _helperQa is cleared while _helperQaUsed stays set, so no second attempt can
                    // be armed.
                    _helperQa = null;
                }
            }
            attempt.Dispose();
        }
        // Passed is reported only when every stage succeeded, the caller did not cancel, and the
        // exchange reported Passed.
        return new CdnChecksumQaOutcome(exchange,
            exchangeOk,
            disconnectOk,
            postDisconnectOk,
            stopwatch.ElapsedMilliseconds,
            exchangeOk && disconnectOk && postDisconnectOk
                && !cancellationToken.IsCancellationRequested
                && exchange?.Status == CdnChecksumQaStatus.Passed,
            attempt.EligibleLegs);
    }

    /// <summary>
    /// Current means this attempt owns the live TUN request with no route work running or pending.
    /// The captured helper must be the service's present helper, hosting the engine, in the
    /// Connected state.
    /// </summary>
    private bool IsHelperQaCurrentLocked(HelperQaAttempt attempt) =>
        !_disposed && ReferenceEquals(_helperQa, attempt) && attempt.Prepared
            && attempt.Request == _startRequest && attempt.RouteRevision == _routeRevision
            && _routeEngineTarget == RouteEngineTarget.Vpn && !_routeWorkerRunning
            && _pendingRoutes == null && attempt.Helper != null
            && ReferenceEquals(attempt.Helper, _vpnService.Helper)
            && _vpnService.IsHelperHostingEngine
            && _vpnService.State == WindowsVpnState.Connected;

    // ── Cross-engine VLESS hop steering ────────────────────────────────────

    private void OnSetVlessRoutes(IntPtr routesJsonPtr, int apiPort, int hops)
    {
        // Expects a JSON object mapping outbound tag to country. Invalid, empty or null-valued
        // JSON is ignored before taking the lock.
        var json = Marshal.PtrToStringUTF8(routesJsonPtr);
        if (string.IsNullOrEmpty(json)) return;
        Dictionary<string, string> routes;
        try { routes = JsonSerializer.Deserialize<Dictionary<string, string>>(json); }
        catch (Exception ex) { Log($"OnSetVlessRoutes: bad routes JSON: {ex.Message}"); return; }
        if (routes == null || routes.Count == 0) return;

        lock (_engineLock)
        {
            if (_disposed) return;
            // A route change invalidates a prepared QA attempt.
            if (_helperQa is { Prepared: true } pendingQa)
                pendingQa.Cancellation.Cancel();
            // The batch is stamped with the current start request and a new revision. It replaces
            // any older pending batch, and the revision bump makes an in-flight older batch stale.
            _pendingRoutes = (_startRequest, ++_routeRevision, routes, hops);
            FlushPendingRoutes();
        }
    }

    /// <summary>
    /// Must be called under _engineLock. For example, with _startRequest at 4 it returns 5, and
    /// every task still holding 4 quits at its next check. Readiness is cleared even when the new
    /// target is the same as the old one.
    /// </summary>
    private long BeginEngineRequest(RouteEngineTarget target = RouteEngineTarget.None)
    {
        // A superseding start/stop withdraws a prepared QA attempt.
        if (_helperQa is { Prepared: true } preparedAttempt)
            preparedAttempt.Cancellation.Cancel();
        // This can throw if the native readiness update fails, and then the counters are not
        // advanced.
        SetApiProxyReady(false);
        _routeEngineTarget = target;
        _pendingRoutes = null;
        _routeRevision++;
        return ++_startRequest;
    }

    private void OnVpnHealthUpdated(int health, bool verifying)
    {
        lock (_engineLock)
        {
            if (_disposed || _handle == IntPtr.Zero) return;
            // Pushed under the lock so Dispose cannot release the handle between the check and the
            // call.
            SharedNative.shared_push_vpn_health(_handle, health, verifying ? 1 : 0);
        }
    }

    private void OnVpnStateChanged(WindowsVpnState state)
    {
        lock (_engineLock)
        {
            if (_disposed) return;
            // A dropped helper connection retires a prepared QA attempt.
            if (state is WindowsVpnState.Disconnected or WindowsVpnState.Disconnecting
                or WindowsVpnState.Error
                && _helperQa is { Prepared: true } prepared)
                prepared.Cancellation.Cancel();
            // On a VPN target, readiness follows the helper-hosted connection. The helper must
            // host the engine, so a transient bootstrap listener does not count.
            if (_routeEngineTarget == RouteEngineTarget.Vpn)
                // A transient bootstrap listener is not healthy.
                SetApiProxyReady(state == WindowsVpnState.Connected && _vpnService.IsHelperHostingEngine);
            else if (state != WindowsVpnState.Connected && _routeEngineTarget != RouteEngineTarget.Proxy)
                SetApiProxyReady(false);
            // Route batches that waited for the helper connection are applied once it is
            // Connected.
            if (state == WindowsVpnState.Connected)
                FlushPendingRoutes();
        }
    }

    /// <summary>
    /// Decides whether queued routes can be applied now. The Vpn target needs a Connected,
    /// helper-hosted connection, and the proxy targets need a running local engine.
    /// </summary>
    private bool RouteEngineReady => _routeEngineTarget switch
    {
        RouteEngineTarget.Vpn => _vpnService.State == WindowsVpnState.Connected
                                 && _vpnService.IsHelperHostingEngine,
        RouteEngineTarget.Proxy or RouteEngineTarget.ConnectedProxy => _proxyEngineHandle > 0,
        _ => false,
    };

    /// <summary>
    /// Must be called under _engineLock. It starts the worker only when a batch is pending, no
    /// worker runs and the target engine is ready.
    /// </summary>
    private void FlushPendingRoutes()
    {
        if (_disposed || _routeWorkerRunning || _pendingRoutes is not { } pending) return;
        if (!RouteEngineReady) return;
        _routeWorkerRunning = true;
        _ = Task.Run(ApplyPendingRoutesAsync);
    }

    /// <summary>
    /// Takes batches one at a time under the lock and applies each tag. Helper submissions are
    /// awaited outside the lock. It loops until no batch is pending or the engine is no longer
    /// ready.
    /// </summary>
    private async Task ApplyPendingRoutesAsync()
    {
        try
        {
            while (true)
            {
                (long Request, long Revision, Dictionary<string, string> Routes, int Hops)? batch;
                lock (_engineLock)
                {
                    // Taking the batch clears _pendingRoutes, so a batch queued meanwhile is
                    // picked up on the next pass.
                    if (_disposed || _pendingRoutes is not { } pending || !RouteEngineReady) return;
                    batch = pending;
                    _pendingRoutes = null;
                }
                foreach (var (tag, rawCountry) in batch.Value.Routes)
                {
                    Task submit = null;
                    // A null country becomes "", and countries are sent in lower case, so "DE" is
                    // sent as "de".
                    var country = (rawCountry ?? "").ToLowerInvariant();
                    try
                    {
                        lock (_engineLock)
                        {
                            // A newer request or revision abandons this batch. The outer loop then
                            // picks up the newer one.
                            if (_disposed || batch.Value.Request != _startRequest
                                || batch.Value.Revision != _routeRevision) break;
                            // Tags missing from the current VLESS outbound cache are skipped.
                            if (!_vlessOutboundJsonByTag.ContainsKey(tag)) continue;
                            if (_routeEngineTarget == RouteEngineTarget.Vpn
                                && _vpnService.State == WindowsVpnState.Connected
                                && _vpnService.IsHelperHostingEngine
                                && _vpnService.Helper is { } helper)
                                submit = helper.SendSetRouteAsync(tag, country, batch.Value.Hops);
                            else if (_routeEngineTarget is RouteEngineTarget.Proxy or RouteEngineTarget.ConnectedProxy
                                     && _proxyEngineHandle > 0)
                                LogSetRouteResult(tag, country,
                                    FerriteNative.SetRoute(tag, country, batch.Value.Hops));
                            else
                            {
                                // The revision check just passed, so no newer batch exists and
                                // putting this one back loses nothing. Tags already applied from
                                // it will be sent again.
                                _pendingRoutes = batch;
                                return;
                            }
                        }
                        // Each helper submission is awaited before the next tag, so tags go out in
                        // dictionary order, one at a time.
                        if (submit != null) { await submit.ConfigureAwait(false); Log($"OnSetVlessRoutes: submitted setRoute({tag}, {country}, hops={batch.Value.Hops}) to helper"); }
                    }
                    catch (Exception ex) { Log($"OnSetVlessRoutes({tag}) failed: {ex.Message}"); }
                }
            }
        }
        finally
        {
            // Clearing the flag and flushing in one locked step picks up any batch queued after
            // the loop's last check.
            lock (_engineLock) { _routeWorkerRunning = false; FlushPendingRoutes(); }
        }
    }

    private void LogSetRouteResult(string tag, string country, int rc)
    {
        switch (rc)
        {
            case 0: Log($"setRoute({tag}, {country}): applied"); break;
            // This return code comes from FerriteNative.SetRoute. Every other nonzero code goes to
            // the default branch.
            case FerriteNative.SetRouteNonVless: Log($"setRoute({tag}, {country}): outbound is non-VLESS, route addon not applicable"); break;
            default: Log($"setRoute({tag}, {country}): failed (rc={rc} — engine not running or tag missing)"); break;
        }
    }

    /// <summary>
    /// The native core always gets 1 from this callback.
    /// </summary>
    private int OnSupportsTun() => 1; // Windows always supports TUN

    private int OnGetManagedSocksPort() => ManagedSocksPort;

    /// <summary>
    /// Extracts server host IPs from a JSON object mapping link tags to URIs.
    /// Returns only hosts that are valid IP literals, or "0.0.0.0" when there are none.
    /// </summary>
    private static string ExtractServerIps(string allLinksJson)
    {
        if (string.IsNullOrEmpty(allLinksJson)) return "0.0.0.0";

        try
        {
            var links = JsonSerializer.Deserialize<Dictionary<string, string>>(allLinksJson);
            if (links == null) return "0.0.0.0";

            var ips = new HashSet<string>(StringComparer.Ordinal);
            foreach (var uri in links.Values)
            {
                if (Uri.TryCreate(uri, UriKind.Absolute, out var parsed) &&
                    System.Net.IPAddress.TryParse(parsed.DnsSafeHost, out var address))
                    ips.Add(address.ToString());
            }

            return ips.Count == 0 ? "0.0.0.0" : string.Join(',', ips);
        }
        catch
        {
            return "0.0.0.0";
        }
    }

    private static void Log(string msg)
    {
        // Local time, hours to seconds only. Write failures are ignored so logging never breaks a
        // callback.
        try { File.AppendAllText(LogPath, $"{DateTime.Now:HH:mm:ss} {msg}\n"); } catch { }
    }

    // ── Disposable ───────────────────────────────────────────────────────────────

    public void Dispose()
    {
        // A second call returns at once. The flag is set before taking the lock, so any locked
        // callback that starts afterwards sees it and returns.
        if (_disposed) return;
        _disposed = true;
        lock (_engineLock)
        {
            // Cancels the QA attempt whether or not it is prepared, because BeginEngineRequest
            // alone only cancels prepared attempts.
            _helperQa?.Cancellation.Cancel();
            // Clear pending routes and any proxy-hosted engine.
            BeginEngineRequest();
            // Unsubscribed under the lock, so no handler runs against a half-disposed instance
            // once the lock is released.
            _vpnService.StateChanged -= OnVpnStateChanged;
            _vpnService.HealthUpdated -= OnVpnHealthUpdated;
            StopProxyFerrite();
        }

        // The native handle is disposed before the delegates are unpinned, so the core is torn
        // down before its function pointers lose their targets.
        if (_handle != IntPtr.Zero)
        {
            SharedNative.shared_dispose_handle(_handle);
            _handle = IntPtr.Zero;
        }

        // Handles are freed only when allocated. On the path without native callbacks none were
        // allocated.
        if (_startVpnHandle.IsAllocated) _startVpnHandle.Free();
        if (_stopVpnHandle.IsAllocated) _stopVpnHandle.Free();
        if (_isRunningHandle.IsAllocated) _isRunningHandle.Free();
        if (_startProxyHandle.IsAllocated) _startProxyHandle.Free();
        if (_findPortHandle.IsAllocated) _findPortHandle.Free();
        if (_platformHandle.IsAllocated) _platformHandle.Free();
        if (_supportsTunHandle.IsAllocated) _supportsTunHandle.Free();
        if (_managedSocksPortHandle.IsAllocated) _managedSocksPortHandle.Free();
        if (_pingOutboundHandle.IsAllocated) _pingOutboundHandle.Free();
        if (_setVlessRoutesHandle.IsAllocated) _setVlessRoutesHandle.Free();
        if (_probeOutboundJsonHandle.IsAllocated) _probeOutboundJsonHandle.Free();
        // Freed last, after the native handle that could return this pointer is gone.
        Marshal.FreeCoTaskMem(_platformPtr);
    }
}
