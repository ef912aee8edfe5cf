using System.Text;
using System.Text.Json;
using ZalvoLio.App.Interop;
namespace ZalvoLio.App.Services;

internal sealed class TransportCaptureSession : IDisposable
{
    internal const string StartCommand = "transport_capture_start"; internal const string StopCommand = "transport_capture_stop"; internal const string SnapshotCommand = "transport_capture_snapshot"; internal const string ResultEvent = "transport_capture_result";
    internal const int MaxSnapshotBytes = 512 * 1024, MaxMessageBytes = 1024 * 1024;
    private readonly Func<int> _start; private readonly Func<int> _stop; private readonly Func<string> _status; private readonly Func<string> _snapshot;
    private string? _sessionId; private string? _captureId; private bool _stopped;
    internal TransportCaptureSession() : this(FerriteNative.CaptureStart, FerriteNative.CaptureStop, FerriteNative.CaptureStatus, FerriteNative.CaptureSnapshot) { }
    internal TransportCaptureSession(Func<int> start, Func<int> stop, Func<string> status, Func<string> snapshot) { _start = start; _stop = stop; _status = status; _snapshot = snapshot; }
    internal string Handle(string command, int requestId)
    {
        try
        {
            switch (command) {
                // Once started, this session refuses to start again even after stopping.
                case StartCommand when _captureId is not null: return Result(requestId, false, "already_started");
                // Native start codes map as -2 to already active and -1 to no tunnel device; if
                // status lacks either id, the capture just started is stopped before the error
                // propagates.
                case StartCommand: var code = _start(); if (code != 0) return Result(requestId, false, code == -2 ? "already_active" : code == -1 ? "no_tun" : "native_failure"); try { using var start = JsonDocument.Parse(_status()); _sessionId = start.RootElement.GetProperty("session_id").GetString(); _captureId = start.RootElement.GetProperty("capture_id").GetString(); if (string.IsNullOrEmpty(_sessionId) || string.IsNullOrEmpty(_captureId)) throw new InvalidOperationException(); } catch { _stop(); throw; } return Result(requestId, true, "ok");
                default: if (_captureId is null) return Result(requestId, false, "not_owner");
                    // Every command after start checks that the native status still shows the same
                    // session and capture ids.
                    using (var current = JsonDocument.Parse(_status())) { if (!Matches(current.RootElement)) return Result(requestId, false, "session_changed"); }
                    if (command == StopCommand) { StopOwned(); return _stopped ? Result(requestId, true, "ok") : Result(requestId, false, "stop_failed"); }
                    // A snapshot is only returned after this session stopped the capture, is
                    // limited to 512 KiB of UTF-8 text, and must carry the owned ids.
                    if (command == SnapshotCommand) { if (!_stopped) return Result(requestId, false, "capture_not_stopped"); var text = _snapshot(); if (Encoding.UTF8.GetByteCount(text) > MaxSnapshotBytes) return Result(requestId, false, "snapshot_too_large"); using var snapshot = JsonDocument.Parse(text); return Matches(snapshot.RootElement) ? Result(requestId, true, "ok", snapshot.RootElement.Clone()) : Result(requestId, false, "session_changed"); }
                    // Missing or incompatible native library entry points are reported as
                    // unsupported; any other failure becomes capture_failed.
                    return Result(requestId, false, "unknown_command"); } } catch (Exception exception) when (exception is EntryPointNotFoundException or DllNotFoundException or BadImageFormatException) { return Result(requestId, false, "unsupported"); } catch { return Result(requestId, false, "capture_failed"); }
    }
    private bool Matches(JsonElement value) => value.TryGetProperty("session_id", out var id) && id.GetString() == _sessionId && value.TryGetProperty("capture_id", out var capture) && capture.GetString() == _captureId;
    private static string Result(int requestId, bool ok, string code, JsonElement? snapshot = null)
    {
        var text = JsonSerializer.Serialize(new { command = ResultEvent, request_id = requestId, ok, code, snapshot });
        // The added byte leaves room for a message terminator within the 1 MiB cap; an oversized
        // reply is replaced by a small error result.
        return Encoding.UTF8.GetByteCount(text) + 1 <= MaxMessageBytes ? text : Result(requestId, false, "response_too_large");
    }
    /// <summary>
    /// Stops only a capture this session owns and still sees in the status, and swallows errors so
    /// Dispose never throws.
    /// </summary>
    internal void StopOwned() { if (_captureId is null || _stopped) return; try { using var current = JsonDocument.Parse(_status()); if (Matches(current.RootElement)) _stopped = _stop() == 0; } catch { } }
    public void Dispose() => StopOwned();
}
