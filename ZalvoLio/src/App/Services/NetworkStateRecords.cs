/*
 * Declares immutable records that snapshot network settings: named firewall inbound/outbound
 * values, per-adapter send/receive flags by family, interface metrics, routes, and adapter
 * index/id pairs. RouteRecoveryState combines one adapter's metric with a route inventory and a
 * list of added routes. Every member except AddedRoutes is required, so it must be set in the
 * object initializer.
 */
namespace ZalvoLio.App.Services;

internal sealed record FirewallPolicyState
{
    public required string Name { get; init; }
    public required int Inbound { get; init; }
    public required int Outbound { get; init; }
}

internal sealed record InterfaceHostState
{
    public required Guid AdapterId { get; init; }
    /// <summary>
    /// Record equality compares this array by reference, so two states with identical flags are
    /// unequal unless they share the array.
    /// </summary>
    public required HostModeState[] Protocols { get; init; }
}

internal sealed record HostModeState
{
    public required int Family { get; init; }
    public required bool Send { get; init; }
    public required bool Receive { get; init; }
}

internal sealed record InterfaceMetricState
{
    public required Guid AdapterId { get; init; }
    public required int Metric { get; init; }
    public required bool Automatic { get; init; }
}

internal sealed record NetworkRouteState
{
    public required Guid AdapterId { get; init; }
    public required string Prefix { get; init; }
    public required string Gateway { get; init; }
    public required int Metric { get; init; }
}

internal sealed record AdapterIdentity
{
    public required int Index { get; init; }
    public required Guid Id { get; init; }
}

internal sealed record RouteInventory
{
    public required List<AdapterIdentity> Adapters { get; init; }
    public required NetworkRouteState[] Routes { get; init; }
}

internal sealed record RouteRecoveryState
{
    public required InterfaceMetricState Physical { get; init; }
    public required RouteInventory Inventory { get; init; }
    /// <summary>
    /// This is the only optional member and it starts empty, so callers can append without a null
    /// check. A `with` copy shares this same list.
    /// </summary>
    public List<NetworkRouteState> AddedRoutes { get; init; } = new();
}
