using System.Diagnostics;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using ZalvoLio.App.Services;

namespace ZalvoLio.Helper;

/// <summary>
/// Serves the helper pipe to one client at a time and the native diagnostics pipe. A client is
/// accepted only when it is the installed app: the ZalvoLio.App.exe beside this helper.
/// </summary>
internal sealed class HelperServer
{
    private readonly string _pipeName;
    private readonly Func<NamedPipeServerStream, bool> _authorize;
    private readonly Func<IVpnHost> _createHost;
    private readonly Func<string, CancellationToken, Task> _installUpdate;
    private readonly Action<string> _log;
    private HelperConnection? _current;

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
            using var pipe = CreatePipe(_pipeName, 1);
            try { await pipe.WaitForConnectionAsync(cancellation); }
            catch (OperationCanceledException) { return; }
            if (!_authorize(pipe))
            {
                _log("Refused a client that is not the installed app.");
                continue;
            }
            var host = _createHost();
            using var capture = new TransportCaptureSession();
            var connection = _current = new HelperConnection(pipe, host, capture, _installUpdate, _log);
            await connection.RunAsync(cancellation);
            _current = null;
        }
    }

    /// <summary>Ends the client's VPN session before the service stops.</summary>
    public Task EndSessionAsync() => _current?.EndSessionAsync() ?? Task.CompletedTask;

    /// <summary>Answers the app's log export with the helper's own logs.</summary>
    public async Task ServeDiagnosticsAsync(string logDirectory, CancellationToken cancellation)
    {
        while (!cancellation.IsCancellationRequested)
        {
            using var pipe = CreatePipe(NativeLogSnapshot.PipeName, 1);
            try
            {
                await pipe.WaitForConnectionAsync(cancellation);
                await NativeLogSnapshot.ServeAsync(pipe, () => _authorize(pipe),
                    () => NativeLogSnapshot.Read(logDirectory), cancellation);
            }
            catch (OperationCanceledException) { return; }
            catch (IOException ex) { _log("Diagnostics request failed: " + ex.Message); }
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
