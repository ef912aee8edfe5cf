/*
 * Turns text commands into JSON result messages for a native packet capture, and ties each
 * instance to the one capture it started. Start records the session and capture ids read from the
 * native status JSON. Later stop and snapshot calls first recheck that the status still carries
 * those ids. A snapshot is served only after a successful stop, is size-checked, and has its own
 * ids matched. Native errors are returned as result codes, and Dispose stops an owned capture that
 * is still running.
 */
using System.Text;
using System.Text.Json;
using ZalvoLio.App.Interop;

namespace ZalvoLio.App.Services;

/// <summary>Resident process session dispatcher for protocol capture commands.
/// It is module-level stateful: StartCommand attaches to its global session, and
/// StopCommand/SnapshotCommand operate on that attached session.</summary>
internal sealed class TransportCaptureSession : IDisposable
{
    internal const string StartCommand = "transport_capture_start";
    internal const string StopCommand = "transport_capture_stop";
    internal const string SnapshotCommand = "transport_capture_snapshot";
    internal const string ResultEvent = "transport_capture_result";

    /// <summary>
    /// The raw snapshot text is limited to 512 KiB and a full serialized result to 1 MiB.
    /// </summary>
    internal const int MaxSnapshotBytes = 512 * 1024;
    internal const int MaxMessageBytes = 1024 * 1024;
    private readonly Func<int> _start;
    private readonly Func<int> _stop;
    private readonly Func<string?> _status;
    private readonly Func<string> _snapshot;
    /// <summary>
    /// Both are null until a start succeeds, and a non-null capture id marks this instance as the
    /// owner. Nothing resets these fields or the stopped flag, so one instance handles at most one
    /// capture.
    /// </summary>
    private string? _sessionId, _captureId;
    private bool _stopped;

    internal TransportCaptureSession()
        : this(FerriteNative.CaptureStart, FerriteNative.CaptureStop,
            FerriteNative.CaptureStatus, FerriteNative.CaptureSnapshot) { }

    internal TransportCaptureSession(
        Func<int> start, Func<int> stop, Func<string?> status, Func<string> snapshot)
    { _start = start; _stop = stop; _status = status; _snapshot = snapshot; }

    internal string Handle(string command, int requestId)
    {
        JsonElement? accepted = null;
        try
        {
            if (command == StartCommand)
            {
                if (_captureId is not null)
                    return Result(requestId, false, "already_started");
                var rc = _start();
                // Native codes map as follows: -2 to already_active, -1 to no_tun, and any other
                // non-zero value to native_failure.
                if (rc != 0)
                    return Result(requestId, false,
                        rc == -2 ? "already_active" : rc == -1 ? "no_tun" : "native_failure");
                // If the status cannot be read or lacks either id, the capture just started is
                // stopped before rethrowing. The outer catch then reports capture_failed.
                try
                {
                    using var owned = JsonDocument.Parse(_status()!);
                    _sessionId = owned.RootElement.GetProperty("session_id").GetString();
                    _captureId = owned.RootElement.GetProperty("capture_id").GetString();
                    if (string.IsNullOrEmpty(_sessionId) || string.IsNullOrEmpty(_captureId))
                        throw new InvalidOperationException();
                }
                catch
                {
                    _stop();
                    throw;
                }
            }
            else if (_captureId is null)
                return Result(requestId, false, "not_owner");
            else
            {
                using var current = JsonDocument.Parse(_status()!);
                // A status with other ids means a different capture is active now. The result is
                // session_changed, and nothing is stopped.
                if (!Matches(current.RootElement))
                    return Result(requestId, false, "session_changed");
                if (command == StopCommand)
                {
                    StopOwned();
                    // The stopped flag is set only when the status still matches and the native
                    // stop returns 0.
                    if (!_stopped)
                        return Result(requestId, false, "stop_failed");
                }
                else if (command == SnapshotCommand)
                {
                    if (!_stopped)
                        return Result(requestId, false, "capture_not_stopped");
                    var raw = _snapshot();
                    // UTF-8 byte count under both the native and host aggregate caps;
                    // do not treat UTF-16 length as the wire size.
                    if (Encoding.UTF8.GetByteCount(raw) > MaxSnapshotBytes)
                        return Result(requestId, false, "snapshot_too_large");
                    using var snapshot = JsonDocument.Parse(raw);
                    // The snapshot carries its own ids, and these are checked again so a snapshot
                    // from another capture is not returned.
                    if (!Matches(snapshot.RootElement))
                        return Result(requestId, false, "session_changed");
                    // The element is cloned so it outlives the disposed document until it is
                    // serialized.
                    accepted = snapshot.RootElement.Clone();
                }
                else
                    return Result(requestId, false, "unknown_command");
            }
            return Result(requestId, true, "ok", accepted);
        }
        catch (Exception e) when (e is EntryPointNotFoundException or DllNotFoundException
            or BadImageFormatException)
        {
            return Result(requestId, false, "unsupported");
        }
        catch
        {
            return Result(requestId, false, "capture_failed");
        }
    }

    private bool Matches(JsonElement value)
        => value.TryGetProperty("session_id", out var s) && s.GetString() == _sessionId
           && value.TryGetProperty("capture_id", out var c) && c.GetString() == _captureId;

    private static string Result(
        int requestId, bool ok, string code, JsonElement? snapshot = null)
    {
        var json = JsonSerializer.Serialize(
            new { type = ResultEvent, id = requestId, ok, code, snapshot });
        // One byte is added on top of the UTF-8 size. An oversized result is replaced by a small
        // response_too_large result, so the recursion ends after one step.
        return Encoding.UTF8.GetByteCount(json) + 1 > MaxMessageBytes
            ? Result(requestId, false, "response_too_large") : json;
    }

    internal void StopOwned()
    {
        // Does nothing without an owned capture or after a stop. Any error is swallowed, so
        // Dispose does not throw from here.
        if (_captureId is null || _stopped) return;
        try
        {
            using var current = JsonDocument.Parse(_status()!);
            if (Matches(current.RootElement)) _stopped = _stop() == 0;
        }
        catch { }
    }

    public void Dispose() => StopOwned();
}
