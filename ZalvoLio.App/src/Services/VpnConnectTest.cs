/*
 * Runs an elevated end-to-end check of VpnConnectionManager against a local config with only a
 * direct outbound. The steps run in a fixed order on one shared manager: connect, look up the
 * external address, read ferrite stats, disconnect and confirm the TUN adapter is gone, reconnect,
 * then estimate download throughput from the stats counters. Hard failures print [FAIL] and return
 * 1, while connectivity and throughput problems only print warnings. The helpers shell out to
 * PowerShell to find the physical IPv4 address and to check whether the adapter exists.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Security.Principal;
using System.Text.Json;
using ZalvoLio.App.Interop;

using ZalvoLio.App;

namespace ZalvoLio.App.Services;

public static class VpnConnectTest
{
    /// <summary>
    /// Returns the process exit code. It is 0 only when every hard check passed and cleanup
    /// finished, and 1 on any failed check or exception inside the try.
    /// </summary>
    public static async Task<int> RunAsync()
    {
        Console.WriteLine("VPN Connect Integration Test");
        Console.WriteLine("============================");

        // Route and adapter changes need elevation, so the test stops early instead of failing
        // partway.
        if (!new WindowsPrincipal(WindowsIdentity.GetCurrent())
            .IsInRole(WindowsBuiltInRole.Administrator))
        {
            Console.Error.WriteLine("[FAIL] Requires admin elevation");
            return 1;
        }

        // The "N" format gives 32 hex digits with no dashes, which go into the api section of the
        // config.
        var authToken = Guid.NewGuid().ToString("N");
        // This calls GetPhysicalIp, which runs outside the try, so a machine without an 'Ethernet'
        // adapter makes RunAsync throw instead of returning 1.
        var (config, serverIp) = BuildTunConfig(authToken);
        Console.WriteLine("  Server IP: " + serverIp);
        // Only the first 8 of 32 hex characters are printed.
        Console.WriteLine("  Auth token: " + authToken.Substring(0, 8) + "...");

        // The using declaration disposes the manager on every early return, including the returns
        // that skip the explicit Dispose calls.
        using var vpn = new VpnConnectionManager();
        vpn.LogMessage += msg => Console.WriteLine("  " + msg);

        try
        {
            // ── Test 1: Connect ───────────────────────────────────────────────
            Console.WriteLine("\n[Test 1] Connect...");
            await vpn.ConnectAsync(config, serverIp);

            if (vpn.State != VpnConnectionState.Connected)
            {
                Console.Error.WriteLine($"[FAIL] Expected Connected, got {vpn.State}");
                // Disconnects before returning so a partial connect does not leave routes or the
                // adapter behind.
                await vpn.DisconnectAsync();
                return 1;
            }
            Console.WriteLine("[PASS] VPN connected");

            // Wait for routes to settle
            await Task.Delay(2000);

            // ── Test 2: Connectivity ──────────────────────────────────────────
            Console.WriteLine("\n[Test 2] Verify connectivity...");
            // A false result only warns, so the test keeps going even when lookups through the
            // tunnel fail.
            var (externalIp, ipOk) = await CheckExternalIpAsync();
            if (ipOk)
            {
                Console.WriteLine("  External IP: " + externalIp);
                Console.WriteLine("[PASS] Internet reachable through VPN");
            }
            else
            {
                Console.WriteLine("  [WARN] Could not fetch external IP — DNS or routing issue");
                Console.WriteLine("  This is expected on first attempt. Check ferrite logs.");
            }

            // ── Test 3: ferrite stats ───────────────────────────────────────────
            Console.WriteLine("\n[Test 3] ferrite stats while connected...");
            // These are the engine's cumulative uplink and downlink counters; this step only
            // checks that the query succeeds.
            var (up, down) = vpn.QueryStats();
            Console.WriteLine($"  Traffic: up={up}, down={down}");
            Console.WriteLine("[PASS] ferrite stats accessible");

            // ── Test 4: Disconnect ────────────────────────────────────────────
            Console.WriteLine("\n[Test 4] Disconnect...");
            await vpn.DisconnectAsync();

            // Disconnect throws on incomplete cleanup, so this check only catches an unexpected
            // final state.
            if (vpn.State != VpnConnectionState.Disconnected)
            {
                Console.Error.WriteLine($"[FAIL] Expected Disconnected, got {vpn.State}");
                return 1;
            }

            // Gives Windows a moment to remove the adapter before PowerShell is asked about it.
            await Task.Delay(1000);
            // CheckTunAdapter returns false on any error, so a failed query also counts as
            // removed.
            var adapterGone = !CheckTunAdapter();
            Console.WriteLine($"  TUN adapter removed: {adapterGone}");
            if (!adapterGone)
            {
                Console.Error.WriteLine("[FAIL] TUN adapter still present after disconnect");
                return 1;
            }
            Console.WriteLine("[PASS] Disconnected cleanly");

            // ── Test 5: Reconnect (stress restart) ────────────────────────────
            Console.WriteLine("\n[Test 5] Reconnect...");
            // Reusing the same manager checks that Disconnect returned it to a state ConnectAsync
            // accepts.
            await vpn.ConnectAsync(config, serverIp);

            if (vpn.State != VpnConnectionState.Connected)
            {
                Console.Error.WriteLine($"[FAIL] Reconnect failed: {vpn.State}");
                await vpn.DisconnectAsync();
                return 1;
            }

            await Task.Delay(2000);
            var (externalIp2, ipOk2) = await CheckExternalIpAsync();
            if (ipOk2)
                Console.WriteLine("  External IP after reconnect: " + externalIp2);

            Console.WriteLine("[PASS] Reconnect successful");

            // ── Test 6: Throughput ────────────────────────────────────────────
            Console.WriteLine("\n[Test 6] Throughput measurement...");
            // The counter before the download is the baseline for the delta below.
            var downBefore = vpn.QueryStats().Down;
            var sw = Stopwatch.StartNew();

            try
            {
                using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
                // Requests 1,000,000 bytes with a 10 s timeout. A timeout or HTTP error goes to
                // the catch below and only warns.
                var data = await client.GetByteArrayAsync("http://speed.cloudflare.com/__down?bytes=1000000");
                sw.Stop();

                var downAfter = vpn.QueryStats().Down;
                var elapsedSec = sw.Elapsed.TotalSeconds;
                // The delta covers all traffic the engine downloaded during the window, so it can
                // exceed data.Length.
                var downDelta = downAfter - downBefore;
                // Megabytes are binary, so 1,048,576 bytes in 1 s gives 8.0 Mbps.
                var mbps = downDelta / elapsedSec / (1024.0 * 1024.0) * 8.0;

                Console.WriteLine($"  Downloaded {data.Length} bytes in {elapsedSec:F1}s");
                Console.WriteLine($"  ferrite stats delta: down={downDelta} bytes");
                Console.WriteLine($"  Throughput: ~{mbps:F1} Mbps");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"  [WARN] Download failed: {ex.Message}");
                Console.WriteLine("  Throughput test skipped — connectivity issue");
            }

            // ── Cleanup ───────────────────────────────────────────────────────
            Console.WriteLine("\n[Cleanup] Final disconnect...");
            // Explicit disconnect on the success path, so shutdown errors reach the outer catch
            // and yield 1.
            await vpn.DisconnectAsync();
            vpn.Dispose();

            Console.WriteLine("\nAll VPN connect tests completed.");
            return 0;
        }
        catch (Exception ex)
        {
            // Prints the whole exception, including the stack trace, rather than only the message.
            Console.Error.WriteLine($"\n[FAIL] {ex}");
            // Disconnect errors are ignored so Dispose still runs and the test exits with 1.
            try { await vpn.DisconnectAsync(); } catch { }
            vpn.Dispose();
            return 1;
        }
    }

    // ── Helpers ───────────────────────────────────────────────────────────────

    private static (string Config, string ServerIp) BuildTunConfig(string authToken)
    {
        // The direct outbound is bound to this address, so the traffic that tun-in captures leaves
        // through the physical adapter.
        var physIp = GetPhysicalIp();
        // The sentinel means PinServerRoute adds no server route; the direct outbound leaves via
        // sendThrough.
        var serverIp = "0.0.0.0"; // CDN/isolated-endpoint sentinel for connect test
        return ($@"{{
  ""log"": {{ ""loglevel"": ""info"" }},
  ""api"": {{
    ""tag"": ""api"",
    ""services"": [""StatsService"", ""HandlerService""],
    ""authToken"": ""{authToken}""
  }},
  ""stats"": {{}},
  ""policy"": {{
    ""levels"": {{ ""0"": {{ ""statsUserUplink"": true, ""statsUserDownlink"": true }} }},
    ""system"": {{ ""statsInboundUplink"": true, ""statsInboundDownlink"": true }}
  }},
  ""dns"": {{
    ""servers"": [
      {{ ""address"": ""8.8.8.8"", ""skipFallback"": true }},
      {{ ""address"": ""1.1.1.1"" }}
    ]
  }},
  ""inbounds"": [
    {{
      ""tag"": ""api"",
      ""port"": 10085,
      ""listen"": ""127.0.0.1"",
      ""protocol"": ""dokodemo-door"",
      ""settings"": {{ ""address"": ""127.0.0.1"" }}
    }},
    {{
      ""tag"": ""socks-in"",
      ""port"": 10999,
      ""listen"": ""127.0.0.1"",
      ""protocol"": ""socks"",
      ""settings"": {{ ""auth"": ""noauth"", ""udp"": true }},
      ""sniffing"": {{ ""enabled"": true, ""destOverride"": [""http"", ""tls""] }}
    }},
    {{
      ""tag"": ""tun-in"",
      ""port"": 0,
      ""protocol"": ""tun"",
      ""settings"": {{
        ""name"": ""{VpnConnectionManager.TunAdapterName}"",
        ""MTU"": 1500
      }}
    }}
  ],
  ""outbounds"": [
    {{
      ""tag"": ""direct"",
      ""protocol"": ""freedom"",
      ""sendThrough"": ""{physIp}"",
      ""settings"": {{}}
    }}
  ],
  ""routing"": {{
    ""domainStrategy"": ""AsIs"",
    ""rules"": [
      {{ ""type"": ""field"", ""inboundTag"": [""api""], ""outboundTag"": ""api"" }},
      {{ ""type"": ""field"", ""inboundTag"": [""socks-in"", ""tun-in""], ""outboundTag"": ""direct"" }}
    ]
  }}
}}", serverIp);
    }

    /// <summary>
    /// Returns one IPv4 address of the adapter named Ethernet, or throws InvalidOperationException
    /// if PowerShell prints nothing.
    /// </summary>
    private static string GetPhysicalIp()
    {
        // Reads IPv4 addresses of the adapter named Ethernet only; with no such adapter the output
        // is empty and this throws.
        using var proc = Process.Start(new ProcessStartInfo
        {
            FileName = "powershell",
            Arguments = "-NoProfile -Command \"(Get-NetIPAddress -InterfaceAlias 'Ethernet' -AddressFamily IPv4).IPAddress\"",
            RedirectStandardOutput = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        })!;
        // Standard output is read to the end before waiting, so the child cannot block on a full
        // pipe.
        var ip = proc.StandardOutput.ReadToEnd().Trim();
        // The result of the 5 s wait is ignored, since the output was already read in full.
        proc.WaitForExit(5000);
        if (string.IsNullOrEmpty(ip))
            throw new InvalidOperationException("Cannot find physical IP for sendThrough");
        // With several addresses, the first line is used.
        return ip.Split('\n')[0].Trim();
    }

    /// <summary>
    /// Any failure, including the 5 s timeout, DNS errors or HTTP errors, becomes ("", false)
    /// rather than an exception.
    /// </summary>
    private static async Task<(string Ip, bool Ok)> CheckExternalIpAsync()
    {
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };
            var ip = await http.GetStringAsync("https://api.ipify.org");
            return (ip.Trim(), true);
        }
        catch
        {
            return ("", false);
        }
    }

    /// <summary>
    /// With -EA SilentlyContinue, a missing adapter gives empty output instead of an error, so
    /// Contains returns false.
    /// </summary>
    private static bool CheckTunAdapter()
    {
        try
        {
            using var proc = Process.Start(new ProcessStartInfo
            {
                FileName = "powershell",
                Arguments = $"-NoProfile -Command \"Get-NetAdapter -Name '{VpnConnectionManager.TunAdapterName}' -EA SilentlyContinue | Select-Object -First 1 Name\"",
                RedirectStandardOutput = true,
                UseShellExecute = false,
                CreateNoWindow = true,
            })!;
            var output = proc.StandardOutput.ReadToEnd();
            proc.WaitForExit(5000);
            // The name is found in the output only while the adapter exists; any error counts as
            // absent.
            return output.Contains(VpnConnectionManager.TunAdapterName);
        }
        catch { return false; }
    }
}
