/*
 * Entry point that builds the update host. With --console it starts the host in this process, and
 * otherwise it runs the host as a Windows service. Any exception is logged by type name only, and
 * the process returns exit code 1.
 */
using System;
using System.Linq;
using System.ServiceProcess;
using System.Threading;

namespace Melrera.Passwords.Client.UpdateService;

public static class Program
{
    public static int Main(string[] args)
    {
        try
        {
            using var host = new UpdateServiceHost();
            if (args.Any(arg => string.Equals(arg, "--console", StringComparison.OrdinalIgnoreCase)))
            {
                host.Start();
                // Keeps the console process alive after Start; the return below is never reached.
                Thread.Sleep(Timeout.Infinite);
                return 0;
            }

            ServiceBase.Run(new UpdateWindowsService(host));
            return 0;
        }
        catch (Exception ex)
        {
            UpdateLog.Write(ex.GetType().Name);
            return 1;
        }
    }
}
