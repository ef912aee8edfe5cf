/*
 * Console check for memory growth in the native VPN-state observation bridge. It creates a test
 * view model handle and runs three batches of 10,000 subscribe/cancel cycles, forcing native and
 * managed collection after each batch. It then compares private memory between the second and
 * third batches. It returns 0 on a pass and 1 when growth exceeds 8 MB or any exception is thrown;
 * the view model is disposed in either case.
 */
using ZalvoLio.App.Interop;

namespace ZalvoLio.App;

public static class FlowBridgeLeakTest
{
    /// <summary>
    /// Calls the native collection entry point, then collects managed memory, waits for finalizers
    /// and collects again so objects released by finalizers are reclaimed. The sleep gives memory
    /// time to settle before it is sampled.
    /// </summary>
    static void CollectAll()
    {
        ZalvoLio.App.Interop.SharedNative.shared_gc_collect();
        System.GC.Collect();
        System.GC.WaitForPendingFinalizers();
        System.GC.Collect();
        Thread.Sleep(300);
    }

    public static int Run()
    {
        Console.WriteLine("Flow bridge leak test: 10,000 subscribe/cancel cycles");
        Console.WriteLine("=====================================================");

        try
        {
            var vm = HomeViewModelHandle.CreateTest();
            try
            {
                Console.WriteLine($"[OK] ViewModel created, initial VPN state: {vm.GetVpnState()}");

                void RunBatch(int count)
                {
                    for (int i = 0; i < count; i++)
                    {
                        SubscribeAndCancel(vm);
                    }
                }

                Console.WriteLine("[..] Running 10,000 subscribe/cancel cycles...");

                // Wait for runtime/framework to fully initialize before measuring
                Thread.Sleep(3000);

                var proc = System.Diagnostics.Process.GetCurrentProcess();

                // Three runs: first is warm-up, compare second and third
                RunBatch(10000); CollectAll();
                proc.Refresh(); long m1 = proc.PrivateMemorySize64;

                RunBatch(10000); CollectAll();
                proc.Refresh(); long m2 = proc.PrivateMemorySize64;

                RunBatch(10000); CollectAll();
                proc.Refresh(); long m3 = proc.PrivateMemorySize64;

                // Only delta23 decides the result; delta12 is just printed. For example, m2 = 200
                // MB and m3 = 205 MB gives a 5 MB delta, which passes, while 209 MB would fail.
                long delta12 = m2 - m1;
                long delta23 = m3 - m2;

                // 1048576 bytes is 1 MiB, and the integer division truncates.
                Console.WriteLine($"     After run 1 (warmup): {m1 / 1048576} MB");
                Console.WriteLine($"     After run 2:          {m2 / 1048576} MB  (delta: {delta12 / 1024} KB)");
                Console.WriteLine($"     After run 3:          {m3 / 1048576} MB  (delta: {delta23 / 1024} KB)");

                // The tight bound guards against unbounded growth per cycle.
                if (delta23 > 8 * 1024 * 1024)
                {
                    Console.Error.WriteLine($"[FAIL] Possible leak: run3 delta {delta23 / 1024} KB exceeds 8 MB");
                    return 1;
                }

                Console.WriteLine("     No unbounded growth detected.");
                Console.WriteLine();
                Console.WriteLine("All Flow bridge tests passed.");
                return 0;
            }
            finally
            {
                vm?.Dispose();
            }
        }
        catch (System.Exception ex)
        {
            Console.Error.WriteLine($"[FAIL] {ex}");
            return 1;
        }
    }

    static void SubscribeAndCancel(HomeViewModelHandle vm)
    {
        SharedNative.VpnStateCallback cb = (state) => { };
        // Pins the delegate against collection while native code holds it as a callback.
        var handle = System.Runtime.InteropServices.GCHandle.Alloc(cb);
        System.IntPtr subscription = SharedNative.shared_observe_vpn_state(vm.Handle, cb);
        // A zero subscription means there is nothing to cancel.
        if (subscription != System.IntPtr.Zero)
        {
            SharedNative.shared_cancel_observation(subscription);
        }
        // Released only after cancellation, so the delegate stays alive for the subscription's
        // whole life.
        handle.Free();
    }
}
