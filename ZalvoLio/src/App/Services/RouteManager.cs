namespace ZalvoLio.App.Services;

/// <summary>
/// The tunnel's routes without the engine: pins the server through the physical gateway, then
/// sends the split default routes and the public resolvers to the TUN. Every route is journaled
/// before it is created, and Rollback removes only what was added.
/// </summary>
internal sealed class RouteManager : IDisposable
{
    private const string TunGateway = "10.255.0.1";
    private NetworkStateJournal<RouteRecoveryState>? _recovery;

    public void Apply(int tunIfIndex, string serverIp)
    {
        var (physicalIndex, physicalGateway) =
            WindowsIpHelper.GetPhysicalGateway(VpnConnectionManager.TunAdapterName);
        _recovery = new NetworkStateJournal<RouteRecoveryState>(
            WindowsNetworkState.DirectoryPath, "routes",
            () => WindowsNetworkState.CaptureRoutes(physicalIndex),
            WindowsNetworkState.RestoreRoutes);
        AddRoute(serverIp + "/32", physicalIndex, physicalGateway);
        foreach (var prefix in new[] { "0.0.0.0/1", "128.0.0.0/1", "8.8.8.8/32", "8.8.4.4/32", "1.1.1.1/32", "1.0.0.1/32" })
        {
            AddRoute(prefix, tunIfIndex, TunGateway);
        }
    }

    private void AddRoute(string prefix, int ifIndex, string gateway)
    {
        var plan = WindowsNetworkState.PlanRoute(_recovery!.State.Inventory, prefix, ifIndex, gateway, 1);
        if (plan is null) return;
        _recovery.State.AddedRoutes.Add(plan);
        _recovery.Save();
        if (WindowsIpHelper.CreateRoute(plan)) return;
        _recovery.State.AddedRoutes.Remove(plan);
        _recovery.Save();
    }

    public void Rollback()
    {
        if (_recovery is null) return;
        _recovery.Restore();
        _recovery.Dispose();
        _recovery = null;
    }

    public void Dispose() => Rollback();
}
