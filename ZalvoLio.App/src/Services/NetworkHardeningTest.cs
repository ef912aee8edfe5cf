/*
 * Runs a manual, Windows-only smoke test. It starts a TUN tunnel whose only outbound discards
 * traffic, then applies NetworkHardening between the physical default-route adapter and the TUN
 * adapter. It checks IPv6, DNS, LAN routes and weak-host settings through PowerShell and nslookup,
 * rolls back, and prints what is left. The order matters: connect before looking up indexes, Apply
 * before the checks, Rollback before the after-rollback queries, and disconnect last. The method
 * returns 1 only when the VPN does not reach Connected; failed or warned checks still end with 0.
 */
using System.Diagnostics;

namespace ZalvoLio.App.Services;

/// <summary>
/// Точка входа для ручного smoke-теста сетевой защиты TUN-режима.
/// Проверяет: изоляция DNS на физике, Strong Host Model, LAN-bypass, IPv6-отключение, rollback.
/// </summary>
public static class NetworkHardeningTest
{
    public static async Task<int> RunAsync()
    {
        Console.WriteLine("Network Hardening Test");
        Console.WriteLine("======================");

        // Идемпотентность: rollback без предварительного apply должен быть безопасен
        Console.WriteLine("\n[Test 0] Rollback idempotent (no prior apply)...");
        // A fresh instance rolls back before any Apply; the PASS line only means no exception was
        // thrown.
        var preRb = new NetworkHardening();
        preRb.Rollback();
        Console.WriteLine("[PASS] Rollback safe on clean state");

        // Запустить VPN
        Console.WriteLine("\n[Setup] Starting ferrite with TUN...");
        // The random token fills the API authToken, and all TUN traffic is routed to blackhole, so
        // nothing leaves through the tunnel during the test.
        var config = BuildBlackholeConfig(Guid.NewGuid().ToString("N"));
        var vpn = new VpnConnectionManager();
        vpn.LogMessage += msg => Console.WriteLine($"  [vpn] {msg}");
        await vpn.ConnectAsync(config, "0.0.0.0");

        // This is the only early exit; hardening has not been applied yet, so there is nothing to
        // roll back.
        if (vpn.State != VpnConnectionState.Connected)
        {
            Console.Error.WriteLine($"[FAIL] Connect failed: {vpn.State}");
            return 1;
        }

        // Neither lookup is checked: an empty alias or an index of -1 is passed on as is to Apply
        // and to every query below.
        var physAlias = GetPhysicalAlias();
        var physIndex = GetInterfaceIndex(physAlias);
        // The TUN adapter is found by the same name given to the tun inbound in
        // BuildBlackholeConfig.
        var tunIndex = GetInterfaceIndex("VLESS.io VPN");

        Console.WriteLine($"  Physical: {physAlias} (ifIndex={physIndex})");
        Console.WriteLine($"  TUN: VLESS.io VPN (ifIndex={tunIndex})");

        // Применить hardening
        Console.WriteLine("\n[Apply] Applying network hardening (LAN bypass=ON)...");
        var nh = new NetworkHardening();
        // The LAN bypass routes checked in V3 depend on bypassLan being true here.
        nh.Apply(physAlias, physIndex, "VLESS.io VPN", tunIndex, bypassLan: true);

        // Issues are only printed; the external checks below run either way.
        var issues = nh.Verify();
        if (issues.Count > 0)
        {
            foreach (var i in issues) Console.Error.WriteLine($"  Issue: {i}");
        }
        else
        {
            Console.WriteLine("  Internal verification: PASS");
        }

        // --- Внешние проверки ---

        // 1. IPv6 disabled
        Console.WriteLine("\n[V1] IPv6 disabled on physical NIC...");
        // The alias is escaped so it stays inside the single-quoted PowerShell literal; PASS needs
        // the printed Enabled value to contain False, in any letter case.
        var ip6 = RunPS($"(Get-NetAdapterBinding -Name '{EscapePS(physAlias)}' -ComponentID ms_tcpip6).Enabled").Trim();
        Console.WriteLine($"  ms_tcpip6 Enabled: {ip6}");
        if (ip6.Contains("False", StringComparison.OrdinalIgnoreCase))
            Console.WriteLine("[PASS] IPv6 disabled");
        else
            Console.Error.WriteLine("[FAIL] IPv6 still enabled");

        // 2. DNS blocked (test with known DNS server)
        Console.WriteLine("\n[V2] DNS blocked on physical NIC...");
        var dnsResult = RunCmd("nslookup", "google.com 4.2.2.2", 5000);
        var dnsFailed = dnsResult.output.Contains("timed out") || dnsResult.output.Contains("can't find")
            || dnsResult.output.Contains("refused") || dnsResult.exitCode != 0;
        Console.WriteLine($"  nslookup google.com 4.2.2.2: {(dnsFailed ? "blocked" : "succeeded?!")}");
        if (dnsFailed)
            Console.WriteLine("[PASS] DNS blocked on physical");
        else
            Console.WriteLine("[WARN] DNS query might have succeeded — check manually");

        // 3. LAN bypass routes exist
        Console.WriteLine("\n[V3] LAN bypass (RFC1918 routes via physical)...");
        var lanRoutes = RunPS(
            $"Get-NetRoute -InterfaceIndex {physIndex} | " +
            "Where-Object { $_.DestinationPrefix -in '10.0.0.0/8','172.16.0.0/12','192.168.0.0/16' } | Measure-Object | Select-Object -ExpandProperty Count").Trim();
        Console.WriteLine($"  RFC1918 routes on physical: {lanRoutes}/3");
        if (lanRoutes == "3")
            Console.WriteLine("[PASS] LAN bypass routes present");
        else
            Console.Error.WriteLine("[FAIL] Missing LAN bypass routes");

        // 4. Strong Host Model
        Console.WriteLine("\n[V4] Strong Host Model...");
        // PASS needs both the physical and the TUN interface to report Disabled; otherwise only a
        // WARN is printed.
        var weakSend = RunPS($"(Get-NetIPInterface -InterfaceIndex {physIndex} -AddressFamily IPv4).WeakHostSend").Trim();
        var weakSendTun = RunPS($"(Get-NetIPInterface -InterfaceIndex {tunIndex} -AddressFamily IPv4).WeakHostSend").Trim();
        Console.WriteLine($"  Physical WeakHostSend: {weakSend}");
        Console.WriteLine($"  TUN WeakHostSend: {weakSendTun}");
        if (weakSend.Contains("Disabled") && weakSendTun.Contains("Disabled"))
            Console.WriteLine("[PASS] Strong Host Model active");
        else
            Console.Error.WriteLine("[WARN] Weak host not fully disabled");

        // Rollback
        Console.WriteLine("\n[Rollback] Rolling back all hardening...");
        // After this point the queries only print values; none of them gives PASS or FAIL.
        nh.Rollback();

        // Verify rollback
        Console.WriteLine("\n[Verify rollback]");
        var ip6After = RunPS($"(Get-NetAdapterBinding -Name '{EscapePS(physAlias)}' -ComponentID ms_tcpip6).Enabled").Trim();
        Console.WriteLine($"  IPv6 restored: {ip6After}");

        // With SilentlyContinue, a missing key or value prints nothing, so empty output is
        // reported as removed.
        var smRegAfter = RunPS("Get-ItemProperty -Path 'HKLM:\\SOFTWARE\\Policies\\Microsoft\\Windows NT\\DNSClient' -Name DisableSmartNameResolution -ErrorAction SilentlyContinue").Trim();
        Console.WriteLine($"  Smart DNS registry: {(string.IsNullOrEmpty(smRegAfter) ? "removed" : "still present")}");

        // Hardening firewall rules are recognised only by the ZalvoLio-HD- display-name prefix.
        var hdRulesAfter = RunPS("Get-NetFirewallRule | Where-Object { $_.DisplayName -like 'ZalvoLio-HD-*' } | Measure-Object | Select-Object -ExpandProperty Count").Trim();
        Console.WriteLine($"  Hardening firewall rules: {hdRulesAfter} remaining");

        // This is the same count as V3, now taken after rollback.
        var lanRoutesAfter = RunPS(
            $"Get-NetRoute -InterfaceIndex {physIndex} | " +
            "Where-Object { $_.DestinationPrefix -in '10.0.0.0/8','172.16.0.0/12','192.168.0.0/16' } | Measure-Object | Select-Object -ExpandProperty Count").Trim();
        Console.WriteLine($"  LAN routes remaining: {lanRoutesAfter}");

        var weakSendAfter = RunPS($"(Get-NetIPInterface -InterfaceIndex {physIndex} -AddressFamily IPv4).WeakHostSend").Trim();
        Console.WriteLine($"  WeakHostSend restored: {weakSendAfter}");

        // Остановить VPN
        await vpn.DisconnectAsync();
        vpn.Dispose();

        Console.WriteLine("\n======================");
        Console.WriteLine("Network hardening test completed.");
        return 0;
    }

