using System.IO;
using Melrera.Passwords.Crypto;
using Microsoft.Data.Sqlite;

namespace Melrera.Passwords.Client.Store;

/// <summary>
/// The user's local database, encrypted page by page with SK_SQL in the SQLCipher scheme. One
/// connection is held until Dispose; calls from several threads take turns on it.
/// </summary>
public sealed class VaultDb : IDisposable
{
    private const string VaultColumns = "vault_id, kind, name_enc, epoch, dek_wrap, revision, role, updated_at";
    private const string ItemColumns =
        "item_id, vault_id, parent_version_id, version_id, epoch, account_key, app_fingerprint, deleted, envelope, updated_at";
    private const string ItemVersionColumns =
        "version_id, item_id, vault_id, account_key, epoch, app_fingerprint, deleted, envelope, server_ts";
    private const string SyncStateColumns = "vault_id, revision, last_ack_op_id, dirty";
    private const string PendingOpColumns = "op_id, payload, created_at";

    private readonly SqliteConnection _connection;
    private bool _disposed;

    private VaultDb(SqliteConnection connection) => _connection = connection;

    /// <summary>
    /// Opens or creates the database at the layout's path and applies the schema. A wrong key fails
    /// here, on the first read, with a <see cref="SqliteException"/>.
    /// </summary>
    public static VaultDb Open(UserStoreLayout layout, SecureBuffer skSql)
    {
        ArgumentNullException.ThrowIfNull(layout);
        ArgumentNullException.ThrowIfNull(skSql);
        Directory.CreateDirectory(layout.UserDirectory);
        // Without pooling, a closed connection never stays keyed for the next open.
        var connection = new SqliteConnection(new SqliteConnectionStringBuilder
        {
            DataSource = layout.DatabasePath,
            Pooling = false
        }.ToString());
        try
        {
            connection.Open();
            var vault = new VaultDb(connection);
            vault.Execute("PRAGMA cipher = 'sqlcipher';");
            vault.Execute("PRAGMA legacy = 4;");
            vault.ApplyKey("key", skSql);
            SchemaMigrator.EnsureApplied(connection);
            return vault;
        }
        catch
        {
            connection.Dispose();
            throw;
        }
    }

    /// <summary>Re-encrypts the whole database under <paramref name="newSkSql"/>.</summary>
    public void Rekey(SecureBuffer newSkSql)
    {
        ArgumentNullException.ThrowIfNull(newSkSql);
        ApplyKey("rekey", newSkSql);
    }

    public VaultRow? GetVault(Guid vaultId) =>
        Query(ReadVault, $"SELECT {VaultColumns} FROM vaults WHERE vault_id = $p0;", vaultId).FirstOrDefault();

    public IReadOnlyList<VaultRow> ListVaults() =>
        Query(ReadVault, $"SELECT {VaultColumns} FROM vaults ORDER BY rowid;");

    public void UpsertVault(VaultRow row)
    {
        ArgumentNullException.ThrowIfNull(row);
        Upsert("vaults", VaultColumns,
            row.VaultId, row.Kind, row.NameEnc, row.Epoch, row.DekWrap, row.Revision, row.Role, row.UpdatedAt);
    }

    /// <summary>Removes the vault with its items, item versions and queued ops (a SyncOp's JSON names its vault).</summary>
    public void DeleteVault(Guid vaultId) => Execute(
        "DELETE FROM items WHERE vault_id = $p0; DELETE FROM item_versions WHERE vault_id = $p0; "
        + "DELETE FROM pending_ops WHERE json_extract(CAST(payload AS TEXT), '$.vault_id') = $p1; "
        + "DELETE FROM vaults WHERE vault_id = $p0;",
        vaultId, vaultId.ToString());

    /// <summary>Every item row of the vault, deleted ones included.</summary>
    public IReadOnlyList<ItemRow> ListItems(Guid vaultId) =>
        Query(ReadItem, $"SELECT {ItemColumns} FROM items WHERE vault_id = $p0 ORDER BY rowid;", vaultId);

    public void UpsertItem(ItemRow row)
    {
        ArgumentNullException.ThrowIfNull(row);
        Upsert("items", ItemColumns,
            row.ItemId, row.VaultId, row.ParentVersionId, row.VersionId, row.Epoch, row.AccountKey,
            row.AppFingerprint, row.Deleted, row.Envelope, row.UpdatedAt);
    }

    public IReadOnlyList<ItemVersionRow> ListItemVersions(Guid itemId) =>
        Query(ReadItemVersion, $"SELECT {ItemVersionColumns} FROM item_versions WHERE item_id = $p0 ORDER BY rowid;", itemId);

    public void UpsertItemVersion(ItemVersionRow row)
    {
        ArgumentNullException.ThrowIfNull(row);
        Upsert("item_versions", ItemVersionColumns,
            row.VersionId, row.ItemId, row.VaultId, row.AccountKey, row.Epoch, row.AppFingerprint,
            row.Deleted, row.Envelope, row.ServerTs);
    }

    public SyncStateRow? GetSyncState(Guid vaultId) =>
        Query(ReadSyncState, $"SELECT {SyncStateColumns} FROM sync_state WHERE vault_id = $p0;", vaultId).FirstOrDefault();

