using System;
using System.Text.Json.Serialization;
using Melrera.Passwords.Protocol.Messages;
using Melrera.Passwords.Shared;

namespace Melrera.Passwords.Protocol;

/// <summary>
/// Cursor token for breaking ties in incremental sync. Clients persist the last one
/// they've seen per-vault and pass it back on next pull.
/// </summary>
public readonly record struct VaultCursor(long Lamport, Guid DeviceId = default, Guid OpId = default);