    private static string BuildBlackholeConfig(string authToken)
    {
        return $$"""
        {
          "log": { "loglevel": "info" },
          "api": { "tag": "api", "services": ["StatsService"], "authToken": "{{authToken}}" },
          "stats": {},
          "policy": { "levels": { "0": { "statsUserUplink": true, "statsUserDownlink": true } }, "system": { "statsInboundUplink": true, "statsInboundDownlink": true } },
          "inbounds": [
            { "tag": "api", "port": 10085, "listen": "127.0.0.1", "protocol": "dokodemo-door", "settings": { "address": "127.0.0.1" } },
            { "tag": "tun-in", "port": 0, "protocol": "tun", "settings": { "name": "VLESS.io VPN", "MTU": 1500 } }
          ],
          "outbounds": [{ "tag": "blackhole", "protocol": "blackhole", "settings": {} }],
          "routing": { "rules": [
            { "type": "field", "inboundTag": ["api"], "outboundTag": "api" },
            { "type": "field", "inboundTag": ["tun-in"], "outboundTag": "blackhole" }
          ] }
        }
        """;
    }

    private static string GetPhysicalAlias()
    {
        return RunPS(
            "Get-NetRoute -DestinationPrefix '0.0.0.0/0' | " +
            "Where-Object { $_.InterfaceAlias -ne 'VLESS.io VPN' -and $_.NextHop -ne '0.0.0.0' } | " +
            "Select-Object -First 1 -ExpandProperty InterfaceAlias").Trim();
    }

