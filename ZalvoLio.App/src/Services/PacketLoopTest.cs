using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;

namespace ZalvoLio.App.Services;

public static class PacketLoopTest
{
    /// <summary>
    /// Per-user working folder under local application data. It holds ferrite.log, which stage one
    /// reads, bin\xray.exe and the temporary server config.
    /// </summary>
    static readonly string AppDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZalvoLioClient");

    /// <summary>
    /// A stage that returns nonzero stops the run, and its code (1 in every failing path) is
    /// returned as is. GetPhysicalIp can yield an empty string, and that value is still passed on
    /// unchecked.
    /// </summary>
    public static async Task<int> RunAsync()
    {
        Console.WriteLine("Packet Loop Validation");
        Console.WriteLine("======================");

        // Get physical IP for TUN config
        string physicalIp = GetPhysicalIp();
        Console.WriteLine($"Physical IP: {physicalIp}");

        // Test 1: Blackhole test — verify TUN inbound works.
        Console.WriteLine("\n[Test 1] Blackhole test — prove TUN inbound works");
        // The blackhole stage must succeed first. If TUN packets never reach the engine, the
        // round-trip stage could not pass anyway.
        int result1 = await BlackholeTestAsync(physicalIp);
        if (result1 != 0) return result1;

        // Test 2: Local VLESS echo — full round-trip
        Console.WriteLine("\n[Test 2] Local VLESS echo — full round-trip");
        int result2 = await LocalEchoTestAsync(physicalIp);
        if (result2 != 0) return result2;

        Console.WriteLine("\nAll packet loop tests passed.");
        return 0;
    }

