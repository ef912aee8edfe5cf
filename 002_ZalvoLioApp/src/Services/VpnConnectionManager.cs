using System.Net.NetworkInformation;
using System.Text.Json;
using ZalvoLio.App.Interop;

namespace ZalvoLio.App.Services;

sealed class VpnConnectionManager : IDisposable
{
    private static readonly string LogPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "ZalvoLioClient", "vpn.log");

    private static readonly string FerriteLogPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "ZalvoLioClient", "ferrite.log");

    private static readonly string GeoAssetDir =
        Path.Combine(AppContext.BaseDirectory, "data");

    internal const string TunAdapterName = "VLESS.io VPN";
    private const string TunAddress = "10.255.0.2";
    private const string TunGateway = "10.255.0.1";
    private const int TunPrefixLength = 24;
    private const int VpnMtu = 1500;

    private long _engineHandle = -1;
    private string _serverIp = "";
    private string _physicalGateway = "";
    private NetworkStateJournal<RouteRecoveryState>? _recovery;
    private int _physicalIfIndex;
    private (WindowsIpHelper.AdapterInfo Adapter, string Gateway)? _physicalIpv6Gateway;
    private bool _disposed;

    public VpnConnectionState State { get; private set; } = VpnConnectionState.Disconnected;
    public event Action<VpnConnectionState>? StateChanged;
    public event Action<string>? LogMessage;

    public bool IsEngineAlive => _engineHandle > 0;
    public int PhysicalInterfaceIndex => _physicalIfIndex;
    public int? PhysicalIpv6InterfaceIndex => _physicalIpv6Gateway?.Adapter.Index;

    // ── Connect ───────────────────────────────────────────────────────────────

    public async Task ConnectAsync(string configJson, string serverIp)
    {
        // Only a Disconnected manager may connect; Error, Connecting and Connected all throw, so a
        // failed attempt needs DisconnectAsync before a retry.
        if (State != VpnConnectionState.Disconnected)
            throw new InvalidOperationException($"Cannot connect in state {State}");

        _serverIp = serverIp;
        SetState(VpnConnectionState.Connecting);

        try
        {
            (_physicalIfIndex, _physicalGateway) = GetPhysicalGateway();
            var physicalAdapter = WindowsIpHelper.GetAdapter(_physicalIfIndex);
            _physicalIpv6Gateway = WindowsIpHelper.GetPhysicalIpv6Gateway();
            var filteredConfig = FerriteConfigHelper.FilterCdnBootstrapAddresses(
                configJson,
                _physicalIpv6Gateway is not null);
            // FORWARD BIND: the config carries the *TUN* address (10.255.0.2),
            // which the IF_UNSPECIFIED dialer can never honor — every host dial
            // fails. Inject the physical adapter's IPv4 so the dialer binds to it.
            // DIRECT ROUTED EGRESS: IPv6 destinations leave through the physical
            // IPv6 adapter. The overlay never owns an IPv6 destination route, so a
            // failed host dial cannot be rerouted through the TUN to port 15189.
            var egressConfig = FerriteConfigHelper.InjectWindowsEgressInterfaceIndex(
                filteredConfig, _physicalIfIndex,
                (_physicalIpv6Gateway?.Adapter ?? physicalAdapter).Ipv6Index);
            // The journal snapshots routes on the physical interface now, before any change, so
            // Restore can put back captured metrics and remove only routes this session added.
            _recovery = new NetworkStateJournal<RouteRecoveryState>(
                WindowsNetworkState.DirectoryPath,
                "routes",
                () => WindowsNetworkState.CaptureRoutes(_physicalIfIndex),
                WindowsNetworkState.RestoreRoutes);

            // Pre-clean: destroy any stale adapter before creating new one
            Log("Pre-cleaning stale TUN adapter...");
            // Creating then destroying an adapter under the default identity clears one left by a
            // crashed run; failure is only logged because there may be nothing stale.
            try
            {
                using var preCleanWt = new WintunAdapter();
                preCleanWt.Create();
                preCleanWt.Destroy();
            }
            catch (Exception ex) { Log("Pre-clean note: " + ex.Message); }

            // Gives the OS time to finish removing the old adapter before the engine creates one
            // with the same name.
            await Task.Delay(500);

            Log("Step 1: Starting ferrite TUN engine...");
            Directory.CreateDirectory(Path.GetDirectoryName(FerriteLogPath)!);
            var configForEngine = FerriteConfigHelper.InjectGeoAssetDir(
                FerriteConfigHelper.PatchStdoutLogPaths(egressConfig),
                GeoAssetDir);

            // Pass adapter name directly to ferrite — it creates the wintun
            // adapter internally and sets up reading/writing loops. No manual wintun,
            // PacketBridge, IP stack, or UDP forwarder needed in the app process.
            // Discard any logs buffered from a prior failed attempt so GetLogIndex()=0 here.
            FerriteNative.DrainPending();
            // A handle of zero or below means the engine did not start; only a positive handle is
            // stored, since StopEngine and QueryStats treat values of zero or below as no engine.
            long handle = FerriteNative.StartTunJsonNamed(TunAdapterName, configForEngine, FerriteLogPath, VpnMtu);
            if (handle <= 0)
            {
                Log($"ferrite startTunJsonNamed failed (handle={handle})");
                SetState(VpnConnectionState.Error);
                // Returns without rollback because no route has been added yet and the journal
                // holds only the capture.
                return;
            }
            _engineHandle = handle;
            Log($"ferrite TUN engine started (handle={handle})");

            Log("Step 2: Waiting for TUN adapter...");
            // Polls every 500 ms, so a 10 second timeout gives about 20 lookups before failing.
            var tunIf = await WaitForTunAdapterAsync(TimeSpan.FromSeconds(10));
            if (tunIf < 0)
            {
                Log("TUN adapter did not appear within timeout");
                StopEngine();
                // Clears engine logs from this failed start so the next attempt's log index starts
                // at zero.
                FerriteNative.DrainPending();
                SetState(VpnConnectionState.Error);
                return;
            }
            Log($"TUN adapter ready: ifIndex={tunIf}");

            Log("Step 3: Pinning server IP...");
            // The server pin must go in before the /1 routes, or traffic to the server itself
            // would loop back into the tunnel.
            PinServerRoute(_serverIp);

            Log("Step 4: Configuring TUN interface...");
            ConfigureTunInterface(tunIf);

            Log("Step 5: Installing routes...");
            InstallTunRoutes(tunIf);

            SetState(VpnConnectionState.Connected);
            Log("VPN connected successfully.");
        }
        catch (Exception ex)
        {
            Log("Connect failed: " + ex.Message);
            // Rollback errors are swallowed so the manager always ends in Error rather than
            // throwing out of ConnectAsync.
            try { await DisconnectAsync(); } catch { }
            SetState(VpnConnectionState.Error);
        }
    }

    // ── Disconnect ────────────────────────────────────────────────────────────

    public async Task DisconnectAsync()
    {
        SetState(VpnConnectionState.Disconnecting);
        Log("Disconnecting...");

        // Route rollback runs before engine stop, and both are attempted even if the first fails;
        // any failure surfaces as one AggregateException and State stays Disconnecting.
        await Task.Run(() =>
        {
            var failures = new List<Exception>();
            try
            {
                Log("Removing routes...");
                RollbackRoutes();
            }
            catch (Exception ex)
            {
                Log("Route rollback error: " + ex.Message);
                failures.Add(ex);
            }

            try
            {
                Log("Stopping ferrite engine...");
                StopEngine();
                FerriteNative.DrainPending();
            }
            catch (Exception ex)
            {
                Log("ferrite stop error: " + ex.Message);
                failures.Add(ex);
            }

            if (failures.Count > 0)
                throw new AggregateException("VPN cleanup is incomplete.", failures);
        });

        SetState(VpnConnectionState.Disconnected);
        Log("Disconnected.");
    }

    // ── Internal: TUN adapter wait ─────────────────────────────────────────────

    public int SetRoute(string outboundTag, string? country, int hops)
        => FerriteNative.SetRoute(outboundTag, country, hops);

    public (long Up, long Down) QueryStats()
    {
        // Without a live engine, stats read as zero instead of calling into the engine.
        if (_engineHandle <= 0) return (0, 0);
        var up = FerriteNative.GetUplinkBytes();
        var dn = FerriteNative.GetDownlinkBytes();
        return (up, dn);
    }

    public int DropPools() => FerriteNative.DropPools();

    private async Task<int> WaitForTunAdapterAsync(TimeSpan timeout)
    {
        var deadline = DateTime.UtcNow + timeout;
        while (DateTime.UtcNow < deadline)
        {
            int ifIndex = GetTunInterfaceIndex();
            if (ifIndex > 0)
                return ifIndex;
            await Task.Delay(500);
        }
        return -1;
    }

    private static int GetTunInterfaceIndex()
    {
        // SingleOrDefault throws if two adapters share the TUN name, which aborts the connect
        // instead of picking one.
        return WindowsIpHelper.GetAdapters().SingleOrDefault(a => a.Name == TunAdapterName)?.Index ?? -1;
    }

    // ── Tray/apply: pin server IP through physical gateway ─────────────────────

    private void PinServerRoute(string serverIp)
    {
        var ifIdx = _physicalIfIndex;
        var gw = _physicalGateway;
        Log($"Physical gateway: {gw} on ifIndex={ifIdx}");

        foreach (var hostIp in serverIp.Split(
            [','], StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
        {
            if (hostIp == "0.0.0.0") continue; // CDN/isolated-endpoint sentinel
            var ip = System.Net.IPAddress.Parse(hostIp);
            if (ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6)
            {
                // An IPv6 server with no physical IPv6 gateway cannot be pinned outside the
                // tunnel, so connect fails instead of looping.
                if (_physicalIpv6Gateway is not { } ipv6Gateway)
                    throw new InvalidOperationException("The IPv6 relay has no physical IPv6 gateway.");
                AddRoute($"{ip}/128", ipv6Gateway.Adapter.Index, ipv6Gateway.Gateway, 1, "Pin IPv6 server");
                continue;
            }
            AddRoute($"{ip}/32", ifIdx, gw, 1, $"Pin server {hostIp}");
        }
    }

    // ── Tray/apply: configure TUN interface ──────────────────────────────────────

    private void ConfigureTunInterface(int tunIfIndex)
    {
        WindowsIpHelper.ConfigureTun(tunIfIndex);
        Log($"TUN configured: {TunAddress}/{TunPrefixLength}, DNS=8.8.8.8,1.1.1.1, metric=1");
    }

    // ── Tray/apply: install IPv4/IPv6 routes ──────────────────────────────────────

    private void InstallTunRoutes(int tunIfIndex)
    {
        // Journal TUN's identity BEFORE any route points at it. If the process dies
        // between the first AddRoute and a late .Add(), recovery must still be able to
        // find and delete what already landed on TUN.
        var tunAdapter = WindowsIpHelper.GetAdapter(tunIfIndex);
        // Any older entry with the same index is dropped first, since indexes can be reused and
        // the identity must match this adapter.
        _recovery!.State.Inventory.Adapters.RemoveAll(a => a.Index == tunIfIndex);
        _recovery.State.Inventory.Adapters.Add(new AdapterIdentity
        {
            Index = tunIfIndex,
            Id = tunAdapter.Id,
        });
        _recovery.Save();

        // Point the physical adapter's metric above TUN's so TUN wins; the original
        // value is captured in the journal and restored on disconnect.
        WindowsIpHelper.SetMetric(_physicalIfIndex, 100, false);

        AddRoute("0.0.0.0/1", tunIfIndex, TunGateway, 1, "Add 0.0.0.0/1 route");
        AddRoute("128.0.0.0/1", tunIfIndex, TunGateway, 1, "Add 128.0.0.0/1 route");
        AddRoute("::/1", tunIfIndex, "::", 1, "Add ::/1 route");
        AddRoute("8000::/1", tunIfIndex, "::", 1, "Add 8000::/1 route");

        // Host routes pin the public resolvers to the TUN, so DNS queries cannot leak over the
        // physical link even if another route is more specific.
        foreach (var dns in new[] { "8.8.8.8", "8.8.4.4", "1.1.1.1", "1.0.0.1" })
        {
            AddRoute(dns + "/32", tunIfIndex, TunGateway, 1, null);
        }
        Log("Routes installed.");
    }

    private void AddRoute(string prefix, int ifIndex, string gateway, int metric,
        string? description)
    {
        var planned = WindowsNetworkState.PlanRoute(
            _recovery!.State.Inventory, prefix, ifIndex, gateway, metric);
        // A null plan means no route is needed, so nothing is journaled or created.
        if (planned is null) return;

        // Journal a potential change before calling Win32. A crash between the syscall and
        // the success check must still find this mapping and prove whether to remove it.
        _recovery.State.AddedRoutes.Add(planned);
        _recovery.Save();
        if (!WindowsIpHelper.CreateRoute(planned))
        {
            // A route that was not created is removed from the journal so Restore does not try to
            // delete it; the success log still prints either way.
            _recovery.State.AddedRoutes.Remove(planned);
            _recovery.Save();
        }

        if (description is not null)
            Log("  " + description + ": OK");
    }

    private void RollbackRoutes()
    {
        // Makes repeat calls safe: after the first rollback the journal is released and set to
        // null.
        if (_recovery is null) return;
        // WindowsNetworkState.RestoreRoutes is idempotent and verified: it removes only our
        // mappings and restores each captured metric, without an OS interface rebuild.
        _recovery.Restore();
        _recovery.Dispose();
        _recovery = null;
    }

    private void StopEngine()
    {
        if (_engineHandle <= 0) return;
        Log($"Stopping ferrite engine (handle={_engineHandle})");
        FerriteNative.Stop(_engineHandle);
        _engineHandle = -1;
    }

    // ── Adapter helpers ──────────────────────────────────────────────────────

    private static (int IfIndex, string Gateway) GetPhysicalGateway() =>
        WindowsIpHelper.GetPhysicalGateway(TunAdapterName);

    // ── State ─────────────────────────────────────────────────────────────────

    private void SetState(VpnConnectionState state)
    {
        // Repeated states raise no event and no log line.
        if (State == state) return;
        State = state;
        Log($"State → {state}");
        StateChanged?.Invoke(state);
    }

    // ── Log ──────────────────────────────────────────────────────────────────

    private void Log(string msg)
    {
        LogMessage?.Invoke(msg);
        // The file log is best-effort; a locked or missing folder never breaks the caller.
        try { File.AppendAllText(LogPath, $"{DateTime.Now:HH:mm:ss} {msg}\n"); } catch { }
    }

    // ── Dispose ──────────────────────────────────────────────────────────────

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;

        // Engine stop runs in finally, so it happens even when route rollback throws.
        try { RollbackRoutes(); }
        finally
        {
            _recovery?.Dispose();
            StopEngine();
        }
    }
}