    /// <summary>
    /// A missing adapter prints nothing because of -EA SilentlyContinue, TryParse then fails, and
    /// -1 is returned; output "12" gives 12.
    /// </summary>
    private static int GetInterfaceIndex(string alias)
    {
        var r = RunPS($"(Get-NetAdapter -Name '{EscapePS(alias)}' -EA SilentlyContinue).InterfaceIndex").Trim();
        return int.TryParse(r, out var idx) ? idx : -1;
    }

    // Экранирование значения для подстановки в одинарные кавычки PowerShell
    private static string EscapePS(string value)
    {
        // Null becomes empty. Double quotes are dropped because RunPS wraps the whole command in
        // double quotes. The ASCII single quote and both typographic single quotes, which
        // PowerShell also treats as single quotes, are doubled, so O'Neil becomes O''Neil.
        return (value ?? "").Replace("\"", "").Replace("'", "''")
            .Replace("\u2018", "\u2018\u2018").Replace("\u2019", "\u2019\u2019");
    }

    /// <summary>
    /// The command is placed inside -Command "…". Only stdout is captured, the exit code is
    /// ignored, and stdout is read to the end before the bounded 10-second wait.
    /// </summary>
    private static string RunPS(string command)
    {
        var psi = new ProcessStartInfo
        {
            FileName = "powershell",
            Arguments = $"-NoProfile -Command \"{command}\"",
            RedirectStandardOutput = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        using var p = Process.Start(psi)!;
        var output = p.StandardOutput.ReadToEnd();
        p.WaitForExit(10000);
        return output;
    }

    private static (string output, int exitCode) RunCmd(string exe, string args, int timeoutMs = 10000)
    {
        var psi = new ProcessStartInfo
        {
            FileName = exe,
            Arguments = args,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        using var p = Process.Start(psi)!;
        // Stdout is read to the end before stderr, so the result is stdout text followed by stderr
        // text.
        var output = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
        p.WaitForExit(timeoutMs);
        return (output, p.ExitCode);
    }
}
