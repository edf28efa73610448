/*
 * Tests VaultDb, the encrypted SQLite store for vaults, items, item versions, sync state, pending
 * ops and meta. Each test opens the database through VaultDb.Open with a 32-byte key and closes
 * it. It then checks what survived, either by reopening or through OpenRaw, a plain
 * SqliteConnection given the same key. Cases cover upsert replacement, what DeleteVault removes,
 * pending-op ordering, meta storage, encryption of the file, rekeying, and schema creation and
 * stamping on first open.
 */
using System.Security.Cryptography;
using Melrera.Passwords.Client.Store;
using Melrera.Passwords.Crypto;
using Melrera.Passwords.Protocol;
using Melrera.Passwords.Protocol.Messages;
using Microsoft.Data.Sqlite;

namespace Melrera.Passwords.Tests.Store;

public sealed class VaultDbTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("melrera-store-").FullName;
    /// <summary>
    /// A fresh random key for each test instance, disposed before the temporary root is removed.
    /// </summary>
    private readonly SecureBuffer _key = NewKey();
    private readonly UserStoreLayout _layout;

    public VaultDbTests() => _layout = new UserStoreLayout(Guid.NewGuid(), _root);

    public void Dispose()
    {
        _key.Dispose();
        Directory.Delete(_root, recursive: true);
    }

    [Fact]
    public void RowsReadBackAfterReopen()
    {
        var now = DateTimeOffset.UtcNow;
        var vault = new VaultRow { VaultId = Guid.NewGuid(), Kind = "team", NameEnc = [1, 2], Epoch = 3, DekWrap = [4], Revision = 5, Role = "read", UpdatedAt = now };
        // A null AccountKey must read back as null, not as an empty array, for the later
        // Assert.Equivalent to pass.
        var item = new ItemRow { ItemId = Guid.NewGuid(), VaultId = vault.VaultId, VersionId = Guid.NewGuid(), Epoch = 3, AccountKey = null!, AppFingerprint = [7], Deleted = true, Envelope = [8], UpdatedAt = now };
        var version = new ItemVersionRow { VersionId = item.VersionId, ItemId = item.ItemId, VaultId = vault.VaultId, AccountKey = [6], Epoch = 3, AppFingerprint = [7], Envelope = [8], ServerTs = now };
        var state = new SyncStateRow { VaultId = vault.VaultId, Revision = 42, LastAckOpId = Guid.NewGuid(), Dirty = true };
        var older = new PendingOpRow { OpId = Guid.NewGuid(), Payload = [1], CreatedAt = now };
        var newer = new PendingOpRow { OpId = Guid.NewGuid(), Payload = [2], CreatedAt = now.AddSeconds(1) };
        var orphan = new VaultRow { VaultId = Guid.NewGuid(), Kind = "personal", UpdatedAt = now };
        using (var db = VaultDb.Open(_layout, _key))
        {
            // Writing the same VaultId twice replaces the row, so the later "team" values are what
            // read back.
            db.UpsertVault(new VaultRow { VaultId = vault.VaultId, Kind = "personal", UpdatedAt = now });
            db.UpsertVault(vault);
            // The orphan gets an item, a version and a pending op; after DeleteVault, none of them
            // remain.
            db.UpsertVault(orphan);
            db.UpsertItem(new ItemRow { ItemId = Guid.NewGuid(), VaultId = orphan.VaultId, VersionId = Guid.NewGuid(), AppFingerprint = [1], Envelope = [1], UpdatedAt = now });
            // This version's ItemId belongs to the kept item, but its VaultId is the orphan's.
            // Since ListItemVersions(item.ItemId) later returns only version, DeleteVault removes
            // versions by vault id.
            db.UpsertItemVersion(new ItemVersionRow { VersionId = Guid.NewGuid(), ItemId = item.ItemId, VaultId = orphan.VaultId, AppFingerprint = [1], Envelope = [1], ServerTs = now });
            // This op's only link to the orphan is the VaultId inside its serialized SyncOp. The
            // final list holds just two ops, so DeleteVault removed this one as well.
            db.UpsertPendingOp(new PendingOpRow { OpId = Guid.NewGuid(), Payload = ProtocolJson.Serialize(new SyncOp { VaultId = orphan.VaultId }, ProtocolJsonContext.Default.SyncOp), CreatedAt = now });
            db.DeleteVault(orphan.VaultId);
            db.UpsertItem(item);
            db.UpsertItemVersion(version);
            db.UpsertSyncState(state);
            // Newer is inserted before older, yet the list comes back with older first, so
            // ListPendingOps orders by CreatedAt.
            db.UpsertPendingOp(newer);
            db.UpsertPendingOp(older);
            db.UpsertPendingOp(new PendingOpRow { OpId = Guid.NewGuid(), CreatedAt = now });
            // The list now holds older, then the payload-less op created at the same instant, then
            // newer. Index 1 is the payload-less op, as the final two-entry check confirms.
            db.DeletePendingOp(db.ListPendingOps()[1].OpId);
        }

        using var reopened = VaultDb.Open(_layout, _key);
        Assert.Equivalent(vault, Assert.Single(reopened.ListVaults()));
        Assert.Equivalent(vault, reopened.GetVault(vault.VaultId));
        Assert.Null(reopened.GetVault(orphan.VaultId));
        Assert.Equivalent(item, Assert.Single(reopened.ListItems(vault.VaultId)));
        Assert.Empty(reopened.ListItems(orphan.VaultId));
        Assert.Equivalent(version, Assert.Single(reopened.ListItemVersions(item.ItemId)));
        Assert.Equivalent(state, reopened.GetSyncState(vault.VaultId));
        Assert.Null(reopened.GetSyncState(orphan.VaultId));
        var ops = reopened.ListPendingOps();
        Assert.Equivalent(new[] { older, newer }, ops, strict: true);
        Assert.Equal(older.OpId, ops[0].OpId);
    }

    [Fact]
    public void MetaIsSetReplacedAndDeleted()
    {
        // SetMeta on an existing key replaces its value, and DeleteMeta removes the row.
        using (var db = VaultDb.Open(_layout, _key))
        {
            db.SetMeta("account_email", "a@example.org");
            db.SetMeta("account_email", "b@example.org");
            db.SetMeta("refresh_token", "token");
            db.DeleteMeta("refresh_token");
        }

        using var raw = OpenRaw(_key);
        // Reading through the raw connection shows the meta table's k and v columns directly.
        Assert.Equal("b@example.org", Scalar(raw, "SELECT v FROM meta WHERE k = 'account_email';"));
        Assert.Null(Scalar(raw, "SELECT v FROM meta WHERE k = 'refresh_token';"));
    }

    [Fact]
    public void FileIsEncryptedAndAWrongKeyIsRefused()
    {
        VaultDb.Open(_layout, _key).Dispose();

        // A plain SQLite file starts with this 16-byte header, so a different header shows the
        // first page is encrypted.
        Assert.NotEqual("SQLite format 3\0"u8.ToArray(), File.ReadAllBytes(_layout.DatabasePath)[..16]);
        using var wrong = NewKey();
        // A wrong key is refused inside VaultDb.Open itself, before any query is made.
        Assert.Throws<SqliteException>(() => VaultDb.Open(_layout, wrong));
    }

    [Fact]
    public void RekeyedDatabaseOpensOnlyWithTheNewKey()
    {
        using var newKey = NewKey();
        using (var db = VaultDb.Open(_layout, _key))
        {
            db.UpsertPendingOp(new PendingOpRow { OpId = Guid.NewGuid(), Payload = [1], CreatedAt = DateTimeOffset.UtcNow });
            // After Rekey, the old key is refused, and the op written before the rekey is still
            // there under the new key.
            db.Rekey(newKey);
        }

        Assert.Throws<SqliteException>(() => VaultDb.Open(_layout, _key));
        using var reopened = VaultDb.Open(_layout, newKey);
        Assert.Single(reopened.ListPendingOps());
    }

    [Fact]
    public void SchemaIsCreatedOnFirstOpenAndAnUnstampedDatabaseIsStampedInPlace()
    {
        VaultDb.Open(_layout, _key).Dispose();
        using (var raw = OpenRaw(_key))
        {
            // The first open sets user_version to 1, writes schema_version "1" into meta, and
            // creates exactly these six tables.
            Assert.Equal(1L, Scalar(raw, "PRAGMA user_version;"));
            Assert.Equal("1", Scalar(raw, "SELECT v FROM meta WHERE k = 'schema_version';"));
            Assert.Equal(
                "item_versions,items,meta,pending_ops,sync_state,vaults",
                Scalar(raw, "SELECT group_concat(name) FROM (SELECT name FROM sqlite_master WHERE type = 'table' ORDER BY name);"));
            Scalar(raw, "PRAGMA user_version = 0;");
        }

        // Running the script again would fail on the existing tables.
        VaultDb.Open(_layout, _key).Dispose();
        using var stamped = OpenRaw(_key);
        // The second open stamps the version back to 1 without recreating the tables.
        Assert.Equal(1L, Scalar(stamped, "PRAGMA user_version;"));
    }

    private static SecureBuffer NewKey() => SecureBuffer.CopyFrom(RandomNumberGenerator.GetBytes(32));

    /// <summary>Opens the file as any SQLCipher v4 reader would, with the raw 32-byte key.</summary>
    private SqliteConnection OpenRaw(SecureBuffer key)
    {
        // Pooling=False makes disposing the connection close the file, so a pooled handle can't
        // block later opens or the directory deletion.
        var connection = new SqliteConnection($"Data Source={_layout.DatabasePath};Pooling=False");
        connection.Open();
        Scalar(connection, $"PRAGMA cipher = 'sqlcipher'; PRAGMA legacy = 4; PRAGMA key = \"x'{Convert.ToHexString(key.ReadOnlySpan)}'\";");
        return connection;
    }

    private static object? Scalar(SqliteConnection connection, string sql)
    {
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        // ExecuteScalar gives the first column of the first row, or null when the query returns no
        // row, as with the deleted refresh_token.
        return command.ExecuteScalar();
    }
}
