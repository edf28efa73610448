/*
 * Mutable pair of a vault Guid and its unsigned 64-bit revision.
 */
using System;

namespace Melrera.Passwords.Protocol;

public sealed class VaultCursor { public Guid VaultId { get; set; } public ulong Revision { get; set; } }
