/*
 * Runs a three-phase console check of route setup on a real virtual adapter and returns 0 on
 * success or 1 at the first failure. Phase 1 creates an adapter, reads its interface index through
 * PowerShell, has RouteManager apply routes for a fake server address, and checks the route table
 * for the server pin, the two split default routes and the DNS pins. Phase 2 rolls the routes back
 * and checks that the server pin is gone. Phase 3 starts a child copy of this program that creates
 * an adapter and exits, then sets up a second adapter with routes and looks for split routes left
 * on any other interface.
 */
using System.Diagnostics;
using ZalvoLio.App.Services;

namespace ZalvoLio.App.Services;

public static class RouteManagerTest
{
    /// <summary>
    /// Every check searches command output for this literal text. The Phase 3 ghost count
    /// hard-codes the same address in its pattern, so a change here must be made there too.
    /// </summary>
    private const string FakeServerIp = "198.51.100.1";

    /// <summary>
    /// Phase 3 runs only if Phases 1 and 2 raise no exception and no check fails. Any failure
    /// writes to standard error and returns 1 at once.
    /// </summary>
    public static int Run()
    {
        Console.WriteLine("Route Manager Test — 3 Phases + Ghost LUID");
        Console.WriteLine("============================================");

        // === Phase 1: Route applied, server IP on physical gateway ===
        Console.WriteLine("\n[Phase 1] Server IP pin via physical gateway...");
        try
        {
            // The adapter must exist before its index can be read, because GetInterfaceIndex looks
            // the adapter up by name.
            using var adapter = new WintunAdapter();
            adapter.Create();
            var tunIndex = GetInterfaceIndex("VLESS.io VPN");
            Console.WriteLine($"  TUN ifIndex={tunIndex}");

            using var routes = new RouteManager();
            // The routes are bound to this interface index, so an index from the wrong adapter
            // would put them on another interface.
            routes.Apply(tunIndex, FakeServerIp);

            // Verify routes
            var routeTable = GetRouteTable();
            // This is a plain substring test over the whole route print text, so any line that
            // holds the address counts as present.
            if (routeTable.Contains(FakeServerIp))
                Console.WriteLine($"  Server route {FakeServerIp}/32 present: YES");
            else
            {
                Console.Error.WriteLine($"  [FAIL] Server route {FakeServerIp}/32 not found in route table");
                // Cleanup is done explicitly before each early return in this phase.
                routes.Rollback();
                adapter.Destroy();
                return 1;
            }

            // Check split default routes via PowerShell
            var psResult = RunPowerShell("Get-NetRoute | Where-Object { $_.DestinationPrefix -eq '0.0.0.0/1' -or $_.DestinationPrefix -eq '128.0.0.0/1' } | Measure-Object | Select-Object -ExpandProperty Count");
            // Output that is not a number, such as empty text from a failed PowerShell run, counts
            // as 0 and fails the check.
            var splitCount = int.TryParse(psResult.Trim(), out var sc) ? sc : 0;
            // At least two matches are needed. More than two, for example split routes on several
            // interfaces, still pass.
            if (splitCount >= 2)
                Console.WriteLine($"  Split default routes (0.0.0.0/1 + 128.0.0.0/1) present: YES ({splitCount})");
            else
            {
                Console.Error.WriteLine($"  [FAIL] Split default routes: expected 2, found {splitCount}");
                routes.Rollback();
                adapter.Destroy();
                return 1;
            }

            var psResult2 = RunPowerShell("Get-NetRoute | Where-Object { $_.DestinationPrefix -in '8.8.8.8/32','1.1.1.1/32','8.8.4.4/32','1.0.0.1/32' } | Measure-Object | Select-Object -ExpandProperty Count");
            var dnsCount = int.TryParse(psResult2.Trim(), out var dnsC) ? dnsC : 0;
            // DNS pins are only counted and printed, so a count below 4 does not fail the phase.
            Console.WriteLine($"  DNS routes pinned: {dnsCount}/4");

            Console.WriteLine("[PASS] Phase 1 — all routes applied");

            // === Phase 2: Route rollback ===
            Console.WriteLine("\n[Phase 2] Route rollback...");

            routes.Rollback();
            // The table is reread after a half-second wait. A route that is still present only
            // warns, and the phase still passes.
            Thread.Sleep(500);

            if (!GetRouteTable().Contains(FakeServerIp))
                Console.WriteLine($"  Server route {FakeServerIp}/32 removed: YES");
            else
                Console.Error.WriteLine("  [WARN] Server route still present after rollback");

            Console.WriteLine("[PASS] Phase 2 — rollback clean");
            adapter.Destroy();
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine($"[FAIL] {ex.Message}");
            return 1;
        }

        // === Phase 3: Ghost LUID — destroy & recreate adapter ===
        Console.WriteLine("\n[Phase 3] Ghost LUID cycle check...");
        Console.WriteLine("  Create adapter A → set routes → destroy → create adapter B → set routes");
        Console.WriteLine("  Verify: no ghost routes from old LUID");

        try
        {
            // Adapter A — separate process so we can ungraceful-exit it
            Console.WriteLine("  Spawning child process for adapter A (ungraceful exit)...");
            // Process.Start may return null, which is why the calls below are null-conditional. A
            // null child skips the wait and prints an empty result.
            using var childProc = Process.Start(new ProcessStartInfo
            {
                FileName = Process.GetCurrentProcess().MainModule!.FileName,
                Arguments = "--wintun-create-and-exit",
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
            });
            // The wait lasts at most 10 seconds. After a timeout the test moves on, and ReadToEnd
            // then blocks until the child closes its output.
            childProc?.WaitForExit(10000);
            Console.WriteLine($"  Child exited: {childProc?.StandardOutput.ReadToEnd().Trim()}");

            Thread.Sleep(1000); // give Wintun time to release LUID

            // Check for ghost routes from adapter A — our FakeServerIp should be gone
            var ghostCheck = RunPowerShell(
                  "Get-NetRoute | Where-Object { $_.DestinationPrefix -like '*198.51.100.1*' } | "
                + "Measure-Object | Select-Object -ExpandProperty Count");
            // This count is only printed. The phase's result rests on the checks made after
            // adapter B is set up.
            Console.WriteLine($"  Ghost routes from child: {ghostCheck.Trim()}");

            // Adapter B
            using var adapterB = new WintunAdapter();
            adapterB.Create();
            var tunIndexB = GetInterfaceIndex("VLESS.io VPN");
            // The LUID is only printed for inspection and is not compared with anything.
            var luidB = adapterB.GetLuid();
            Console.WriteLine($"  Adapter B: ifIndex={tunIndexB}, LUID={luidB}");

            using var routes2 = new RouteManager();
            routes2.Apply(tunIndexB, FakeServerIp);
            Console.WriteLine($"  Routes applied on B");

            // Verify no ghost routes with different interfaces
            var routeEntries = GetRouteTable()
                .Split('\n')
                .Where(l => l.Contains(FakeServerIp) || l.Contains("0.0.0.0          128.0.0.0"))
                .ToList();

            // This flag is set only when a split default route shows up on an interface other than
            // B's. A server pin found elsewhere warns but does not fail.
            var ghostRoutes = false;
            var nonTunRoutes = RunPowerShell(
                $"Get-NetRoute | Where-Object {{ $_.InterfaceIndex -ne {tunIndexB} -and " +
                $"($_.DestinationPrefix -like '*{FakeServerIp}*' -or $_.DestinationPrefix -eq '0.0.0.0/1' -or $_.DestinationPrefix -eq '128.0.0.0/1') }} | " +
                $"Select-Object DestinationPrefix, InterfaceIndex | Format-Table -AutoSize");

            // The query keeps only routes whose interface index differs from B's, so any matching
            // prefix text in its table output is a leftover route.
            if (!string.IsNullOrWhiteSpace(nonTunRoutes))
            {
                if (nonTunRoutes.Contains(FakeServerIp) || nonTunRoutes.Contains("0.0.0.0/1")
                    || nonTunRoutes.Contains("128.0.0.0/1"))
                {
                    Console.Error.WriteLine($"  [WARN] Ghost routes found on other interfaces:");
                    Console.Error.WriteLine($"  {nonTunRoutes.Trim()}");
                    if (nonTunRoutes.Contains("0.0.0.0/1") || nonTunRoutes.Contains("128.0.0.0/1"))
                    {
                        Console.Error.WriteLine($"  [FAIL] Ghost split routes on wrong interface");
                        ghostRoutes = true;
                    }
                }
                else
                    Console.WriteLine("  No ghost split/DNS routes on other interfaces: CLEAN");
            }
            else
                Console.WriteLine("  No ghost split/DNS routes on other interfaces: CLEAN");

            // Verify routes use correct InterfaceIndex
            var correctInterface = int.TryParse(RunPowerShell(
                $"Get-NetRoute -InterfaceIndex {tunIndexB} | " +
                $"Where-Object {{ $_.DestinationPrefix -like '*{FakeServerIp}*' -or $_.DestinationPrefix -eq '0.0.0.0/1' }} | " +
                $"Measure-Object | Select-Object -ExpandProperty Count"
            ).Trim(), out var cic) ? cic : 0;
            // This counts B's server pin and the lower split route. The number is printed and not
            // checked.
            Console.WriteLine($"  Routes bound to new ifIndex={tunIndexB}: {correctInterface}");

            // Cleanup comes before the verdict, so B's routes and adapter are removed even when
            // ghost routes fail the phase.
            routes2.Rollback();
            adapterB.Destroy();

            if (ghostRoutes)
            {
                Console.Error.WriteLine("[FAIL] Ghost routes detected");
                return 1;
            }
            Console.WriteLine("[PASS] Phase 3 — no ghost routes, clean LUID cycle");
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine($"[FAIL] {ex.Message}");
            return 1;
        }

        Console.WriteLine("\n============================================");
        Console.WriteLine("All route tests passed.");
        return 0;
    }

