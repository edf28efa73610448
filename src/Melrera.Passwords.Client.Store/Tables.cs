/*
 * Declares mutable row classes for the local items, item_versions, sync_state, vaults and
 * pending_ops tables, along with string constants for meta keys, key storage providers and vault
 * kinds. The classes carry data only and hold no logic or shared state.
 */
using System;

namespace Melrera.Passwords.Client.Store
{
    /// <summary>A row in the local <c>items</c> table.</summary>
    public sealed class ItemRow
    {
        public Guid ItemId { get; set; }
        public Guid VaultId { get; set; }
        /// <summary>
        /// Nullable, so a row can carry no parent version, while the non-nullable Guid properties
        /// read as Guid.Empty until assigned.
        /// </summary>
        public Guid? ParentVersionId { get; set; }
        public Guid VersionId { get; set; }
        public int Epoch { get; set; }
        /// <summary>
        /// There is no initializer, so AccountKey is null on a new row, unlike the other byte-array
        /// properties, which start as empty arrays.
        /// </summary>
        public byte[] AccountKey { get; set; }
        public byte[] AppFingerprint { get; set; } = Array.Empty<byte>();
        public bool Deleted { get; set; }
        public byte[] Envelope { get; set; } = Array.Empty<byte>();
        public DateTimeOffset UpdatedAt { get; set; }
    }

    /// <summary>A row in the local <c>item_versions</c> table.</summary>
    public sealed class ItemVersionRow
    {
        public Guid VersionId { get; set; }
        public Guid ItemId { get; set; }
        public Guid VaultId { get; set; }
        /// <summary>
        /// As in ItemRow, this starts as null rather than as an empty array.
        /// </summary>
        public byte[] AccountKey { get; set; }
        public int Epoch { get; set; }
        public byte[] AppFingerprint { get; set; } = Array.Empty<byte>();
        public bool Deleted { get; set; }
        public byte[] Envelope { get; set; } = Array.Empty<byte>();
        public DateTimeOffset ServerTs { get; set; }
    }

    /// <summary>A row in the local <c>sync_state</c> table (one per vault).</summary>
    public sealed class SyncStateRow
    {
        public Guid VaultId { get; set; }
        public long Revision { get; set; }
        /// <summary>
        /// Null until set, so a fresh row records no acknowledged op.
        /// </summary>
        public Guid? LastAckOpId { get; set; }
        public bool Dirty { get; set; }
    }

    /// <summary>A row in the local <c>vaults</c> table.</summary>
    public sealed class VaultRow
    {
        public Guid VaultId { get; set; }
        /// <summary>
        /// Defaults to an empty string, which matches neither VaultKinds.Personal nor
        /// VaultKinds.Team until assigned.
        /// </summary>
        public string Kind { get; set; } = "";
        public byte[] NameEnc { get; set; } = Array.Empty<byte>();
        public int Epoch { get; set; }
        public byte[] DekWrap { get; set; } = Array.Empty<byte>();
        public long Revision { get; set; }
        /// <summary>
        /// Empty string by default rather than null.
        /// </summary>
        public string Role { get; set; } = "";
        public DateTimeOffset UpdatedAt { get; set; }
    }

    /// <summary>A row in the local <c>pending_ops</c> table: one serialized sync op awaiting push.</summary>
    public sealed class PendingOpRow
    {
        public Guid OpId { get; set; }
        /// <summary>
        /// Starts as an empty array, so an unset payload holds zero bytes rather than null.
        /// </summary>
        public byte[] Payload { get; set; } = Array.Empty<byte>();
        public DateTimeOffset CreatedAt { get; set; }
    }

    /// <summary>Well-known <c>meta</c>-table keys.</summary>
    public static class MetaKeys
    {
        public const string SchemaVersion = "schema_version";
        public const string RefreshToken = "refresh_token";
        public const string AccountEmail = "account_email";
        public const string LastSyncUtc = "last_sync_utc";
    }

    /// <summary>Storage providers accepted on the wire.</summary>
    public static class KeyStorageProviders
    {
        public const string Passport = "passport";
        public const string Pcp = "pcp";
    }

    /// <summary>Canonical vault kinds.</summary>
    public static class VaultKinds
    {
        public const string Personal = "personal";
        public const string Team = "team";
    }
}