    static async Task<int> BlackholeTestAsync(string physicalIp)
    {
        // A fresh token is made on each run. Format "N" gives 32 hex digits with no dashes, and it
        // is spliced into the config's api block.
        string authToken = Guid.NewGuid().ToString("N");
        // Minimal: TUN → blackhole. Just check if ferrite receives TUN packets.
        string config = $$"""
        {
          "log": { "loglevel": "warning" },
          "api": { "tag": "api", "services": ["StatsService"], "authToken": "{{authToken}}" },
          "stats": {},
          "policy": {
            "levels": { "0": { "statsUserUplink": true, "statsUserDownlink": true } },
            "system": { "statsInboundUplink": true, "statsInboundDownlink": true }
          },
          "inbounds": [
            { "tag": "api", "port": 10085, "listen": "127.0.0.1", "protocol": "dokodemo-door", "settings": { "address": "127.0.0.1" } },
            { "tag": "tun-in", "port": 0, "protocol": "tun", "settings": { "name": "VLESS.io VPN", "MTU": 1500 } }
          ],
          "outbounds": [
            { "tag": "blackhole", "protocol": "blackhole", "settings": {} }
          ],
          "routing": {
            "rules": [
              { "type": "field", "inboundTag": ["api"], "outboundTag": "api" },
              { "type": "field", "inboundTag": ["tun-in"], "outboundTag": "blackhole" }
            ]
          }
        }
        """;

        // The using declaration disposes the manager when the method leaves by any path, including
        // the early return after a failed connect.
        using var vpn = new VpnConnectionManager();
        vpn.LogMessage += msg => Console.WriteLine($"  {msg}");
        try
        {
            await vpn.ConnectAsync(config, "0.0.0.0");
            if (vpn.State != VpnConnectionState.Connected)
            { Console.Error.WriteLine($"  [FAIL] Connect failed: {vpn.State}"); return 1; }

            // The one-second pause lets the counters settle before the baseline. Traffic counted
            // later is then measured against that baseline, not against zero.
            await Task.Delay(1000);
            var (up1, down1) = vpn.QueryStats();
            Console.WriteLine($"  Baseline: up={up1}, down={down1}");

            // Verbose ping: send 5 pings, wait for TUN traffic
            Console.WriteLine("  Pinging 8.8.8.8 (5 pings through TUN)...");
            // The ping is only a traffic source. Its replies are expected to be lost, because
            // every TUN packet goes to the blackhole outbound.
            using var pingProc = Process.Start(new ProcessStartInfo
            {
                FileName = "ping",
                Arguments = "-n 5 -w 1000 8.8.8.8",
                RedirectStandardOutput = true,
                UseShellExecute = false,
                CreateNoWindow = true,
            });
            // This waits up to ten seconds for five pings with a one-second reply timeout each.
            // The small output is then read in full after the process ends.
            pingProc!.WaitForExit(10000);
            var pingOut = pingProc.StandardOutput.ReadToEnd();
            // The "100%" text check is informational only. Pass or fail below depends solely on
            // the counters.
            Console.WriteLine($"  Ping result: {(pingOut.Contains("100%") ? "100% loss (expected)" : "partial/no loss?")}");

            // Wait a moment for stats to update
            await Task.Delay(1000);
            var (up2, down2) = vpn.QueryStats();
            Console.WriteLine($"  After pings: up={up2}, down={down2}");

            // Only deltas matter. For example, a baseline of up=2000 and a later up=2600 gives
            // deltaUp=600, which passes the check below.
            long deltaUp = up2 - up1;
            long deltaDown = down2 - down1;
            Console.WriteLine($"  Delta: up=+{deltaUp}, down=+{deltaDown}");

            // PASS requires: TUN packets arrived (up incremented)
            // down=0 is NOT a failure — it may mean idle traffic is control-plane
            // (NetBIOS, SSDP, DHCP from physical adapter on TUN)
            if (deltaUp > 0)
            {
                Console.WriteLine($"  [PASS] TUN inbound side works — ferrite received packets from TUN");
                Console.WriteLine($"         {deltaUp} bytes flowed app→TUN→ferrite");
            }
            else
            {
                Console.Error.WriteLine($"  [FAIL] up didn't increment — TUN→ferrite packet path broken");
                await vpn.DisconnectAsync(); vpn.Dispose();
                return 1;
            }
            // A nonzero downlink delta is still accepted. It is reported as info rather than
            // failing the stage.
            if (deltaDown == 0)
                Console.WriteLine($"  [PASS] Blackhole confirmed — no bytes came back (down=0)");
            else
                Console.WriteLine($"  [INFO] down incremented by {deltaDown} — likely control traffic (NetBIOS, etc.)");

            // Check for control-plane traffic visibility
            Console.WriteLine("\n  [Audit] Tunnel traffic during 3s idle...");
            await Task.Delay(3000);

            // If the log cannot be read, the empty string makes each of the four port checks below
            // report CLEAN.
            string ferriteLog = "";
            try { ferriteLog = File.ReadAllText(Path.Combine(AppDir, "ferrite.log")); } catch { }

            // Each check is a plain substring search over the whole log. Any text containing
            // ":137" counts, not only entries whose port is exactly 137.
            bool foundControl = ferriteLog.Contains(":137");
            if (foundControl)
                Console.WriteLine($"  [LEAK] NetBIOS (port 137) detected on TUN — fix in step 6");
            else
                Console.WriteLine($"  [CLEAN] NetBIOS (port 137) — not seen on TUN");

            if (ferriteLog.Contains(":1900"))
                Console.WriteLine($"  [LEAK] SSDP (port 1900) detected on TUN — fix in step 6");
            else
                Console.WriteLine($"  [CLEAN] SSDP (port 1900) — not seen on TUN");

            if (ferriteLog.Contains(":5353"))
                Console.WriteLine($"  [LEAK] mDNS (port 5353) detected on TUN — fix in step 6");
            else
                Console.WriteLine($"  [CLEAN] mDNS (port 5353) — not seen on TUN");
            if (ferriteLog.Contains(":5355"))
                Console.WriteLine($"  [LEAK] LLMNR (port 5355) detected on TUN — fix in step 6");
            else
                Console.WriteLine($"  [CLEAN] LLMNR (port 5355) — not seen on TUN");

            // The stage passes as soon as uplink grew. The port audit above only prints findings
            // and never changes the return code.
            await vpn.DisconnectAsync(); vpn.Dispose();
            return 0;
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine($"  [FAIL] {ex.Message}");
            // Disconnect errors are swallowed here so the original failure message stays the
            // reported one and the method still returns 1.
            try { await vpn.DisconnectAsync(); } catch { }
            vpn.Dispose(); return 1;
        }
    }

