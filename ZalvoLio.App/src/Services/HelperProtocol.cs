using System.Text;
using System.Text.Json;

namespace ZalvoLio.App.Services;

/// <summary>
/// The one message format between the app's HelperClient and the helper service: UTF-8 JSON
/// objects, one a line, each at most 1 MiB with its newline. Requests carry "type" and "id"; the
/// helper answers each with "result" (or the capture session's result) under the same id, and
/// sends events (hello, phase, stats, health, error, connect_failed, crash, disconnected) on its
/// own.
/// </summary>
internal static class HelperProtocol
{
    internal const string PipeName = "ZalvoLioHelper";
    internal const string ServiceName = "ZalvoLioHelper";
    internal const int MaxMessageBytes = TransportCaptureSession.MaxMessageBytes;

    internal const string Connect = "connect";
    internal const string Disconnect = "disconnect";
    internal const string DropPools = "drop_pools";
    internal const string Probe = "probe";
    internal const string SetRoute = "set_route";
    internal const string InstallUpdate = "install_update";

    internal const string Hello = "hello";
    internal const string Result = "result";
    internal const string Phase = "phase";
    internal const string Stats = "stats";
    internal const string Health = "health";
    internal const string Error = "error";
    internal const string ConnectFailed = "connect_failed";
    internal const string Crash = "crash";
    internal const string Disconnected = "disconnected";

    internal static async Task WriteAsync(Stream stream, string json, CancellationToken cancellation)
    {
        var bytes = Encoding.UTF8.GetBytes(json + "\n");
        if (bytes.Length > MaxMessageBytes) throw new InvalidDataException("Helper message is too large.");
        await stream.WriteAsync(bytes, cancellation).ConfigureAwait(false);
        await stream.FlushAsync(cancellation).ConfigureAwait(false);
    }

    /// <summary>
    /// Reads one message; null when the other end closed the pipe between messages. A line over
    /// the limit or a value that is not an object throws.
    /// </summary>
    internal static async Task<JsonElement?> ReadAsync(Stream stream, CancellationToken cancellation)
    {
        var line = new MemoryStream();
        var one = new byte[1];
        while (true)
        {
            if (await stream.ReadAsync(one, cancellation).ConfigureAwait(false) == 0)
            {
                if (line.Length == 0) return null;
                throw new EndOfStreamException("Helper message was cut short.");
            }
            if (one[0] == (byte)'\n') break;
            if (line.Length + 2 > MaxMessageBytes) throw new InvalidDataException("Helper message is too large.");
            line.WriteByte(one[0]);
        }
        using var document = JsonDocument.Parse(line.ToArray());
        if (document.RootElement.ValueKind != JsonValueKind.Object)
            throw new InvalidDataException("Helper message is not an object.");
        return document.RootElement.Clone();
    }

    internal static string TypeOf(JsonElement message) =>
        message.TryGetProperty("type", out var type) && type.ValueKind == JsonValueKind.String ? type.GetString()! : "";

    internal static int IdOf(JsonElement message) =>
        message.TryGetProperty("id", out var id) && id.TryGetInt32(out var value) ? value : 0;
}
