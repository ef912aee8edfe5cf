using System.ServiceProcess;

namespace ZalvoLio.Helper;

/// <summary>
/// Runs as the Windows service; with "--console" it runs in the foreground until Ctrl+C.
/// </summary>
internal static class Program
{
    public static int Main(string[] args)
    {
        if (args.Contains("--console") || !OperatingSystem.IsWindows())
        {
            var host = new HelperHost();
            using var stopped = new ManualResetEventSlim();
            Console.CancelKeyPress += (_, e) => { e.Cancel = true; stopped.Set(); };
            host.Start();
            Console.WriteLine("ZalvoLio helper running; Ctrl+C stops it.");
            stopped.Wait();
            host.Stop();
            return 0;
        }
        ServiceBase.Run(new HelperService());
        return 0;
    }
}
