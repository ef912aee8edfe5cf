/*
 * An init-only record that groups interface states, an IPv6 flag, an optional SmartDns number, a
 * route inventory and the routes recorded as added, for other code to fill and read back.
 */
using System.IO;
using Microsoft.Win32;
using ZalvoLio.App.Interop;

namespace ZalvoLio.App.Services;

internal sealed record HardeningRecoveryState
{
    public required InterfaceHostState Physical { get; init; }
    public InterfaceHostState[] AdditionalPhysical { get; init; } = Array.Empty<InterfaceHostState>();
    public required InterfaceHostState Tun { get; init; }
    public required bool Ipv6Enabled { get; init; }
    /// <summary>
    /// Unlike the required Ipv6Enabled, this is true whenever an initializer leaves it out.
    /// </summary>
    public bool RestoreIpv6Binding { get; init; } = true;
    public int? SmartDns { get; init; }
    public required RouteInventory Inventory { get; init; }
    /// <summary>
    /// Only this list stays mutable after construction, so entries can be added to a record whose
    /// other properties are fixed.
    /// </summary>
    public List<NetworkRouteState> AddedRoutes { get; init; } = new();
}
