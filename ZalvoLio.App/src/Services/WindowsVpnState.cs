/*
 * Same idea as VpnState, but member order differs, so numbers mismatch.
 */
namespace ZalvoLio.App.Services;

internal enum WindowsVpnState
{
    Disconnected,
    RequestingElevation,
    Connecting,
    Connected,
    Disconnecting,
    Error,
}
