using System;
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using Melrera.Passwords.Shared;

namespace Melrera.Passwords.Client.App.Services;

/// <summary>
/// Client half of the update broker: hands a verified local MSI to the SYSTEM broker over the
/// restricted update pipe and returns once the broker accepts it. The installer itself runs under
/// the broker — this process exits afterwards so that MSI can replace files. A broker that is not
/// present is a normal state (portable build, or service not installed yet).
/// </summary>
internal static class UpdateServiceClient
{
    internal enum SubmitResult
    {
        /// <summary>No broker answered — the caller falls back to the portable kit.</summary>
        Unavailable,

        /// <summary>The broker accepted and is running the installer.</summary>
        Accepted,

        /// <summary>A broker answered but refused this request (non-MSI, writable path, busy...).</summary>
        Rejected,
    }

    public static SubmitResult Submit(string msiPath, out string? error)
        => Submit(msiPath, action: null, out error);

    /// <summary>
    /// A null action is passed to EncodeRequest as is.
    /// </summary>
    public static SubmitResult Submit(string msiPath, string? action, out string? error)
    {
        error = null;
        // Set once the broker has understood the request: whatever it then says is its verdict, and
        // the caller must NOT fall back to the portable per-user update (that would copy a second
        // complete product tree and rewrite every shortcut over an admin MSI — as bad as losing
        // Start Menu management, and harder to recover by hand).
        var answered = false;
        NamedPipeClientStream? pipe = null;
        try
        {
            // After 3000 ms with no server this throws TimeoutException, which ends as
            // Unavailable.
            pipe = ConnectPipe("MelreraPasswords.Update", 3000);

            // The process behind the pipe must be the installed service itself, running under
            // LocalSystem. A stale, modified, or attacker-run update folder (any path beside the
            // install would otherwise do) is refused rather than handed the MSI.
            if (!Trusted(pipe))
                return SubmitResult.Unavailable;

            // The MSI path goes onto the pipe only after the server process has passed the
            // identity check.
            var frame = ClientUpdateBroker.EncodeRequest(msiPath, action);
            pipe.Write(frame, 0, frame.Length);
            pipe.Flush();
            // Set only after the frame is flushed. Failures before this point read as "no broker"
            // (Unavailable); failures after it read as Rejected.
            answered = true;

            // A missing or malformed reply counts as a refusal, not as an absent broker.
            if (!ClientUpdateBroker.TryReadFrame(pipe, out var reply) ||
                !ClientUpdateBroker.TryDecodeReply(reply, out var accepted, out var reason))
            {
                error = "The update service did not answer.";
                return SubmitResult.Rejected;
            }
            if (!accepted)
            {
                error = string.IsNullOrWhiteSpace(reason) ? "The update service refused the installer." : reason;
                return SubmitResult.Rejected;
            }
            return SubmitResult.Accepted;
        }
        catch (Exception ex) when (ex is TimeoutException or IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            if (answered)
            {
                // A mid-exchange drop after a verdict was requested: never let the caller go portable.
                error ??= "The update service did not answer.";
                return SubmitResult.Rejected;
            }
            error = ex.Message;
            return SubmitResult.Unavailable;
        }
        finally
        {
            pipe?.Dispose();
        }
    }

    internal static NamedPipeClientStream ConnectPipe(string pipeName, int connectTimeoutMs)
    {
        // The client's own impersonation level is left at the default: the broker only reads the
        // frame and never impersonates this caller.
        var pipe = new NamedPipeClientStream(
            ".",
            pipeName,
            PipeDirection.InOut);
        try
        {
            pipe.Connect(connectTimeoutMs);
            return pipe;
        }
        catch
        {
            // On a failed connect the stream is released here, because the caller never receives
            // it. The rethrow keeps the exception type that Submit filters on.
            pipe.Dispose();
            throw;
        }
    }

    // ---- Server identity: the genuine installed service, running as LocalSystem ------------------

    private static bool Trusted(NamedPipeClientStream pipe)
    {
        try
        {
            if (!GetNamedPipeServerProcessId(pipe.SafePipeHandle, out var serverPid))
                return false;
            // Compared against the PID that the service control manager reports for the service.
            return ClientUpdateBroker.IsServicePipe(serverPid, QueryRunningServicePid());
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Returns 0 when the manager, the service or the status query is unavailable, or when the
    /// service is not running.
    /// </summary>
    private static uint QueryRunningServicePid()
    {
        var scm = OpenSCManager(null, null, 1u); // SC_MANAGER_CONNECT
        if (scm == IntPtr.Zero)
            return 0;
        try
        {
            var service = OpenService(scm, "MelreraPasswordsUpdate", 4u); // SERVICE_QUERY_STATUS
            if (service == IntPtr.Zero)
                return 0; // not installed: nothing running as the broker
            try
            {
                var status = new ServiceStatusProcess();
                // SC_STATUS_PROCESS_INFO
                if (!QueryServiceStatusEx(service, 0, ref status, Marshal.SizeOf<ServiceStatusProcess>(), out _))
                    return 0;
                // Only a running service reports a PID that a pipe server can match.
                return status.CurrentState == 4u ? status.ProcessId : 0; // SERVICE_RUNNING
            }
            finally
            {
                CloseServiceHandle(service);
            }
        }
        finally
        {
            CloseServiceHandle(scm);
        }
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetNamedPipeServerProcessId(Microsoft.Win32.SafeHandles.SafePipeHandle pipe, out uint serverProcessId);

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern IntPtr OpenSCManager(string? machine, string? database, uint access);

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern IntPtr OpenService(IntPtr manager, string service, uint access);

    /// <summary>
    /// Field order and width must match SERVICE_STATUS_PROCESS. Nine uints give 36 bytes, the size
    /// passed to QueryServiceStatusEx.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct ServiceStatusProcess
    {
        public uint ServiceType;
        public uint CurrentState;
        public uint ControlsAccepted;
        public uint Win32ExitCode;
        public uint ServiceSpecificExitCode;
        public uint CheckPoint;
        public uint WaitHint;
        public uint ProcessId;
        public uint ServiceFlags;
    }

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool QueryServiceStatusEx(IntPtr service, int infoLevel, ref ServiceStatusProcess status, int bufferSize, out int bytesNeeded);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool CloseServiceHandle(IntPtr handle);
}
