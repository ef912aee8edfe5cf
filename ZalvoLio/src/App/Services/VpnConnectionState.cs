/*
 * Names the five states of a VPN connection, including an error state.
 */
namespace ZalvoLio.App.Services;

internal enum VpnConnectionState
{
    Disconnected = 0,
    Connecting = 1,
    Connected = 2,
    Disconnecting = 3,
    Error = 4
}
