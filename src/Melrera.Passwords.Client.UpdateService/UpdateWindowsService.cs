/*
 * Windows service wrapper that passes service control manager start and stop requests to the
 * shared host. Stopping disposes the host rather than pausing it.
 */
using System.ServiceProcess;

namespace Melrera.Passwords.Client.UpdateService;

internal sealed class UpdateWindowsService : ServiceBase
{
    private readonly UpdateServiceHost _host;

    public UpdateWindowsService(UpdateServiceHost host)
    {
        _host = host;
        ServiceName = "MelreraPasswordsUpdate";
        CanStop = true;
        AutoLog = true;
    }

    protected override void OnStart(string[] args)
    {
        _host.Start();
    }

    protected override void OnStop()
    {
        _host.Dispose();
    }
}
