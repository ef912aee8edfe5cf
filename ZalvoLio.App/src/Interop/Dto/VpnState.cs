/*
 * Lists VPN connection states, numbered from zero; default is Disconnected.
 */
namespace ZalvoLio.App.Interop.Dto;
internal enum VpnState
{
    Disconnected,
    Connecting,
    Connected,
    RequestingElevation,
    Disconnecting,
    Reconnecting,
    Failed
}
