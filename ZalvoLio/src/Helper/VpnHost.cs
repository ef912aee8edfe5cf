using ZalvoLio.App.Interop;
using ZalvoLio.App.Services;

namespace ZalvoLio.Helper;

/// <summary>
/// Runs the VPN in the helper process: the ferrite TUN engine and routes through
/// VpnConnectionManager, then the kill switch, then the network hardening. A failed connect rolls
/// back whatever was applied.
/// </summary>
internal sealed class VpnHost : IVpnHost
{
    private readonly Action<string> _log;
    private VpnConnectionManager? _manager;
    private KillSwitch? _killSwitch;
    private NetworkHardening? _hardening;
    private string _healthTags = "[]";
    private Dictionary<string, FerriteConfigHelper.VlessTransportShape> _shapes = new();

    public VpnHost(Action<string> log) => _log = log;

    public bool IsConnected => _manager?.State == VpnConnectionState.Connected;

    public bool IsEngineAlive => _manager is { IsEngineAlive: true, State: VpnConnectionState.Connected };

    public async Task ConnectAsync(string config, string serverIp, bool bypassLan, Action<string> phase)
    {
        try
        {
            phase("spawning_xray");
            _manager = new VpnConnectionManager();
            _manager.LogMessage += _log;
            await _manager.ConnectAsync(config, serverIp);
            if (_manager.State != VpnConnectionState.Connected)
                throw new InvalidOperationException("The VPN engine could not start.");
            _healthTags = FerriteConfigHelper.ExtractUserHealthTags(config);
            _shapes = FerriteConfigHelper.ExtractUserTransportShapes(config);
            _log(FerriteConfigHelper.SummarizeVlessTransportShapes(config, _shapes.Count));

            phase("applying_killswitch");
            _killSwitch = new KillSwitch();
            _killSwitch.ApplyPreTun();
            _killSwitch.ApplyTunRule(VpnConnectionManager.TunAdapterName);

            phase("hardening_network");
            var physical = WindowsIpHelper.GetAdapter(_manager.PhysicalInterfaceIndex);
            var tun = WindowsIpHelper.GetAdapters().Single(a => a.Name == VpnConnectionManager.TunAdapterName);
            _hardening = new NetworkHardening();
            _hardening.Apply(physical.Name, physical.Index, tun.Name, tun.Index, bypassLan,
                _manager.PhysicalIpv6InterfaceIndex);
        }
        catch
        {
            try { await DisconnectAsync(); }
            catch (Exception rollback) { _log("Rollback after a failed connect: " + rollback.Message); }
            throw;
        }
    }

    public async Task DisconnectAsync()
    {
        var failures = new List<Exception>();
        if (IsConnected)
            _log(FerriteConfigHelper.SummarizeProbeHealth(_shapes, FerriteNative.IsOutboundHealthy, FerriteNative.GetOutboundLatency));
        // Hardening and the kill switch come off before the engine and routes, the reverse of
        // the order they were applied in.
        try { _hardening?.Dispose(); } catch (Exception ex) { failures.Add(ex); }
        try { _killSwitch?.Dispose(); } catch (Exception ex) { failures.Add(ex); }
        try { if (_manager is not null) await _manager.DisconnectAsync(); } catch (Exception ex) { failures.Add(ex); }
        _manager?.Dispose();
        // Every journal must be gone once the session is undone; a record left means the
        // network is not back to how it was.
        try { WindowsNetworkState.ConfirmRestored(WindowsNetworkState.DirectoryPath); } catch (Exception ex) { failures.Add(ex); }
        _hardening = null;
        _killSwitch = null;
        _manager = null;
        if (failures.Count > 0) throw new AggregateException("Network restoration is incomplete.", failures);
    }

    public (long Up, long Down) QueryStats() => _manager?.QueryStats() ?? (0, 0);

    public int QueryHealth() => IsConnected ? FerriteNative.GetConnectionHealth(_healthTags) : -1;

    public int DropPools() => _manager!.DropPools();

    public double Probe(string outboundJson, string url, int timeoutMs) =>
        FerriteNative.ProbeOutbound(outboundJson, url, timeoutMs);

    public int SetRoute(string outboundTag, string? country, int hops) =>
        _manager!.SetRoute(outboundTag, country ?? "", hops);
}
