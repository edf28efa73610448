/*
 * Turns the current sync connection state, the last sync time and an optional detail into short
 * status text and tooltip text. Connecting, Syncing and Online have their own wording, and any
 * other state shows as Offline.
 */
namespace Melrera.Passwords.Client.Core;

public sealed class SyncStatusSnapshot
{
    public SyncConnectionState State { get; init; }

    public DateTimeOffset? LastSyncedAt { get; init; }

    /// <summary>Optional detail for tray tooltip (e.g. last connect error).</summary>
    public string? Detail { get; init; }

    /// <summary>Pending ops not yet acknowledged.</summary>
    public int PendingOps { get; init; }

    public bool IsOperator { get; init; }

    public string Text
    {
        get
        {
            // The short-time pattern "t" of the current culture is used, in local time, so the
            // text reads like "Online · 14:05" in some cultures.
            string? time = LastSyncedAt is { } ts
                ? ts.ToLocalTime().ToString("t")
                : null;
            return State switch
            {
                SyncConnectionState.Connecting => "Connecting…",
                SyncConnectionState.Syncing => time is null ? "Syncing…" : "Syncing · " + time,
                SyncConnectionState.Online => time is null ? "Online" : "Online · " + time,
                _ => "Offline"
            };
        }
    }

    public string ToolTip
    {
        get
        {
            // Detail, when it is not blank, replaces the whole tooltip, including the last-synced
            // time.
            if (!string.IsNullOrWhiteSpace(Detail))
            {
                return Detail;
            }

            return LastSyncedAt is { } ts
                ? "Last synced " + ts.ToLocalTime().ToString("G") + "."
                : "Not synced with the org server yet.";
        }
    }
}
