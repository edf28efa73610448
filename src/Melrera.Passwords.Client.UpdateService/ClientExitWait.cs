/*
 * Waits for the client app process to exit, then starts the scheduled update task and waits up to
 * 30 minutes for its result. If the client is still running after the wait, it logs this, writes
 * "1603" through the broker and skips the update. A nonzero pid is waited on through its kernel32
 * process handle, and pid 0 falls back to polling by process name.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;
using Melrera.Passwords.Shared;

namespace Melrera.Passwords.Client.UpdateService;

internal static class ClientExitWait
{
    /// <summary>
    /// Win32 INFINITE timeout for WaitForSingleObject.
    /// </summary>
    internal const uint WaitUntilClientExits = 0xFFFFFFFF;

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern IntPtr OpenProcess(uint access, bool inherit, uint processId);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern uint WaitForSingleObject(IntPtr handle, uint milliseconds);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CloseHandle(IntPtr handle);

    /// <summary>
    /// Returns 0 when no process was opened, so the wait only checks the handle once; the only
    /// caller here passes true.
    /// </summary>
    internal static uint WaitMilliseconds(bool processOpened)
    {
        if (!processOpened)
        {
            return 0;
        }

        // Hold the worker until the exact client process that requested the update exits.
        return WaitUntilClientExits;
    }

    public static void Run(uint pid)
    {
        if (!WaitForExit(pid))
        {
            UpdateLog.Write("client still running");
            ClientUpdateBroker.WriteResult("1603");
            return;
        }

        Thread.Sleep(TimeSpan.FromSeconds(2));
        ScheduledUpdateTask.Run();
        ClientUpdateBroker.WaitForResult(TimeSpan.FromMinutes(30));
    }

    private static bool WaitForExit(uint pid)
    {
        // Pid 0 names no process, so the loop checks by name once a second and gives up with false
        // after 12 hours.
        if (pid == 0)
        {
            var deadline = DateTime.UtcNow.AddHours(12);
            while (DateTime.UtcNow < deadline)
            {
                if (!ClientProcessIsRunning())
                {
                    return true;
                }

                Thread.Sleep(TimeSpan.FromSeconds(1));
            }

            return false;
        }

        const uint SYNCHRONIZE = 0x00100000;
        var handle = OpenProcess(SYNCHRONIZE, false, pid);
        // If the process cannot be opened, for example because it has already exited, it is
        // treated as gone.
        if (handle == IntPtr.Zero)
        {
            return true;
        }

        try
        {
            var result = WaitForSingleObject(handle, WaitMilliseconds(true));
            // 0 is WAIT_OBJECT_0 (process exited) and 0x80 is WAIT_ABANDONED; any other result,
            // such as WAIT_FAILED, counts as still running.
            if (result == 0 || result == 0x00000080)
            {
                return true;
            }

            return false;
        }
        finally
        {
            CloseHandle(handle);
        }
    }

    private static bool ClientProcessIsRunning()
    {
        try
        {
            return Process.GetProcessesByName("Melrera.Passwords.Client.App").Length > 0;
        }
        catch (Exception)
        {
            // A failed lookup counts as running, so the loop keeps waiting instead of updating
            // while the client may be open.
            return true;
        }
    }
}
