using Melrera.Passwords.Client.Store;
using Melrera.Passwords.Crypto;

namespace Melrera.Passwords.Client.Core;

public sealed class AccountRegistrationResult
{
    /// <summary>The new store, ready for <see cref="UnlockService"/>.</summary>
    public required UserStoreLayout Layout { get; init; }

    /// <summary>The raw 32-byte recovery key, shown once; the caller disposes it.</summary>
    public required SecureBuffer RecoveryKey { get; init; }
}