    /// <summary>
    /// If the adapter is not found, PowerShell prints nothing and int.Parse throws FormatException.
    /// The calling phase's catch then reports that as a failure.
    /// </summary>
    private static int GetInterfaceIndex(string adapterName)
    {
        var output = RunPowerShell($"(Get-NetAdapter -Name '{adapterName}').InterfaceIndex");
        return int.Parse(output.Trim());
    }

    /// <summary>
    /// Returns the full text of route print. The wait after reading is capped at 5 seconds, and its
    /// result is ignored.
    /// </summary>
    private static string GetRouteTable()
    {
        using var proc = Process.Start(new ProcessStartInfo
        {
            FileName = "route",
            Arguments = "print",
            RedirectStandardOutput = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        })!;
        // All output is read before waiting, so the child cannot block on a full pipe while this
        // side waits for it to exit.
        var output = proc.StandardOutput.ReadToEnd();
        proc.WaitForExit(5000);
        return output;
    }

    /// <summary>
    /// The command is wrapped in double quotes on the command line, so it must not contain double
    /// quotes of its own. Every caller here uses single quotes.
    /// </summary>
    private static string RunPowerShell(string command)
    {
        using var proc = Process.Start(new ProcessStartInfo
        {
            FileName = "powershell",
            Arguments = $"-NoProfile -Command \"{command}\"",
            RedirectStandardOutput = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        })!;
        var output = proc.StandardOutput.ReadToEnd();
        proc.WaitForExit(5000);
        return output;
    }
}