    public void UpsertSyncState(SyncStateRow row)
    {
        ArgumentNullException.ThrowIfNull(row);
        Upsert("sync_state", SyncStateColumns, row.VaultId, row.Revision, row.LastAckOpId, row.Dirty);
    }

    /// <summary>Queued ops, oldest first.</summary>
    public IReadOnlyList<PendingOpRow> ListPendingOps() =>
        Query(ReadPendingOp, $"SELECT {PendingOpColumns} FROM pending_ops ORDER BY created_at, rowid;");

    public void UpsertPendingOp(PendingOpRow row)
    {
        ArgumentNullException.ThrowIfNull(row);
        Upsert("pending_ops", PendingOpColumns, row.OpId, row.Payload, row.CreatedAt);
    }

    public void DeletePendingOp(Guid opId) => Execute("DELETE FROM pending_ops WHERE op_id = $p0;", opId);

    public string? GetMeta(string key) => Query(r => r.GetString(0), "SELECT v FROM meta WHERE k = $p0;", key).FirstOrDefault();

    public void SetMeta(string key, string value) => Upsert("meta", "k, v", key, value);

    public void DeleteMeta(string key) => Execute("DELETE FROM meta WHERE k = $p0;", key);

    public void Dispose()
    {
        lock (_connection)
        {
            _disposed = true;
            _connection.Dispose();
        }
    }

    /// <summary>
    /// A key pragma takes no bound parameter, so the 32-byte key goes in as SQLCipher's raw-key
    /// literal x'..', built from the key bytes alone.
    /// </summary>
    private void ApplyKey(string pragma, SecureBuffer key) =>
        Execute($"PRAGMA {pragma} = \"x'{Convert.ToHexString(key.ReadOnlySpan)}'\";");

    private void Upsert(string table, string columns, params object?[] values) =>
        Execute(
            $"INSERT OR REPLACE INTO {table} ({columns}) VALUES ({string.Join(", ", values.Select((_, i) => "$p" + i))});",
            values);

    private void Execute(string sql, params object?[] values)
    {
        lock (_connection)
        {
            using var command = CreateCommand(sql, values);
            command.ExecuteNonQuery();
        }
    }

    private List<T> Query<T>(Func<SqliteDataReader, T> read, string sql, params object?[] values)
    {
        lock (_connection)
        {
            using var command = CreateCommand(sql, values);
            using var reader = command.ExecuteReader();
            var rows = new List<T>();
            while (reader.Read())
            {
                rows.Add(read(reader));
            }

            return rows;
        }
    }

    private SqliteCommand CreateCommand(string sql, object?[] values)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        var command = _connection.CreateCommand();
        command.CommandText = sql;
        for (var i = 0; i < values.Length; i++)
        {
            command.Parameters.AddWithValue("$p" + i, values[i] ?? DBNull.Value);
        }

        return command;
    }

    private static Guid? GetNullableGuid(SqliteDataReader reader, int ordinal) =>
        reader.IsDBNull(ordinal) ? null : reader.GetGuid(ordinal);

    private static byte[] GetBytes(SqliteDataReader reader, int ordinal) =>
        reader.IsDBNull(ordinal) ? null! : reader.GetFieldValue<byte[]>(ordinal);

    private static VaultRow ReadVault(SqliteDataReader r) => new()
    {
        VaultId = r.GetGuid(0),
        Kind = r.GetString(1),
        NameEnc = GetBytes(r, 2),
        Epoch = r.GetInt32(3),
        DekWrap = GetBytes(r, 4),
        Revision = r.GetInt64(5),
        Role = r.GetString(6),
        UpdatedAt = r.GetDateTimeOffset(7)
    };

    private static ItemRow ReadItem(SqliteDataReader r) => new()
    {
        ItemId = r.GetGuid(0),
        VaultId = r.GetGuid(1),
        ParentVersionId = GetNullableGuid(r, 2),
        VersionId = r.GetGuid(3),
        Epoch = r.GetInt32(4),
        AccountKey = GetBytes(r, 5),
        AppFingerprint = GetBytes(r, 6),
        Deleted = r.GetBoolean(7),
        Envelope = GetBytes(r, 8),
        UpdatedAt = r.GetDateTimeOffset(9)
    };

    private static ItemVersionRow ReadItemVersion(SqliteDataReader r) => new()
    {
        VersionId = r.GetGuid(0),
        ItemId = r.GetGuid(1),
        VaultId = r.GetGuid(2),
        AccountKey = GetBytes(r, 3),
        Epoch = r.GetInt32(4),
        AppFingerprint = GetBytes(r, 5),
        Deleted = r.GetBoolean(6),
        Envelope = GetBytes(r, 7),
        ServerTs = r.GetDateTimeOffset(8)
    };

    private static SyncStateRow ReadSyncState(SqliteDataReader r) => new()
    {
        VaultId = r.GetGuid(0),
        Revision = r.GetInt64(1),
        LastAckOpId = GetNullableGuid(r, 2),
        Dirty = r.GetBoolean(3)
    };

    private static PendingOpRow ReadPendingOp(SqliteDataReader r) => new()
    {
        OpId = r.GetGuid(0),
        Payload = GetBytes(r, 1),
        CreatedAt = r.GetDateTimeOffset(2)
    };
}
