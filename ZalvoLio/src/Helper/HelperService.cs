using System.ServiceProcess;

namespace ZalvoLio.Helper;

/// <summary>The Windows service that runs the helper as LocalSystem.</summary>
internal sealed class HelperService : ServiceBase
{
    private readonly HelperHost _host = new();

    public HelperService() => ServiceName = App.Services.HelperProtocol.ServiceName;

    protected override void OnStart(string[] args) => _host.Start();

    protected override void OnStop() => _host.Stop();
}
