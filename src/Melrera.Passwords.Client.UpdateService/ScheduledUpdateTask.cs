using System;
using System.Diagnostics;
using System.IO;
using Melrera.Passwords.Shared;

namespace Melrera.Passwords.Client.UpdateService;

/// <summary>
/// Starts the fixed installer task that runs the staged apply command as SYSTEM. The task runs
/// outside the service process, so msiexec can stop and replace the service while it installs.
/// </summary>
internal static class ScheduledUpdateTask
{
    public static void Run()
    {
        // Task Scheduler and msiexec exist only on Windows. Elsewhere the install is recorded as
        // failed (1603), so a waiting caller reads a failure rather than a silent success.
        if (!OperatingSystem.IsWindows())
        {
            UpdateLog.Write("scheduled task needs Windows");
            ClientUpdateBroker.WriteResult("1603");
            return;
        }

        var cmd = Path.Combine(Environment.SystemDirectory, "cmd.exe");
        // /F replaces the task left by an earlier update. The one-time trigger is never used; the
        // task is started at once by /Run.
        if (Schtasks("/Create", "/F", "/TN", ClientUpdateBroker.TaskName, "/SC", "ONCE", "/ST", "00:00",
                "/RU", "SYSTEM", "/RL", "HIGHEST", "/TR", "\"" + cmd + "\" " + ClientUpdateBroker.TaskArguments()) != 0
            || Schtasks("/Run", "/TN", ClientUpdateBroker.TaskName) != 0)
        {
            UpdateLog.Write("scheduled task failed");
            ClientUpdateBroker.WriteResult("1603");
        }
    }

    private static int Schtasks(params string[] arguments)
    {
        var start = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "schtasks.exe"))
        {
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        foreach (var argument in arguments)
        {
            start.ArgumentList.Add(argument);
        }

        using var process = Process.Start(start)!;
        process.WaitForExit();
        return process.ExitCode;
    }
}
