using System.Diagnostics;
using System.IO;

namespace ZalvoLio.App.Services;

/// <summary>
/// Firewall kill-switch that blocks all outbound traffic except loopback, the
/// engine host, DHCP and the TUN interface.
///
/// The original default firewall policies are journaled before they are changed
/// and restored on rollback.
/// </summary>
internal sealed class KillSwitch : IDisposable
{
    private const string RulePrefix = "ZalvoLio-KS-";
    private static readonly string LogPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "ZalvoLioClient", "killswitch.log");
    /// <summary>
    /// Resolved once from the current process, so the allow rule covers the executable running this
    /// code.
    /// </summary>
    private static readonly string EngineHostExePath = Process.GetCurrentProcess().MainModule?.FileName ?? "";

    private NetworkStateJournal<FirewallPolicyState[]>? _recovery;

    private bool _applied;
    private bool _disposed;

    // ── Rollback ──

    /// <summary>
    /// Restores the firewall to its pre-kill-switch state.
    /// Restores the saved default policies.
    /// </summary>
    public void Rollback()
    {
        Log("Rolling back kill-switch...");
        if (_recovery is null) return;
        _recovery.Restore();
        _recovery.Dispose();
        _recovery = null;
        _applied = false;
        Log("Original firewall policy restored.");
    }

    // ── Apply ──

    /// <summary>
    /// Phase 1: allow only loopback, the engine host, and DHCP before TUN.
    /// </summary>
    public void ApplyPreTun()
    {
        // A second call is ignored until Rollback clears the flag.
        if (_applied) { Log("Kill-switch already applied — skipping"); return; }

        Log("Applying kill-switch (pre-TUN)...");
        // Creating the journal records the current default firewall policies before anything is
        // changed; a retry after a failed call keeps the journal that call made.
        _recovery ??= new NetworkStateJournal<FirewallPolicyState[]>(
            WindowsNetworkState.DirectoryPath, "firewall",
            WindowsNetworkState.CaptureFirewall,
            WindowsNetworkState.RestoreFirewall);

        // Clean up stale rules from previous run.
        WindowsFirewall.RemoveRules(RulePrefix);
        if (string.IsNullOrWhiteSpace(EngineHostExePath))
        {
            throw new InvalidOperationException("Cannot identify the VPN engine executable.");
        }

        // Allow loopback.
        WindowsFirewall.AddRule("ZalvoLio-KS-Loopback", true, remoteAddresses: WindowsFirewall.LoopbackRemoteAddresses);

        // Allow the engine host's outbound proxy/data-plane connections.
        WindowsFirewall.AddRule("ZalvoLio-KS-EngineHost", true, program: EngineHostExePath);

        // DHCP must remain available before the tunnel has a DHCP lease.
        WindowsFirewall.AddRule("ZalvoLio-KS-DHCP-Out", true, protocol: 17,
            localPorts: "68", remotePorts: "67");

        // Block everything else (outbound only).
        WindowsFirewall.BlockOutboundDefaults(_recovery.State);

        Log("  Kill-switch phase 1 applied (pre-TUN)");
        _applied = true;
        Log("Kill-switch applied.");
    }

    /// <summary>
    /// Phase 2: allow egress on the already-created TUN interface.
    /// </summary>
    public void ApplyTunRule(string tunInterfaceAlias)
    {
        // The TUN rule is added only after phase 1; without it, tunnel traffic would hit the Block
        // default.
        if (!_applied) return;

        WindowsFirewall.AddRule("ZalvoLio-KS-TunInterface", true, interfaceAlias: tunInterfaceAlias);

        Log("  Kill-switch phase 2: TUN interface rule added");
    }

    // ── Verification ──

    /// <summary>
    /// Checks whether the kill-switch is properly applied.
    /// Returns a list of problems found, empty if all is well.
    /// </summary>
    public List<string> Verify()
    {
        var problems = new List<string>();

        // 1. Check default policy
        foreach (var policy in WindowsNetworkState.CaptureFirewall())
        {
            // 4 is the Block value for a default outbound policy.
            if (policy.Outbound != 4) // 4 = Block
                problems.Add($"{policy.Name} DefaultOutbound is not Block.");
        }

        // 2. Check rules exist
        var count = WindowsFirewall.CountRules(RulePrefix, true);
        // At least four allow rules with the prefix are expected once both phases have run; before
        // phase 2 this reports a problem.
        if (count < 4) // at minimum: Loopback, Engine-host, DHCP-out, TunInterface
            problems.Add($"Expected 4 allow rules, found {count}.");

        return problems;
    }

    // ── Helpers ──

    private void Log(string msg)
    {
        try { File.AppendAllText(LogPath, $"{DateTime.Now:HH:mm:ss} {msg}\n"); }
        catch { /* best-effort */ }
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        try
        {
            // Only a journal that was created is restored.
            if (_recovery != null)
            {
                Rollback();
            }
        }
        finally
        {
            _recovery?.Dispose();
        }
    }
}
