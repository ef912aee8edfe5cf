namespace ZalvoLio.Helper;

/// <summary>
/// The VPN session the helper runs for its client: engine, routes, kill switch and hardening.
/// VpnHost is the one the service uses.
/// </summary>
internal interface IVpnHost
{
    bool IsConnected { get; }

    /// <summary>False once a connected engine has stopped on its own.</summary>
    bool IsEngineAlive { get; }

    /// <summary>Connects, reporting each phase; throws with the reason when it fails.</summary>
    Task ConnectAsync(string config, string serverIp, bool bypassLan, Action<string> phase);

    /// <summary>Restores the network; throws when the restoration is incomplete.</summary>
    Task DisconnectAsync();

    (long Up, long Down) QueryStats();

    /// <summary>1 healthy, 0 unhealthy, -1 unknown.</summary>
    int QueryHealth();

    int DropPools();

    double Probe(string outboundJson, string url, int timeoutMs);

    int SetRoute(string outboundTag, string? country, int hops);
}
