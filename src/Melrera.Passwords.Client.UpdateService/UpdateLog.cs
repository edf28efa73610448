using System;
using System.IO;
using Melrera.Passwords.Shared;

namespace Melrera.Passwords.Client.UpdateService;

/// <summary>
/// Plain text log of the service, kept beside the staged update. A line that cannot be written is
/// dropped, so logging never stops an update.
/// </summary>
internal static class UpdateLog
{
    private static readonly object Gate = new();

    public static void Write(string message)
    {
        try
        {
            lock (Gate)
            {
                Directory.CreateDirectory(ClientUpdateBroker.UpdatesDirectory);
                File.AppendAllText(Path.Combine(ClientUpdateBroker.UpdatesDirectory, "service.log"), $"{DateTime.UtcNow:O} {message}{Environment.NewLine}");
            }
        }
        catch (Exception)
        {
            // The log is best effort.
        }
    }
}
