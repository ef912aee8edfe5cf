/*
 * Captures the Windows networking state a VPN session changes (firewall policy, interface metrics
 * and host settings, routes, IPv6 binding and the Smart DNS registry policy) and puts it back.
 * Capture methods build recovery records from WindowsIpHelper, WindowsFirewall and
 * WindowsManagement, and the Restore methods undo them in a fixed order. RecoverPending replays
 * the hardening, firewall and routes journals kept under one storage directory. ConfirmRestored
 * then checks that none of their records remain.
 */
using Microsoft.Win32;

namespace ZalvoLio.App.Services;

/// <summary>Captures and restores Windows-owned VPN networking state.</summary>
internal static class WindowsNetworkState
{
    internal const string DnsPolicyPath =
        @"SOFTWARE\Policies\Microsoft\Windows NT\DNSClient";
    internal const string DnsPolicyName = "DisableSmartNameResolution";

    public static string DirectoryPath => PrivilegedStorage.DirectoryFor("NetworkState");

    public static FirewallPolicyState[] CaptureFirewall() => WindowsFirewall.Capture();

    public static void RestoreFirewall(FirewallPolicyState[] state) =>
        WindowsFirewall.Restore(state);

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
        // A second host capture is taken only when an IPv6 physical index is supplied.
        var additional = ipv6PhysicalIndex is { } index
            ? WindowsIpHelper.CaptureHost(index)
            : null;
        return new()
        {
            Physical = physical,
            AdditionalPhysical = additional is not null && additional.AdapterId != physical.AdapterId
                ? [additional]
                : [],
            Tun = WindowsIpHelper.CaptureHost(tunIndex),
            Inventory = WindowsIpHelper.CaptureInventory(),
            Ipv6Enabled = WindowsManagement.IsIpv6Bound(physical.AdapterId),
            RestoreIpv6Binding = false,
            SmartDns = CaptureSmartDns(),
        };
    }

    public static void RestoreMetric(InterfaceMetricState state) =>
        WindowsIpHelper.RestoreMetric(state);

    public static void RestoreHost(InterfaceHostState state, bool required) =>
        WindowsIpHelper.RestoreHost(state, required);

    public static NetworkRouteState? PlanRoute(
        RouteInventory inventory,
        string prefix,
        int index,
        string gateway,
        int metric)
    {
        var parsedPrefix = WindowsIpHelper.ParsePrefix(prefix);
        var parsedGateway = WindowsIpHelper.SockaddrInet.FromAddress(gateway);
        // Throws when the prefix and next hop differ in IP family or the metric is negative.
        if (parsedPrefix.Prefix.Family != parsedGateway.Family || metric < 0)
            throw new ArgumentException(
                "VPN route prefix and next hop must use the same IP family and a valid metric.");
        // Prefix and gateway are rewritten to canonical text, and inventory entries are parsed the
        // same way, so the same address spelled two ways still matches.
        prefix = parsedPrefix.ToString();
        gateway = parsedGateway.ToAddress().ToString();
        // Single throws unless exactly one inventory adapter has this index.
        var adapter = inventory.Adapters.Single(a => a.Index == index).Id;
        // Returning null means an identical prefix and gateway already exists on that adapter; the
        // metric is not compared.
        if (inventory.Routes.Any(r => r.AdapterId == adapter &&
            WindowsIpHelper.ParsePrefix(r.Prefix).ToString() == prefix &&
            WindowsIpHelper.SockaddrInet.FromAddress(r.Gateway).ToAddress().ToString() == gateway))
            return null;
        return new()
        {
            AdapterId = adapter,
            Prefix = prefix,
            Gateway = gateway,
            Metric = metric,
        };
    }

    public static void RemoveRoutes(IEnumerable<NetworkRouteState> routes)
    {
        // Reversal removes the most recently added routes first.
        foreach (var route in routes.Reverse())
            WindowsIpHelper.RemoveRoute(route);
    }

    public static int? CaptureSmartDns()
    {
        using var key = Registry.LocalMachine.OpenSubKey(DnsPolicyPath);
        object? value = key?.GetValue(DnsPolicyName);
        // A missing key or value yields null, which RestoreSmartDns turns into deleting the value.
        if (value is null) return null;
        // value is non-null only when the key opened, and a non-DWORD policy throws rather than
        // being captured.
        if (key!.GetValueKind(DnsPolicyName) != RegistryValueKind.DWord)
            throw new InvalidDataException("Existing Smart DNS policy is not a DWORD; it has been left unchanged.");
        return (int)value;
    }

    public static void RestoreSmartDns(int? value)
    {
        using var key = Registry.LocalMachine.CreateSubKey(DnsPolicyPath);
        // Passing false makes deletion of an absent value a no-op instead of an error.
        if (value is null) key.DeleteValue(DnsPolicyName, false);
        else key.SetValue(DnsPolicyName, value.Value, RegistryValueKind.DWord);
    }

    public static void RestoreRoutes(RouteRecoveryState state)
    {
        // Restore the host-selected metric last: it is the pre-VPN owner state.
        RemoveRoutes(state.AddedRoutes);
        // Added routes are removed before the saved interface metric is reapplied.
        RestoreMetric(state.Physical);
    }

    public static void RestoreHardening(HardeningRecoveryState state)
    {
        if (state.RestoreIpv6Binding)
            WindowsManagement.SetIpv6Binding(state.Physical.AdapterId, state.Ipv6Enabled);
        // All firewall rules with this name prefix are removed.
        WindowsFirewall.RemoveRules("ZalvoLio-HD-");
        // Physical adapters are restored with required true, while the TUN adapter is passed
        // false.
        RestoreHost(state.Physical, true);
        foreach (var adapter in state.AdditionalPhysical)
            RestoreHost(adapter, true);
        RestoreHost(state.Tun, false);
        RestoreSmartDns(state.SmartDns);
        RemoveRoutes(state.AddedRoutes);
    }

    /// <summary>Recovers every independently pending network restoration journal.</summary>
    public static void RecoverPending()
    {
        var directory = DirectoryPath;
        // Hardening, firewall and routes are recovered in this order, each from its own journal.
        NetworkStateJournal<HardeningRecoveryState>.Recover(
            directory, "hardening", RestoreHardening);
        NetworkStateJournal<FirewallPolicyState[]>.Recover(
            directory, "firewall", RestoreFirewall);
        NetworkStateJournal<RouteRecoveryState>.Recover(
            directory, "routes", RestoreRoutes);
    }

    internal static void ConfirmRestored(string directory)
    {
        string[] names = ["hardening", "firewall", "routes"];
        var held = new List<FileStream>();
        try
        {
            foreach (var name in names)
            {
                try
                {
                    // Each existing lock is opened with FileShare.None and held across the scan; a
                    // missing lock file is skipped.
                    held.Add(new FileStream(Path.Combine(directory, $"{name}.lock"),
                        FileMode.Open, FileAccess.Read, FileShare.None));
                }
                catch (FileNotFoundException) { }
            }
            foreach (var path in Directory.EnumerateFileSystemEntries(directory))
            {
                var file = Path.GetFileName(path);
                // Any remaining journal record, matched case-insensitively, means restoration is
                // still pending.
                if (names.Any(name => file.Equals($"{name}.json", StringComparison.OrdinalIgnoreCase)))
                    throw new InvalidOperationException(
                        "Network restoration is pending; recovery records were retained.");
            }
        }
        finally
        {
            // The locks are released whether or not the scan throws.
            foreach (var stream in held) stream.Dispose();
        }
    }
}
