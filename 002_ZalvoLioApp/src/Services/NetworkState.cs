using System.IO;
using Microsoft.Win32;
using ZalvoLio.App.Interop;
using ZalvoLio.App.Models;

namespace ZalvoLio.App.Services;

/// <summary>
/// Snapshot taken before hardening so a later run can put the adapters, IPv6 binding, Smart DNS
/// policy and routes back. RestoreIpv6Binding defaults to true when the field is absent.
/// </summary>
internal sealed record HardeningRecoveryState
{
    public required InterfaceHostState Physical { get; init; }
    public InterfaceHostState[] AdditionalPhysical { get; init; } = Array.Empty<InterfaceHostState>();
    public required InterfaceHostState Tun { get; init; }
    public required bool Ipv6Enabled { get; init; }
    public bool RestoreIpv6Binding { get; init; } = true;
    public int? SmartDns { get; init; }
    public required RouteInventory Inventory { get; init; }
    public List<NetworkRouteState> AddedRoutes { get; init; } = new();
}

internal static class WindowsNetworkState
{
    internal const string DnsPolicyPath = @"SOFTWARE\Policies\Microsoft\Windows NT\DNSClient";
    internal const string DnsPolicyName = "DisableSmartNameResolution";

    public static string DirectoryPath => PrivilegedStorage.DirectoryFor("NetworkState");

    public static FirewallPolicyState[] CaptureFirewall() => WindowsFirewall.Capture();

    public static void RestoreFirewall(FirewallPolicyState[] state) => WindowsFirewall.Restore(state);

    public static RouteRecoveryState CaptureRoutes(int index) => new()
    {
        Physical = WindowsIpHelper.CaptureMetric(index),
        Inventory = WindowsIpHelper.CaptureInventory(),
    };

    public static HardeningRecoveryState CaptureHardening(
        int physicalIndex,
        int tunIndex,
        int? ipv6PhysicalIndex = null)
    {
        var physical = WindowsIpHelper.CaptureHost(physicalIndex);
        // A second adapter is captured only when IPv6 is handled on a different interface than the
        // primary one; if it has the same AdapterId it is dropped so it is not restored twice.
        var ipv6 = ipv6PhysicalIndex is { } index ? WindowsIpHelper.CaptureHost(index) : null;
        return new()
        {
            Physical = physical,
            AdditionalPhysical = ipv6 is not null && ipv6.AdapterId != physical.AdapterId
                ? new[] { ipv6 }
                : Array.Empty<InterfaceHostState>(),
            Tun = WindowsIpHelper.CaptureHost(tunIndex),
            Inventory = WindowsIpHelper.CaptureInventory(),
            Ipv6Enabled = WindowsManagement.IsIpv6Bound(physical.AdapterId),
            RestoreIpv6Binding = false,
            SmartDns = CaptureSmartDns(),
        };
    }

    public static void RestoreMetric(InterfaceMetricState state) => WindowsIpHelper.RestoreMetric(state);

    public static void RestoreHost(InterfaceHostState state, bool required) =>
        WindowsIpHelper.RestoreHost(state, required);

    public static NetworkRouteState? PlanRoute(RouteInventory inventory, string prefix, int index, string gateway, int metric)
    {
        var parsed = WindowsIpHelper.ParsePrefix(prefix);
        var address = WindowsIpHelper.SockaddrInet.FromAddress(gateway);
        // A route whose prefix family (IPv4/IPv6) differs from its next hop, or that has a
        // negative metric, is rejected before anything is planned.
        if (parsed.Prefix.Family != address.Family || metric < 0) throw new ArgumentException("VPN route prefix and next hop must use the same IP family and a valid metric.");
        // Prefix and gateway are normalised to canonical text so they can be compared with
        // existing routes by string equality.
        prefix = parsed.ToString();
        gateway = address.ToAddress().ToString();
        // Single throws when no adapter, or more than one, has this index.
        var adapter = inventory.Adapters.Single(a => a.Index == index).Id;
        // Returns null when the same adapter, prefix and gateway already exist, so a route that
        // was already present is never recorded as added and then removed on restore.
        if (inventory.Routes.Any(r => r.AdapterId == adapter &&
                WindowsIpHelper.ParsePrefix(r.Prefix).ToString() == prefix &&
                WindowsIpHelper.SockaddrInet.FromAddress(r.Gateway).ToAddress().ToString() == gateway)) return null;
        return new() { AdapterId = adapter, Prefix = prefix, Gateway = gateway, Metric = metric };
    }

