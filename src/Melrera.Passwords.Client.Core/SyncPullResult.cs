using Melrera.Passwords.Protocol.Messages;

namespace Melrera.Passwords.Client.Core;

/// <summary>Catch-up and completion frames collected by a single pull.</summary>
public sealed class SyncPullResult
{
    /// <summary>
    /// Filled by one pull; a single pull may carry catch-up frames for several vaults, so callers
    /// iterate rather than index.
    /// </summary>
    public List<SyncCatchupMessage> Catchups { get; } = new List<SyncCatchupMessage>();

    public List<SyncCompleteMessage> Completes { get; } = new List<SyncCompleteMessage>();
}
