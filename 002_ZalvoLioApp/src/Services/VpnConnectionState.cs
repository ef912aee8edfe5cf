namespace ZalvoLio.App.Services;

/// <summary>
/// Disconnected is the default value, matching a client that has not started connecting.
/// </summary>
internal enum VpnConnectionState
{
    Disconnected,
    Connecting,
    Connected,
    Disconnecting,
    Error,
}
