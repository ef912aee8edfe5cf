/*
 * Applies and reverses host-level hardening around a VPN tunnel: strong host mode on the TUN and
 * physical egress adapters, firewall rules that block DNS on the physical adapters while allowing
 * IPv6 neighbor discovery and DHCPv6, optional LAN bypass rules and private-range routes through
 * the physical gateway, and a registry DNS policy value. Apply first creates a NetworkStateJournal
 * that captures the original state, then reads adapters and routes from that captured state and
 * writes added routes into it. Rollback and Dispose restore through the journal and drop it.
 * Verify compares the live system with the expected rules, registry value, strong host flags and
 * the recorded IPv6 binding.
 */
using Microsoft.Win32;
using System.IO;

namespace ZalvoLio.App.Services;

/// <summary>
/// Network hardening: LAN-bypass routing, Smart Multi-Homed Name Resolution
/// (SMHNR) off, strong host model, and DNS isolation (DNS blocked on the
/// physical egress adapters).
///
/// Output filtering is handled by KillSwitch; this class handles everything else.
/// </summary>
internal sealed class NetworkHardening : IDisposable
{
    /// <summary>
    /// Prefix shared by every rule this class adds; Apply removes all rules with it first, and
    /// Verify counts DNS block rules by a longer form of it.
    /// </summary>
    private const string RulePrefix = "ZalvoLio-HD-";
    private static readonly string LogPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "ZalvoLioClient", "hardening.log");

    private string _physicalNicAlias = "";
    private string _tunAlias = "";
    private int _physicalIfIndex;
    private int _tunIfIndex;
    /// <summary>
    /// Journal of the captured original state; its State also supplies the adapter list and route
    /// inventory that Apply works from, and records the routes Apply adds. Null until Apply, and
    /// null again after a successful Rollback.
    /// </summary>
    private NetworkStateJournal<HardeningRecoveryState>? _recovery;

    private bool _applied;
    private bool _disposed;

    public void Rollback()
    {
        Log("Rolling back network hardening...");
        if (_recovery is null) return;
        _recovery.Restore();
        _recovery.Dispose();
        _recovery = null;
        _applied = false;
        Log("Original network hardening settings restored.");
    }

    public void Apply(string physicalNicAlias, int physicalIfIndex,
        string tunAlias, int tunIfIndex, bool bypassLan, int? ipv6PhysicalIfIndex = null)
    {
        if (_applied) return;
        _physicalNicAlias = physicalNicAlias;
        _physicalIfIndex = physicalIfIndex;
        _tunAlias = tunAlias;
        _tunIfIndex = tunIfIndex;

        Log($"Applying hardening: phys={physicalNicAlias}({physicalIfIndex}), tun={tunAlias}({tunIfIndex}), bypassLan={bypassLan}");
        _recovery = new NetworkStateJournal<HardeningRecoveryState>(
            WindowsNetworkState.DirectoryPath, "hardening",
            () => WindowsNetworkState.CaptureHardening(physicalIfIndex, tunIfIndex, ipv6PhysicalIfIndex),
            WindowsNetworkState.RestoreHardening);

        // Set before any system change, so a second Apply after a partial failure returns at the
        // guard instead of capturing a second journal; only Rollback clears it.
        _applied = true;
        var mainGateway = _recovery.State.Inventory.Routes
            .Where(r => r.AdapterId == _recovery.State.Physical.AdapterId &&
                        r.Prefix == "0.0.0.0/0" && r.Gateway != "0.0.0.0")
            .OrderBy(r => r.Metric).FirstOrDefault()?.Gateway;

        // ── Clean stale rules ──
        WindowsFirewall.RemoveRules(RulePrefix);

        // ── Strong host model: only the VPN host may use the TUN address ──
        WindowsIpHelper.SetStrongHost(_tunIfIndex);

        // ── DNS isolation: block DNS on every physical egress adapter ──
        var dnsAdapters = new List<WindowsIpHelper.AdapterInfo>();
        // The main physical adapter comes first, then the additional ones; each gets strong host
        // mode and two block rules named by adapter Id, so the names stay distinct.
        foreach (var host in _recovery.State.AdditionalPhysical.Prepend(_recovery.State.Physical))
        {
            var iface = WindowsIpHelper.GetAdapter(host.AdapterId);
            dnsAdapters.Add(iface);
            WindowsIpHelper.SetStrongHost(iface.Index);
            WindowsFirewall.AddRule("ZalvoLio-HD-DNS-Block-UDP-" + iface.Id,
                false, interfaceAlias: iface.Name, protocol: 17, remotePorts: "53");
            WindowsFirewall.AddRule("ZalvoLio-HD-DNS-Block-TCP-" + iface.Id,
                false, interfaceAlias: iface.Name, protocol: 6, remotePorts: "53");
        }
        // ICMPv6 (protocol 58) router solicitation, neighbor solicitation and neighbor
        // advertisement stay allowed so IPv6 addressing keeps working.
        foreach (var type in new[] { 133, 135, 136 })
        {
            WindowsFirewall.AddRule("ZalvoLio-HD-IPv6-Control-" + type, true,
                protocol: 58, icmpTypesCodes: $"{type}:*");
        }
        // DHCPv6 traffic from client port 546 to server port 547.
        WindowsFirewall.AddRule("ZalvoLio-HD-DHCPv6-Out", true, protocol: 17,
            localPorts: "546", remotePorts: "547");

        // ── LAN bypass: physical-interface-only allow rules (output filtered by kill-switch) ──
        foreach (var rule in WindowsFirewall.PlanLanBypassRules(
            bypassLan, dnsAdapters, mainGateway))
        {
            WindowsFirewall.AddRule(RulePrefix + rule.NameSuffix, true,
                interfaceAlias: rule.Adapter, remoteAddresses: rule.Addresses);
        }

        // ── SMHNR: disable via registry ──
        using (var key = Registry.LocalMachine.CreateSubKey(WindowsNetworkState.DnsPolicyPath))
        {
            key.SetValue(WindowsNetworkState.DnsPolicyName, 1, RegistryValueKind.DWord);
        }

        // ── LAN bypass routes (in addition to route isolation) ──
        if (bypassLan && !string.IsNullOrEmpty(mainGateway))
        {
            foreach (var prefix in new[] { "10.0.0.0/8", "172.16.0.0/12", "192.168.0.0/16" })
            {
                var plan = WindowsNetworkState.PlanRoute(
                    _recovery.State.Inventory, prefix, _physicalIfIndex, mainGateway, 1);
                if (plan is null) continue;
                _recovery.State.AddedRoutes.Add(plan);
                // Saved before the route is created, so a crash in between still leaves the route
                // journaled for restore; a false result drops it again, so restore leaves alone a
                // route it did not add.
                _recovery.Save();
                if (!WindowsIpHelper.CreateRoute(plan))
                {
                    _recovery.State.AddedRoutes.Remove(plan);
                    _recovery.Save();
                }
            }
            Log("  LAN bypass routes added");
        }

        _applied = true;
        Log("Network hardening applied.");
    }

    public List<string> Verify()
    {
        var problems = new List<string>();

        if (_recovery is not null && WindowsManagement.IsIpv6Bound(
                _recovery.State.Physical.AdapterId) !=
            _recovery.State.Ipv6Enabled)
        {
            problems.Add("Physical IPv6 binding differs from its original state");
        }

        // Smart DNS
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(WindowsNetworkState.DnsPolicyPath);
            var value = key?.GetValue(WindowsNetworkState.DnsPolicyName);
            // A non-int value makes the cast throw, which is then reported as unreadable rather
            // than not set.
            if (value is null || (int)value != 1)
                problems.Add("Smart DNS registry key not set");
        }
        catch { problems.Add("Cannot read Smart DNS registry key"); }

        // Block rules
        var blockCount = WindowsFirewall.CountRules("ZalvoLio-HD-DNS-", false);
        // Two rules (UDP and TCP) per adapter: the main adapter plus two additional ones gives 2 *
        // (1 + 2) = 6. Without a journal, 2 are expected.
        var expected = 2 * (1 + (_recovery?.State.AdditionalPhysical.Length ?? 0));
        if (blockCount != expected)
            problems.Add($"Expected {expected} DNS block rules, found {blockCount}");
        if (_recovery is not null)
        {
            foreach (var host in _recovery.State.AdditionalPhysical.Prepend(_recovery.State.Physical))
            {
                var current = WindowsIpHelper.GetAdapter(host.AdapterId);
                var status = WindowsIpHelper.CaptureHost(current.Index);
                // Any protocol entry with send or receive forwarding switched on means weak host
                // behavior on that adapter.
                if (status.Protocols.Any(p => p.Send || p.Receive))
                    problems.Add("Strong host mode is not enabled on a physical egress adapter.");
            }
        }

        return problems;
    }

    private static void Log(string msg)
    {
        try
        {
            File.AppendAllText(LogPath, $"{DateTime.Now:HH:mm:ss} {msg}\n");
        }
        catch { /* best-effort */ }
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        try
        {
            // If Restore throws, Rollback leaves the journal set and the finally disposes it;
            // after a successful Rollback it is already null.
            if (_recovery is not null) Rollback();
        }
        finally
        {
            _recovery?.Dispose();
        }
    }
}
