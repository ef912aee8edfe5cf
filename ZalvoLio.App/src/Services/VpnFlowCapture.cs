/*
 * On the first Connected state this starts a one-time background capture through the helper
 * client. It sends start, waits ten seconds, sends stop whenever start was attempted, and then
 * asks for a snapshot unless something other than an interruption failed. It writes the status and
 * snapshot to a new JSON file. A later non-connected state or Dispose cancels the wait, and
 * Dispose blocks until the capture finishes.
 */
using System.Text.Json;

namespace ZalvoLio.App.Services;

/// Opt-in QA helper: ask only the elevated connected engine for a bounded
/// destination-aggregate snapshot and persist our app probe's JSON envelope.
internal sealed class VpnFlowCapture : IDisposable
{
    private readonly WindowsVpnService _vpn;
    private readonly string _directory;
    private readonly Func<TimeSpan, CancellationToken, Task> _delay;
    private readonly CancellationTokenSource _cancel = new();
    /// <summary>
    /// Set from 0 to 1 by CompareExchange, so each instance runs at most one capture, even if
    /// Connected fires again.
    /// </summary>
    private int _started;
    private int _disposed;
    internal string? OutputPath { get; private set; }
    internal Task Completion { get; private set; } = Task.CompletedTask;

    internal VpnFlowCapture(WindowsVpnService vpn)
        : this(vpn, Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "ZalvoLioClient", "Diagnostics")) { }

    internal VpnFlowCapture(WindowsVpnService vpn, string directory,
        Func<TimeSpan, CancellationToken, Task>? delay = null)
    {
        _vpn = vpn; _directory = directory; _delay = delay ?? Task.Delay;
        _vpn.StateChanged += OnStateChanged;
    }

    /// <summary>
    /// Cancellation only happens once a capture has started, so a disconnect before any connect
    /// does nothing.
    /// </summary>
    private void OnStateChanged(WindowsVpnState state)
    {
        if (Volatile.Read(ref _disposed) != 0) return;
        if (state == WindowsVpnState.Connected &&
            Interlocked.CompareExchange(ref _started, 1, 0) == 0)
        {
            // The helper is read once at connect time. If it is null, requested stays false, so no
            // stop is sent and the file records capture_start_failed with a null snapshot.
            var helper = _vpn.Helper;
            Completion = Task.Run(() => CaptureAsync(helper));
        }
        else if (Volatile.Read(ref _started) != 0 && state != WindowsVpnState.Connected)
            _cancel.Cancel();
    }

    private async Task CaptureAsync(HelperClient? helper)
    {
        string? failure = null;
        JsonElement? snapshot = null;
        bool requested = false;
        try
        {
            if (helper is null) throw new InvalidOperationException();
            requested = true;
            await helper.SendCaptureAsync(TransportCaptureSession.StartCommand).ConfigureAwait(false);
            // Cancellation here gives "interrupted", which still allows the snapshot request
            // below.
            await _delay(TimeSpan.FromSeconds(10), _cancel.Token).ConfigureAwait(false);
        }
        // Stop must remain in a finally path even while connection shutdown cancels the
        // countdown; an outer catch(OCE) does not run inside the finally handler.
        catch (OperationCanceledException) { failure = "interrupted"; }
        catch { failure = "capture_start_failed"; }
        finally { if (requested) {
            // A stop failure overwrites any earlier status, so a failed start followed by a failed
            // stop reports capture_stop_unconfirmed.
            try { await helper!.SendCaptureAsync(TransportCaptureSession.StopCommand).ConfigureAwait(false); }
            catch { failure = "capture_stop_unconfirmed"; }
        } }
        if (requested && (failure is null || failure == "interrupted"))
        {
            try
            {
                var response = await helper!.SendCaptureAsync(TransportCaptureSession.SnapshotCommand)
                    .ConfigureAwait(false);
                // Clone makes the element independent of the response's JsonDocument.
                snapshot = response.GetProperty("snapshot").Clone();
            }
            catch { failure = "capture_snapshot_failed"; }
        }
        try
        {
            Directory.CreateDirectory(_directory);
            var stamp = DateTime.UtcNow.ToString("yyyyMMddTHHmmssfffZ",
                System.Globalization.CultureInfo.InvariantCulture);
            // The GUID and FileMode.CreateNew keep runs from overwriting each other. A name clash
            // throws and is reported by the catch below.
            OutputPath = Path.Combine(_directory, $"vpn-flows-{stamp}-{Guid.NewGuid():N}.json");
            using var stream = new FileStream(OutputPath, FileMode.CreateNew,
                FileAccess.Write, FileShare.Read);
            await JsonSerializer.SerializeAsync(stream, new { status = failure ?? "complete", snapshot })
                .ConfigureAwait(false);
            await stream.FlushAsync().ConfigureAwait(false);
            Console.WriteLine("QA flow capture: " + (failure ?? "complete") + "; " + OutputPath);
        }
        catch { Console.Error.WriteLine("QA flow capture could not be written."); }
    }
    public void Dispose()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        _vpn.StateChanged -= OnStateChanged; _cancel.Cancel();
        // Blocks until the capture ends. If no capture started, Completion is the
        // already-completed default task.
        Completion.GetAwaiter().GetResult();
    }
}
