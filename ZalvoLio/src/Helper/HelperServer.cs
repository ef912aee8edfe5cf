using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using ZalvoLio.App.Services;

namespace ZalvoLio.Helper;

/// <summary>
/// Serves the helper pipe, each client on its own task with one VPN session at a time, and the
/// native diagnostics pipe. A client is accepted only when it is the installed app: the
/// ZalvoLio.App.exe beside this helper. A client that fails ends only its own connection.
/// </summary>
internal sealed class HelperServer
{
    private readonly string _pipeName;
    private readonly Func<NamedPipeServerStream, bool> _authorize;
    private readonly Func<IVpnHost> _createHost;
    private readonly Func<string, CancellationToken, Task> _installUpdate;
    private readonly Action<string> _log;
    private readonly ConcurrentDictionary<HelperConnection, byte> _connections = new();
    private readonly SemaphoreSlim _vpnSession = new(1, 1);

    public HelperServer(string pipeName, Func<NamedPipeServerStream, bool> authorize, Func<IVpnHost> createHost,
        Func<string, CancellationToken, Task> installUpdate, Action<string> log)
    {
        _pipeName = pipeName;
        _authorize = authorize;
        _createHost = createHost;
        _installUpdate = installUpdate;
        _log = log;
    }

    public async Task RunAsync(CancellationToken cancellation)
    {
        while (!cancellation.IsCancellationRequested)
        {
            NamedPipeServerStream? pipe = null;
            try
            {
                pipe = CreatePipe(_pipeName, NamedPipeServerStream.MaxAllowedServerInstances);
                await pipe.WaitForConnectionAsync(cancellation);
            }
            catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
            {
                pipe?.Dispose();
                return;
            }
            catch (Exception ex)
            {
                pipe?.Dispose();
                _log("Waiting for the next client failed: " + ex.Message);
                // A pause, so a failure that repeats does not spin; it ends early when stopping.
                await Task.WhenAny(Task.Delay(TimeSpan.FromSeconds(1), cancellation));
                continue;
            }
            _ = Task.Run(() => ServeAsync(pipe, cancellation));
        }
    }

    private async Task ServeAsync(NamedPipeServerStream pipe, CancellationToken cancellation)
    {
        HelperConnection? connection = null;
        try
        {
            if (!_authorize(pipe))
            {
                _log("Refused a client that is not the installed app.");
                return;
            }
            using var capture = new TransportCaptureSession();
            connection = new HelperConnection(pipe, _createHost(), capture, _vpnSession, _installUpdate, _log);
            _connections[connection] = 0;
            await connection.RunAsync(cancellation);
        }
        catch (Exception ex) { _log("A client's connection failed: " + ex.Message); }
        finally
        {
            if (connection is not null) _connections.TryRemove(connection, out _);
            pipe.Dispose();
        }
    }

    /// <summary>Ends the clients' VPN session before the service stops.</summary>
    public Task EndSessionAsync() => Task.WhenAll(_connections.Keys.Select(c => c.EndSessionAsync()));

    /// <summary>Answers the app's log export with the helper's own logs.</summary>
    public async Task ServeDiagnosticsAsync(string logDirectory, CancellationToken cancellation)
    {
        while (!cancellation.IsCancellationRequested)
        {
            try
            {
                using var pipe = CreatePipe(NativeLogSnapshot.PipeName, 1);
                await pipe.WaitForConnectionAsync(cancellation);
                await NativeLogSnapshot.ServeAsync(pipe, () => _authorize(pipe),
                    () => NativeLogSnapshot.Read(logDirectory), cancellation);
            }
            catch (OperationCanceledException) when (cancellation.IsCancellationRequested) { return; }
            catch (Exception ex) { _log("Diagnostics request failed: " + ex.Message); }
        }
    }

    /// <summary>
    /// On Windows the pipe lets signed-in users connect and read and write; only LocalSystem and
    /// administrators own it.
    /// </summary>
    internal static NamedPipeServerStream CreatePipe(string name, int instances)
    {
        if (!OperatingSystem.IsWindows())
            return new NamedPipeServerStream(name, PipeDirection.InOut, instances, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        var security = new PipeSecurity();
        security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null),
            PipeAccessRights.ReadWrite, AccessControlType.Allow));
        foreach (var owner in new[] { WellKnownSidType.LocalSystemSid, WellKnownSidType.BuiltinAdministratorsSid })
            security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(owner, null),
                PipeAccessRights.FullControl, AccessControlType.Allow));
        return NamedPipeServerStreamAcl.Create(name, PipeDirection.InOut, instances, PipeTransmissionMode.Byte,
            PipeOptions.Asynchronous, 0, 0, security);
    }

    /// <summary>True when the pipe's client process is the app installed beside this helper.</summary>
    internal static bool IsInstalledApp(NamedPipeServerStream pipe)
    {
        try
        {
            if (!NativeMethods.GetNamedPipeClientProcessId(pipe.SafePipeHandle.DangerousGetHandle(), out var pid))
                return false;
            using var client = Process.GetProcessById((int)pid);
            return string.Equals(client.MainModule?.FileName,
                Path.Combine(AppContext.BaseDirectory, "ZalvoLio.App.exe"), StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException or ArgumentException
            or InvalidOperationException or System.ComponentModel.Win32Exception)
        {
            return false;
        }
    }
}
