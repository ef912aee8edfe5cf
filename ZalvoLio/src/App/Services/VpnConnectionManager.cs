using System.IO;
using System.Net;
using System.Net.Sockets;
using ZalvoLio.App.Interop;

namespace ZalvoLio.App.Services;

/// <summary>
/// Manages the full VPN lifecycle. The ferrite engine runs in-process via the
/// native ferrite DLL and creates the wintun adapter; this class pins the proxy
/// server outside the tunnel, configures the TUN interface and installs the
/// tunnel routes. Every route change is journaled so it can be rolled back.
///
/// ARCHITECTURAL NOTES:
///  - Routes are bound to an interface index.
///  - A /32 route pins the proxy server outside the TUN so dial traffic doesn't
///    loop back into the tunnel.
///  - /1 decomposition (0.0.0.0/1 + 128.0.0.0/1) overrides the system default
///    route without destroying it, the standard technique for full-tunnel VPNs.
/// </summary>
internal sealed class VpnConnectionManager : IDisposable
{
    /// <summary>
    /// Must match the adapter name the engine creates; both the adapter lookup and the
    /// physical-gateway lookup filter by this string.
    /// </summary>
    internal const string TunAdapterName = "VLESS.io VPN";
    internal const string TunAddress = "10.255.0.2";
    private const string TunGateway = "10.255.0.1";
    internal const int TunPrefixLength = 24;
    private const int VpnMtu = 1500;
    private static readonly string LogPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "ZalvoLioClient", "vpn.log");
    private static readonly string FerriteLogPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "ZalvoLioClient", "ferrite.log");
    private static readonly string GeoAssetDir = Path.Combine(AppContext.BaseDirectory, "data");

    /// <summary>
    /// -1 means no engine; only a positive handle counts as running, per IsEngineAlive and
    /// StopEngine.
    /// </summary>
    private long _engineHandle = -1;  // set on the ferrite startTun* success path
    private NetworkStateJournal<RouteRecoveryState>? _recovery;
    private int _physicalIfIndex;  // captured at Connect time
    /// <summary>
    /// Null when no physical IPv6 gateway was found; PinServerRoute then rejects IPv6 server
    /// addresses.
    /// </summary>
    private (WindowsIpHelper.AdapterInfo Adapter, string Gateway)? _physicalIpv6Gateway;
    private string _serverIp = "";
    private string _physicalGateway = "";
    private bool _disposed;

    // ── Public state ──

    public VpnConnectionState State { get; private set; } = VpnConnectionState.Disconnected;
    public event Action<VpnConnectionState> StateChanged;
    public event Action<string> LogMessage;

    // ── Engine & routing ──

    public bool IsEngineAlive => _engineHandle > 0;

    /// <summary>Physical NIC interface index (captured at Connect, used by kill-switch).</summary>
    public int PhysicalInterfaceIndex => _physicalIfIndex;

    /// <summary>Physical IPv6 interface index (captured at Connect, used by kill-switch).</summary>
    public int? PhysicalIpv6InterfaceIndex =>
        _physicalIpv6Gateway is (var adapter, _) ? adapter.Index : null;

    // ────────────────────────────────────────────────────────────────
    // CONNECT — STAGED

    public async Task ConnectAsync(string configJson, string serverIp)
    {
        // Only a fully disconnected manager may connect; a previous Error state has to be cleared
        // through DisconnectAsync first.
        if (State != VpnConnectionState.Disconnected)
            throw new InvalidOperationException($"Cannot connect in state {State}");

        _serverIp = serverIp;
        SetState(VpnConnectionState.Connecting);

        try
        {
            // Step 0: Capture physical NIC info
            var (physIfIndex, physGateway) = GetPhysicalGateway();
            _physicalIfIndex = physIfIndex;
            _physicalGateway = physGateway;
            var physAdapter = WindowsIpHelper.GetAdapter(_physicalIfIndex);
            _physicalIpv6Gateway = WindowsIpHelper.GetPhysicalIpv6Gateway();

            // Egress IPv6 only with a confirmed physical IPv6 route.
            var egressConfig = FerriteConfigHelper.InjectWindowsEgressInterfaceIndex(
                FerriteConfigHelper.FilterCdnBootstrapAddresses(
                    configJson,
                    _physicalIpv6Gateway != null),
                _physicalIfIndex,
                (_physicalIpv6Gateway?.Adapter ?? physAdapter).Ipv6Index);
            // The journal captures the route state on the physical interface when it is created,
            // so it must exist before the first route is added.
            _recovery = new NetworkStateJournal<RouteRecoveryState>(
                WindowsNetworkState.DirectoryPath, "routes",
                () => WindowsNetworkState.CaptureRoutes(_physicalIfIndex),
                WindowsNetworkState.RestoreRoutes);

            // PRE-CLEAN: remove any stale WinTun adapter from a previous crash
            Log("Pre-cleaning stale TUN adapter...");
            try
            {
                // Creating and then destroying an adapter under the shared name removes any copy
                // left by a crash, so the engine can create a new one.
                using (var staleAdapter = new WintunAdapter())
                {
                    staleAdapter.Create();
                    staleAdapter.Destroy();
                }
            }
            catch (Exception preCleanEx)
            {
                // Pre-clean failures are logged and ignored; a missing stale adapter is the normal
                // case.
                Log("Pre-clean note: " + preCleanEx.Message);
            }
            // Gives Windows time to drop the destroyed adapter before the engine creates one under
            // the same name.
            await Task.Delay(500);

            // ── Step 1: Load ferrite native DLL and start TUN engine ──
            Log("Step 1: Starting ferrite TUN engine...");

            // Ensure dirs exist
            Directory.CreateDirectory(Path.GetDirectoryName(FerriteLogPath)!);

            // Patch config and start engine
            var patched = FerriteConfigHelper.PatchStdoutLogPaths(egressConfig);
            patched = FerriteConfigHelper.InjectGeoAssetDir(patched, GeoAssetDir);
            // Clears anything the native layer still holds from an earlier run before the new
            // engine starts.
            FerriteNative.DrainPending();
            var engineHandle = FerriteNative.StartTunJsonNamed(TunAdapterName, patched, FerriteLogPath, VpnMtu);

            // A non-positive handle means failure; no routes have been added yet, so there is
            // nothing to roll back.
            if (engineHandle <= 0)
            {
                Log($"ferrite startTunJsonNamed failed (handle={engineHandle})");
                SetState(VpnConnectionState.Error);
                return;
            }
            _engineHandle = engineHandle;
            Log($"ferrite TUN engine started (handle={engineHandle})");

            // ── Step 2: Wait for Windows to register the WinTun adapter ──
            Log("Step 2: Waiting for TUN adapter...");
            // Polls every 500 ms, so a 10 s timeout allows about 20 attempts.
            var tunIfIndex = await WaitForTunAdapterAsync(TimeSpan.FromSeconds(10));
            // The engine is stopped here because Connected is never reached and a later disconnect
            // would not see it.
            if (tunIfIndex < 0)
            {
                Log("TUN adapter did not appear within timeout");
                StopEngine();
                FerriteNative.DrainPending();
                SetState(VpnConnectionState.Error);
                return;
            }
            Log($"TUN adapter ready: ifIndex={tunIfIndex}");

            // ── Step 3: Pin server IP routes (BEFORE installing /1 routes) ──
            Log("Step 3: Pinning server IP...");
            // The /32 pin has to be in place before the /1 routes, otherwise the engine's own
            // connection to the server would route back into the tunnel.
            PinServerRoute(_serverIp);

            // ── Step 4: Configure TUN interface ──
            Log("Step 4: Configuring TUN interface...");
            ConfigureTunInterface(tunIfIndex);

            // ── Step 5: Install TUN /1 routes + DNS /32 routes ──
            Log("Step 5: Installing routes...");
            // The /1 routes come last, once both the pin and the TUN address are in place.
            InstallTunRoutes(tunIfIndex);

            SetState(VpnConnectionState.Connected);
            Log("VPN connected successfully.");
        }
        catch (Exception ex)
        {
            Log("Connect failed: " + ex.Message);
            // The rollback error is swallowed so the reported state is always Error after a failed
            // connect.
            try { await DisconnectAsync(); } catch { }
            SetState(VpnConnectionState.Error);
        }
    }

    /// <summary>
    /// Polls Windows network interfaces until the TunAdapterName appears or timeout expires.
    /// Returns interface index, or -1 on timeout.
    /// </summary>
    private async Task<int> WaitForTunAdapterAsync(TimeSpan timeout)
    {
        var deadline = DateTime.UtcNow + timeout;
        while (DateTime.UtcNow < deadline)
        {
            var ti = GetTunInterfaceIndex();
            // Interface indices are positive, so 0 and -1 both mean not registered yet.
            if (ti > 0) return ti;
            await Task.Delay(500);
        }
        return -1;
    }

    /// <summary>
    /// Finds the WinTun adapter's interface index via WindowsIpHelper.
    /// Returns -1 if not found.
    /// </summary>
    private static int GetTunInterfaceIndex()
    {
        var nic = WindowsIpHelper.GetAdapters()
            .SingleOrDefault(a => a.Name == TunAdapterName);
        return nic?.Index ?? -1;
    }

    // ────────────────────────────────────────────────────────────────
    // DISCONNECT

    public async Task DisconnectAsync()
    {
        SetState(VpnConnectionState.Disconnecting);
        Log("Disconnecting...");

        await Task.Run(() =>
        {
            var cleanupErrors = new List<Exception>();
            // Routes are removed before the engine stops, so traffic never falls onto tunnel
            // routes whose engine is gone.
            try
            {
                Log("Removing routes...");
                RollbackRoutes();
            }
            catch (Exception ex)
            {
                Log("Route rollback error: " + ex.Message);
                cleanupErrors.Add(ex);
            }

            // The engine stop runs even when route rollback fails; both errors are collected.
            try
            {
                Log("Stopping ferrite engine...");
                StopEngine();
                FerriteNative.DrainPending();
            }
            catch (Exception ex)
            {
                Log("ferrite stop error: " + ex.Message);
                cleanupErrors.Add(ex);
            }

            if (cleanupErrors.Count > 0)
            {
                // The throw skips the Disconnected state, leaving the manager in Disconnecting.
                throw new AggregateException(
                    "VPN cleanup is incomplete.", cleanupErrors);
            }
        });

        SetState(VpnConnectionState.Disconnected);
        Log("Disconnected.");
    }

    // ── FFI and stats support ──

    /// <summary>Advise ferrite of the effective route for this connection.</summary>
    public int SetRoute(string outboundTag, string country, int hops)
    {
        return FerriteNative.SetRoute(outboundTag, country, hops);
    }

    /// <summary>Query running byte counters for the live connection.</summary>
    public (long Up, long Down) QueryStats()
    {
        // Without a running engine, zeros are returned and the native counters are not queried.
        return _engineHandle <= 0 ? (0, 0) : (FerriteNative.GetUplinkBytes(), FerriteNative.GetDownlinkBytes());
    }

    /// <summary>Drop pooled connections in the engine.</summary>
    public int DropPools()
    {
        return FerriteNative.DropPools();
    }

    // ────────────────────────────────────────────────────────────────
    // ROUTES / INTERFACE

    private void PinServerRoute(string serverIp)
    {
        Log($"Physical gateway: {_physicalGateway} on ifIndex={_physicalIfIndex}");

        // serverIp may list several comma-separated addresses; blanks are skipped.
        foreach (var addressText in serverIp.Split(
            new[] { ',' }, StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
        {
            if (addressText == "0.0.0.0") continue;
            var address = IPAddress.Parse(addressText);
            if (address.AddressFamily == AddressFamily.InterNetworkV6)
            {
                // IPv6 addresses are pinned through the physical IPv6 adapter and gateway, which
                // may differ from the IPv4 NIC.
                if (_physicalIpv6Gateway is not (var adapter, var gateway))
                    throw new InvalidOperationException(
                        "The IPv6 relay has no physical IPv6 gateway.");
                AddRoute($"{address}/128", adapter.Index, gateway, 1,
                    "Pin IPv6 server");
                continue;
            }

            AddRoute($"{address}/32", _physicalIfIndex, _physicalGateway, 1,
                "Pin server " + addressText);
        }
    }

    private void ConfigureTunInterface(int tunIfIndex)
    {
        WindowsIpHelper.ConfigureTun(tunIfIndex);
        Log($"TUN configured: {TunAddress}/{TunPrefixLength}, DNS=8.8.8.8,1.1.1.1, metric=1");
    }

    private void InstallTunRoutes(int tunIfIndex)
    {
        var tunAdapterId = WindowsIpHelper.GetAdapter(tunIfIndex).Id;
        var journal = _recovery!;
        // The TUN adapter is recorded in the journal inventory, replacing any entry with the same
        // index, before its routes are journaled.
        journal.State.Inventory.Adapters.RemoveAll(adapter => adapter.Index == tunIfIndex);
        journal.State.Inventory.Adapters.Add(new AdapterIdentity { Index = tunIfIndex, Id = tunAdapterId });
        journal.Save();

        // Give the physical interface a high metric so the TUN default route wins.
        WindowsIpHelper.SetMetric(_physicalIfIndex, 100, false);

        AddRoute("0.0.0.0/1", tunIfIndex, TunGateway, 1, "Add 0.0.0.0/1 route");
        AddRoute("128.0.0.0/1", tunIfIndex, TunGateway, 1, "Add 128.0.0.0/1 route");
        AddRoute("::/1", tunIfIndex, "::", 1, "Add ::/1 route");
        AddRoute("8000::/1", tunIfIndex, "::", 1, "Add 8000::/1 route");

        // The /32 routes send these resolvers through the tunnel; they overlap the /1 routes, so
        // PlanRoute may return null for them.
        foreach (var dns in new[] { "8.8.8.8", "8.8.4.4", "1.1.1.1", "1.0.0.1" })
        {
            AddRoute(dns + "/32", tunIfIndex, TunGateway, 1);
        }
        Log("Routes installed.");
    }

    /// <summary>
    /// Add a route, tolerating the "already exists" case (e.g. DNS routes
    /// that overlap with the /1 decomposition).
    /// </summary>
    private void AddRoute(string prefix, int ifIndex, string gateway, int metric, string? description = null)
    {
        // A null plan means nothing needs adding, so nothing is journaled.
        var plan = WindowsNetworkState.PlanRoute(
            _recovery!.State.Inventory, prefix, ifIndex, gateway, metric);
        if (plan is null) return;
        // The route is journaled and saved before it is created, so a crash in between still
        // leaves a record for restore.
        _recovery.State.AddedRoutes.Add(plan);
        _recovery.Save();
        if (!WindowsIpHelper.CreateRoute(plan))
        {
            // A route that already existed is not ours, so it is taken out of the journal and
            // restore leaves it; a failed create throws.
            _recovery.State.AddedRoutes.Remove(plan);
            _recovery.Save();
        }

        if (description is not null) Log("  " + description + ": OK");
    }

    /// <summary>Remove all routes we added, and restore the route table.</summary>
    private void RollbackRoutes()
    {
        // Restoring the journal removes every journaled route; the journal is then disposed and
        // cleared, so a second call does nothing.
        if (_recovery is null) return;
        _recovery.Restore();
        _recovery.Dispose();
        _recovery = null;
    }

    /// <summary>Stop and free the ferrite engine.</summary>
    private void StopEngine()
    {
        if (_engineHandle <= 0) return;
        Log($"Stopping ferrite engine (handle={_engineHandle})");
        FerriteNative.Stop(_engineHandle);
        _engineHandle = -1;
    }

    private static (int IfIndex, string Gateway) GetPhysicalGateway() =>
        WindowsIpHelper.GetPhysicalGateway(TunAdapterName);

    // ────────────────────────────────────────────────────────────────
    // HELPERS

    private void SetState(VpnConnectionState state)
    {
        // Events fire only on a real change, so repeated SetState calls with the same value are
        // silent.
        if (State != state)
        {
            State = state;
            Log($"State → {state}");
            StateChanged?.Invoke(state);
        }
    }

    private void Log(string msg)
    {
        LogMessage?.Invoke(msg);
        try { File.AppendAllText(LogPath, $"{DateTime.Now:HH:mm:ss} {msg}\n"); }
        catch { /* best-effort */ }
    }

    // ────────────────────────────────────────────────────────────────
    // CLEANUP

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        // Route rollback runs first; the engine is stopped in finally even if rollback throws.
        try { RollbackRoutes(); }
        finally
        {
            _recovery?.Dispose();
            StopEngine();
        }
    }
}
