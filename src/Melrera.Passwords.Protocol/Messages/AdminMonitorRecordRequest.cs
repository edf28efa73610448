namespace Melrera.Passwords.Protocol.Messages;

/// <summary>2.0.26: one non-authoritative diagnostic log line from the Cabinet/Server Editions
/// (Monitor/server.exe.log, Monitor/admin_client.exe.log — see MONITOR_CLIENT_FUNCTIONS.md).</summary>
public sealed class AdminMonitorRecordRequest
{
    /// <summary>
    /// A byte chosen by the caller selects the log. Its values are not defined here.
    /// </summary>
    public byte Log { get; set; }
    public string Message { get; set; } = "";
}
