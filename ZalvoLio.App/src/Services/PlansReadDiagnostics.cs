using System.Text.Json;
using ZalvoLio.App.Interop.Dto;

namespace ZalvoLio.App.Services;

/// <summary>
/// Writes each new set of subscription-plan read failures to the plans log (or the given sink)
/// once, so a failing catalog can be diagnosed without logging every repeated state.
/// </summary>
internal sealed class PlansReadDiagnostics
{
    private static readonly string LogPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "ZalvoLioClient", "plans.log");
    private readonly Action<string> _write;
    private string _last = "";

    public PlansReadDiagnostics(Action<string>? write)
    {
        _write = write ?? (line =>
        {
            try { File.AppendAllText(LogPath, WindowsLogTimestamp.Format(DateTime.UtcNow) + " " + line + "\n"); }
            catch { }
        });
    }

    public void Observe(SubscriptionPlansState state)
    {
        var failures = state.ReadFailures ?? [];
        var current = failures.Count == 0 ? "" : JsonSerializer.Serialize(failures);
        if (current == _last) return;
        _last = current;
        if (current.Length > 0) _write("Plan read failures: " + current);
    }
}