    public static void RemoveRoutes(IEnumerable<NetworkRouteState> routes)
    {
        // Routes are removed in the reverse of the order they were added.
        foreach (var route in routes.Reverse()) WindowsIpHelper.RemoveRoute(route);
    }

    public static int? CaptureSmartDns()
    {
        using var key = Registry.LocalMachine.OpenSubKey(DnsPolicyPath);
        var value = key?.GetValue(DnsPolicyName);
        // A missing key or value gives null, which RestoreSmartDns later turns back into "no
        // value".
        if (value is null) return null;
        // A value of another kind is refused rather than overwritten, so restore never replaces a
        // policy it could not represent.
        if (key!.GetValueKind(DnsPolicyName) != RegistryValueKind.DWord)
            throw new InvalidDataException("Existing Smart DNS policy is not a DWORD; it has been left unchanged.");
        return (int)value;
    }

    public static void RestoreSmartDns(int? value)
    {
        using var key = Registry.LocalMachine.CreateSubKey(DnsPolicyPath)!;
        // Null means the policy did not exist before; deleting it restores that state, and a value
        // that is already absent is ignored.
        if (value is null) key.DeleteValue(DnsPolicyName, false);
        else key.SetValue(DnsPolicyName, value.Value, RegistryValueKind.DWord);
    }

    public static void RestoreRoutes(RouteRecoveryState state)
    {
        RemoveRoutes(state.AddedRoutes);
        RestoreMetric(state.Physical);
    }

    public static void RestoreHardening(HardeningRecoveryState state)
    {
        // The IPv6 binding is only touched when the record asks for it.
        if (state.RestoreIpv6Binding)
            WindowsManagement.SetIpv6Binding(state.Physical.AdapterId, state.Ipv6Enabled);
        WindowsFirewall.RemoveRules("ZalvoLio-HD-");
        // Physical adapters are restored with required set to true; the TUN adapter with false.
        RestoreHost(state.Physical, true);
        foreach (var physical in state.AdditionalPhysical) RestoreHost(physical, true);
        RestoreHost(state.Tun, false);
        RestoreSmartDns(state.SmartDns);
        RemoveRoutes(state.AddedRoutes);
    }

    public static void RecoverPending()
    {
        var directory = DirectoryPath;
        // Each journal is recovered in turn: hardening first, then firewall, then routes.
        NetworkStateJournal<HardeningRecoveryState>.Recover(directory, "hardening", RestoreHardening);
        NetworkStateJournal<FirewallPolicyState[]>.Recover(directory, "firewall", RestoreFirewall);
        NetworkStateJournal<RouteRecoveryState>.Recover(directory, "routes", RestoreRoutes);
    }

    /// <summary>
    /// Throws while any recovery record still exists. The lock files are opened with FileShare.None
    /// so the check cannot run while another holder keeps a lock open.
    /// </summary>
    internal static void ConfirmRestored(string directory)
    {
        var names = new[] { "hardening", "firewall", "routes" };
        var locks = new List<FileStream>();
        try
        {
            foreach (var name in names)
            {
                try
                {
                    locks.Add(new FileStream(Path.Combine(directory, name + ".lock"),
                        FileMode.Open, FileAccess.Read, FileShare.None));
                }
                catch (FileNotFoundException)
                {
                }
            }
            // Any remaining .json record, matched without regard to case, means restoration has
            // not finished.
            foreach (var path in Directory.EnumerateFileSystemEntries(directory))
                if (names.Any(name => string.Equals(Path.GetFileName(path), name + ".json",
                    StringComparison.OrdinalIgnoreCase)))
                    throw new InvalidOperationException("Network restoration is pending; recovery records were retained.");
        }
        finally
        {
            foreach (var item in locks) item.Dispose();
        }
    }
}
