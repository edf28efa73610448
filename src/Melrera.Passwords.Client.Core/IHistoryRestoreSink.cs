using Melrera.Passwords.Protocol.Messages;

namespace Melrera.Passwords.Client.Core;

/// <summary>
/// Receives a single history-restore sync operation to apply.
/// </summary>
public interface IHistoryRestoreSink
{
    /// <summary>
    /// Takes one operation per call; cancellation is optional and defaults to none.
    /// </summary>
    Task RestoreAsync(SyncOp op, CancellationToken cancellationToken = default);
}