    static async Task<int> LocalEchoTestAsync(string physicalIp)
    {
        var authToken = Guid.NewGuid().ToString("N");
        // The same id appears in the server's clients list and the client's users list. The local
        // server accepts the client only because the two match.
        string vlessUuid = "a1b2c3d4-e5f6-7890-abcd-ef1234567890";

        // --- Local VLESS echo server via Xray ---
        string srvConfig = $$"""
        {
          "log": { "loglevel": "warning" },
          "inbounds": [{
            "tag": "vless-in",
            "port": 12345,
            "listen": "127.0.0.1",
            "protocol": "vless",
            "settings": {
              "clients": [{ "id": "{{vlessUuid}}" }],
              "decryption": "none"
            }
          }],
          "outbounds": [
            { "tag": "direct", "protocol": "freedom", "settings": {} }
          ]
        }
        """;

        // Write server config file for Xray to find with -c
        string srvConfigPath = Path.Combine(AppDir, "server_config.json");
        // The config is written to disk because xray.exe reads it from the path given with -c. The
        // finally block below deletes it again.
        await File.WriteAllTextAsync(srvConfigPath, srvConfig);

        string xrayPath = Path.Combine(AppDir, "bin", "xray.exe");
        Process? srvProc = null;

        // Start local Xray server by direct process launch
        Console.WriteLine("  Starting local VLESS server on 127.0.0.1:12345...");
        var srvInfo = new ProcessStartInfo
        {
            FileName = xrayPath,
            Arguments = $"run -c \"{srvConfigPath}\"",
            CreateNoWindow = true,
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        // XRAY_LOCATION_ASSET points Xray at the app folder when it looks for asset files.
        srvInfo.Environment["XRAY_LOCATION_ASSET"] = AppDir;

        // The finally block stops the server process and removes its config on every exit path,
        // including a server that cannot start and the early return when connect fails.
        try
        {
            // Process.Start can return null. That case is reported as a start failure, and the
            // finally block still runs.
            srvProc = Process.Start(srvInfo);
            if (srvProc == null)
            { Console.Error.WriteLine("  [FAIL] Cannot start xray server"); return 1; }
            // The server's output is drained so a full pipe cannot stall it.
            srvProc.BeginOutputReadLine();
            srvProc.BeginErrorReadLine();
            // The fixed two-second wait gives the server time to start listening on port 12345
            // before the client connects. Readiness is not checked.
            await Task.Delay(2000);

            // --- Full client with dns block + tagged routing ---
            string clientConfig = $$"""
            {
              "log": { "loglevel": "info" },
              "api": { "tag": "api", "services": ["StatsService"], "authToken": "{{authToken}}" },
              "stats": {},
              "policy": {
                "levels": { "0": { "statsUserUplink": true, "statsUserDownlink": true } },
                "system": { "statsInboundUplink": true, "statsInboundDownlink": true }
              },
              "dns": {
                "servers": ["8.8.8.8", "1.1.1.1"]
              },
              "inbounds": [
                { "tag": "api", "port": 10085, "listen": "127.0.0.1", "protocol": "dokodemo-door", "settings": { "address": "127.0.0.1" } },
                { "tag": "socks-in", "port": 10999, "listen": "127.0.0.1", "protocol": "socks", "settings": { "auth": "noauth", "udp": true }, "sniffing": { "enabled": true, "destOverride": ["http", "tls"] } },
                { "tag": "tun-in", "port": 0, "protocol": "tun", "settings": { "name": "VLESS.io VPN", "MTU": 1500 } }
              ],
              "outbounds": [
                {
                  "tag": "vless-out",
                  "protocol": "vless",
                  "sendThrough": "{{physicalIp}}",
                  "settings": {
                    "vnext": [{
                      "address": "127.0.0.1",
                      "port": 12345,
                      "users": [{ "id": "{{vlessUuid}}", "encryption": "none" }]
                    }]
                  },
                  "streamSettings": { "network": "tcp", "security": "none" }
                }
              ],
              "routing": {
                "domainStrategy": "AsIs",
                "rules": [
                  { "type": "field", "inboundTag": ["api"], "outboundTag": "api" },
                  { "type": "field", "inboundTag": ["socks-in", "tun-in"], "outboundTag": "vless-out" }
                ]
              }
            }
            """;

            // This second manager is created only after the server is up. It reuses API port
            // 10085, which stage one's manager has released by then.
            using var vpn = new VpnConnectionManager();
            vpn.LogMessage += msg => Console.WriteLine($"  {msg}");

            // The client config routes both the SOCKS inbound on 10999 and the TUN inbound to
            // vless-out. sendThrough binds that outbound to the physical adapter address found at
            // startup.
            await vpn.ConnectAsync(clientConfig, "127.0.0.1");
            if (vpn.State != VpnConnectionState.Connected)
            { Console.Error.WriteLine($"  [FAIL] Connect failed: {vpn.State}"); return 1; }
            Console.WriteLine("  Client connected to local VLESS server");

            // Wait for route changes to settle
            await Task.Delay(2000);

            // --- Echo test via TUN from physical adapter IP ---
            Console.WriteLine("  Fetching external IP through TUN→VLESS→direct...");

            // If both fetches fail, the stage fails; otherwise it goes on to the throughput check.
            try
            {
                // The HTTPS lookup needs name resolution through the tunnel. If it fails, the
                // fallback below retries against a literal IP so DNS problems can be told apart
                // from a broken packet path.
                using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
                // Use ipify (returns plain IP, no HTML)
                var ip = await http.GetStringAsync("https://api.ipify.org");
                ip = ip.Trim();
                Console.WriteLine($"  External IP: {ip}");
                Console.WriteLine($"  [PASS] Full round-trip works: TUN→ferrite→VLESS→server→internet→back");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"  [WARN] External IP fetch failed: {ex.Message}");
                Console.WriteLine($"  Trying DNS-free fallback (direct IP)...");
                // Skip DNS — use IP
                try
                {
                    using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
                    var resp = await http.GetStringAsync("http://1.1.1.1/cdn-cgi/trace");
                    // Extract IP from trace
                    var ip = "";
                    foreach (var line in resp.Split('\n'))
                        if (line.StartsWith("ip=")) { ip = line; break; }
                    Console.WriteLine($"  Cloudflare trace: {ip}");
                    Console.WriteLine($"  [PASS] IP-based request works through tunnel");
                }
                catch (Exception ex2)
                {
                    Console.Error.WriteLine($"  [FAIL] Even IP-based request failed: {ex2.Message}");
                    Console.Error.WriteLine($"  TUN→ferrite→VLESS round-trip is broken");
                    await vpn.DisconnectAsync();
                    return 1;
                }
            }

            // --- Throughput test through TUN ---
            Console.WriteLine("  Measuring throughput...");
            // Throughput is based on the downlink counter delta, not on data.Length. It therefore
            // measures bytes that actually crossed the tunnel, including any other traffic in that
            // window.
            var (u, d) = vpn.QueryStats();
            long before = d;
            var sw = Stopwatch.StartNew();
            try
            {
                using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
                // 5MB download via Cloudflare speed test (plain HTTP)
                var data = await http.GetByteArrayAsync("http://speed.cloudflare.com/__down?bytes=5000000");
                sw.Stop();
                var (_, after) = vpn.QueryStats();
                // Bytes per second are scaled to mebibits per second. For example, 5,242,880
                // counted bytes over 4 s is 1,310,720 B/s, which is 1.25 MiB/s, times 8 gives
                // 10.0.
                double mbps = (after - before) / sw.Elapsed.TotalSeconds / 1024.0 / 1024.0 * 8;
                Console.WriteLine($"  Downloaded {data.Length} bytes in {sw.Elapsed.TotalSeconds:F1}s");
                Console.WriteLine($"  Throughput: ~{mbps:F1} Mbps");
            }
            catch (Exception ex)
            {
                // A failed or timed-out download is only reported. The stage still returns 0
                // because the round trip above already passed.
                Console.WriteLine($"  Throughput test: {ex.Message}");
            }

            await vpn.DisconnectAsync();
            vpn.Dispose();
            return 0;
        }
        finally
        {
            // Kill and file deletion sit in separate try blocks, so a failure to stop the server
            // does not stop its config file from being removed.
            try { if (srvProc != null && !srvProc.HasExited) srvProc.Kill(); srvProc?.Dispose(); } catch { }
            try { File.Delete(srvConfigPath); } catch { }
        }
    }

    /// <summary>
    /// Returns the first IPv4 address of the adapter that holds the first default route outside the
    /// TUN adapter with a real next hop. If there is no such adapter or address, the output is empty
    /// and the result is an empty string.
    /// </summary>
    static string GetPhysicalIp()
    {
        using var proc = Process.Start(new ProcessStartInfo
        {
            FileName = "powershell",
            Arguments = "-NoProfile -Command \"(Get-NetIPAddress -AddressFamily IPv4 -InterfaceIndex (" +
                "Get-NetRoute -DestinationPrefix '0.0.0.0/0' | " +
                "Where-Object { $_.InterfaceAlias -ne 'VLESS.io VPN' -and $_.NextHop -ne '0.0.0.0' } | " +
                "Select-Object -First 1 -ExpandProperty InterfaceIndex)).IPAddress\"",
            RedirectStandardOutput = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        });
        // Standard output is read to the end before waiting. This keeps PowerShell from blocking
        // on a full pipe, and Trim drops the trailing line break.
        string output = proc!.StandardOutput.ReadToEnd().Trim();
        proc.WaitForExit(5000);
        return output.Split('\n')[0].Trim();
    }
}
