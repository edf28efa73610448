/*
 * Tests VaultImportExport on the shared account: adding, updating, moving and deleting items and
 * folders, web logins by origin, history versions, and imports from CSV, KeePass XML, Password
 * Safe XML and a passphrase-wrapped export. Each test gets a newly unlocked service and a new
 * personal vault "Items". Items left by other tests therefore sit in other vaults, and per-vault
 * listings see only this test's items. Disposal closes the import/export object before its
 * service.
 */
using System.Text;
using Melrera.Passwords.Client.Core;
using Melrera.Passwords.Client.Core.ImportExport;
using Melrera.Passwords.Protocol;
using Melrera.Passwords.Protocol.Messages;
using Melrera.Passwords.Shared;

namespace Melrera.Passwords.Tests.Core;

[Collection("CoreAccount")]
public sealed class VaultImportExportTests : IDisposable
{
    private readonly UnlockService _service;
    private readonly VaultImportExport _io;
    private readonly Guid _vault;

    public VaultImportExportTests(CoreAccount account)
    {
        _service = account.Unlock();
        _vault = _service.CreatePersonalVault("Items");
        _io = _service.CreateImportExport();
    }

    public void Dispose()
    {
        _io.Dispose();
        _service.Dispose();
    }

    [Fact]
    public void AddedAndUpdatedItemsAreQueuedForSync()
    {
        // The update omits Group, so the read-back group is empty rather than "Work".
        var id = _io.Add(new() { Title = "Mail", Username = "ann", Password = "pw1", Group = "Work" }, _vault);
        _io.Update(id, new() { Title = "Mail", Username = "ann", Password = "pw2", Url = "https://mail.example" });

        var read = _io.ReadCredential(id);
        Assert.Equal(("pw2", "https://mail.example", ""), (read.Password, read.Url, read.Group));
        var versions = _service.Vault.ListItemVersions(id);
        Assert.Equal(2, versions.Count);
        var ops = _service.Vault.ListPendingOps()
            .Select(row => ProtocolJson.Deserialize(row.Payload, ProtocolJsonContext.Default.SyncOp))
            .Where(op => op.ItemId == id).ToList();
        // There is one pending put op per version, in the same order. The second op's parent is
        // the first op's version, which links the edits into a chain.
        Assert.Equal(versions.Select(v => v.VersionId), ops.Select(op => op.VersionId!.Value));
        Assert.Equal(ops[0].VersionId, ops[1].ParentVersionId);
        Assert.All(ops, op => Assert.Equal((SyncOpKinds.ItemPut, 32, 32), (op.Kind, op.AppFingerprint.Length, op.AccountKey.Length)));
    }

    [Fact]
    public void MetadataOfAnotherTypeIsSkippedAndLongNotesAreCutBeforeAWholeCharacter()
    {
        // A null title is skipped without failing, and the username is still read.
        Assert.Equal("ann", ItemMetadata.Read("""{"title":null,"username":"ann"}"""u8).Username);

        // The 8189 ASCII bytes plus a four-byte emoji come to 8193 UTF-8 bytes. The stored note
        // keeps only the 8189 'a's, so the emoji is dropped whole rather than split.
        var id = _io.Add(new() { Title = "Note", Password = "pw", Notes = new string('a', 8189) + "😀" }, _vault);
        Assert.Equal(new string('a', 8189), _io.ReadCredential(id).Notes);
    }

    [Fact]
    public void AHistoryVersionOpensUnderItsVaultKeyUntilTheVaultLocks()
    {
        var id = _io.Add(new() { Title = "Mail", Password = "pw1" }, _vault);
        var version = Assert.Single(_service.Vault.ListItemVersions(id));
        // A version is opened from its epoch and envelope under the vault key held by the unlocked
        // service.
        using (var plain = _io.TryOpenVersion(_vault, id, version.Epoch, version.Envelope))
        {
            Assert.Equal("pw1", Encoding.UTF8.GetString(plain!.Password.ReadOnlySpan));
        }

        _service.Lock(LockReason.Idle);
        // Once locked, the same version can no longer be opened and the call returns null.
        Assert.Null(_io.TryOpenVersion(_vault, id, version.Epoch, version.Envelope));
    }

    [Fact]
    public void ItemsMoveBetweenFoldersAndVaults()
    {
        var other = _service.CreatePersonalVault("Archive");
        var id = _io.Add(new() { Title = "Bank", Password = "pw" }, _vault);

        // Spaces are trimmed and the backslash becomes "/". Moving again to the same path reports
        // no change.
        var inFolder = _io.Move(id, _vault, @" Money \ Bank ");
        Assert.Equal((id, "Money/Bank", true), (inFolder.ItemId, inFolder.Group, inFolder.Changed));
        Assert.False(_io.Move(id, _vault, "Money/Bank").Changed);

        // A move across vaults creates a new item id. The old id no longer reads, and the source
        // vault has no folders left.
        var moved = _io.Move(id, other, "Old");
        Assert.NotEqual(id, moved.ItemId);
        var bank = _io.ReadCredential(moved.ItemId);
        Assert.Equal((other, "Bank", "pw", "Old"), (moved.VaultId, bank.Title, bank.Password, bank.Group));
        Assert.Throws<InvalidOperationException>(() => _io.ReadCredential(id));
        Assert.Empty(_io.ListFolderPaths(_vault));
    }

    [Fact]
    public void ItemsAndFoldersAreDeleted()
    {
        _io.Add(new() { Title = "a", Group = "Old" }, _vault);
        _io.Add(new() { Title = "b", Group = "Old/Deep" }, _vault);
        var keep = _io.Add(new() { Title = "c", Group = "Older" }, _vault);
        Assert.Equal(new[] { "Old", "Old/Deep", "Older" }, _io.ListFolderPaths(_vault));

        // "Old" covers "Old" and "Old/Deep" but not "Older", so two items are deleted.
        Assert.Equal(2, _io.DeleteInFolder(_vault, "Old"));
        Assert.Equal(new[] { "Older" }, _io.ListFolderPaths(_vault));
        _io.Delete(keep);
        // Deleted items are still listed, but marked Deleted.
        Assert.All(_service.Vault.ListItems(_vault), row => Assert.True(row.Deleted));
    }

    [Fact]
    public void WebLoginsAreSavedFoundAndUpdatedByOrigin()
    {
        // The origin has an uppercase host and the default port. Lookups go by its canonical form,
        // and the saved title is "shop.example".
        const string origin = "https://Shop.Example:443";
        var canonical = ApplicationIdentity.CanonicalizeWeb(origin);
        Assert.True(_io.TryPrepareWebLogin(origin, "ann", out var exists));
        Assert.False(exists);
        _io.SaveWebLogin(origin, "ann", "first", _vault);
        // "ANN" finds the login saved as "ann", so the username match ignores case. Saving again
        // updates that single item.
        Assert.True(_io.TryPrepareWebLogin(origin, "ANN", out exists));
        Assert.True(exists);
        _io.SaveWebLogin(origin, "ann", "second", _vault);

        var hit = Assert.Single(_io.FindByCanonical(canonical));
        Assert.Equal(("shop.example", "ann"), (hit.Title, hit.Username));
        using (var secret = _io.OpenSecret(hit.ItemId, canonical))
        {
            Assert.Equal("second", Encoding.UTF8.GetString(secret!.PasswordUtf8));
        }

        // The secret opens only for the canonical origin it was saved under.
        Assert.Null(_io.OpenSecret(hit.ItemId, "web:https://elsewhere.example"));
        Assert.False(_io.TryPrepareWebLogin("not an origin", "ann", out _));
    }

    [Theory]
    [InlineData("Title,Username,Password,URL\nMail,ann,pw1,https://mail.example\nWork/Bank,bob,pw2,\n")]
    [InlineData("Mail,ann,pw1,https://mail.example\nWork/Bank,bob,pw2,\n")]
    public void CsvImportsWithOrWithoutHeader(string csv)
    {
        // The first row may or may not be a header; both forms give two imports and no skips.
        var result = _io.Import(Encoding.UTF8.GetBytes(csv), _vault);
        Assert.Equal((2, 0), (result.Imported, result.Skipped));
        // The "Work/Bank" title produces the folder "Work".
        Assert.Equal(new[] { "Work" }, _io.ListFolderPaths(_vault));
        var mail = _service.Vault.ListItems(_vault).Select(row => _io.ReadCredential(row.ItemId)).Single(c => c.Title == "Mail");
        Assert.Equal(("ann", "pw1"), (mail.Username, mail.Password));
    }

    [Fact]
    public void KeePassXmlImportsGroupsFieldsAndHistory()
    {
        const string xml = """
            <KeePassFile><Root><Group><Name>Database</Name>
              <Entry><String><Key>Title</Key><Value>Top</Value></String></Entry>
              <Group><Name>Work</Name><Group><Name>Mail</Name>
                <Entry>
                  <Tags>a;b</Tags>
                  <Times><Expires>True</Expires><ExpiryTime>2030-01-01T00:00:00Z</ExpiryTime></Times>
                  <String><Key>Title</Key><Value>Mail</Value></String>
                  <String><Key>UserName</Key><Value>ann</Value></String>
                  <String><Key>Password</Key><Value>new</Value></String>
                  <String><Key>otp</Key><Value>otpauth://totp/x?secret=GEZDGNBVGY3TQOJQGEZDGNBVGY3TQOJQ</Value></String>
                  <String><Key>PIN</Key><Value>1234</Value></String>
                  <History><Entry><String><Key>Title</Key><Value>Mail</Value></String><String><Key>Password</Key><Value>old</Value></String></Entry></History>
                </Entry>
              </Group></Group>
            </Group></Root></KeePassFile>
            """;
        // Two entries are imported: "Top" and "Mail". The history entry is not counted separately.
        Assert.Equal(2, _io.Import(Encoding.UTF8.GetBytes(xml), _vault).Imported);

        // The root group "Database" is not used as a folder, so only "Mail" has a group.
        var row = Assert.Single(_service.Vault.ListItems(_vault), r => _io.ReadCredential(r.ItemId).Group.Length > 0);
        var mail = _io.ReadCredential(row.ItemId);
        Assert.Equal(("Work/Mail", "ann", "new", "a;b"), (mail.Group, mail.Username, mail.Password, mail.Tags));
        // The otpauth URI is stored as its bare seed, and an unknown string key such as "PIN"
        // becomes a custom field.
        Assert.Equal(("GEZDGNBVGY3TQOJQGEZDGNBVGY3TQOJQ", "1234"), (mail.Totp, mail.Custom["PIN"]));
        Assert.Equal(new DateTimeOffset(2030, 1, 1, 0, 0, 0, TimeSpan.Zero), mail.ExpiresAt);
        // The history entry becomes an earlier version of the item, making two versions.
        Assert.Equal(2, _service.Vault.ListItemVersions(row.ItemId).Count);
    }

    [Fact]
    public void PasswordSafeXmlImportsGroupsAndNotes()
    {
        const string xml = """
            <?xml version="1.0" encoding="UTF-8"?>
            <passwordsafe delimiter="»">
              <entry id="1"><group>Work.Mail\.old</group><title>Mail</title><username>ann</username>
                <password>pw</password><url>https://mail.example</url><notes>line 1»line 2</notes></entry>
            </passwordsafe>
            """;
        Assert.Equal(1, _io.Import(Encoding.UTF8.GetBytes(xml), _vault).Imported);

        var mail = _io.ReadCredential(Assert.Single(_service.Vault.ListItems(_vault)).ItemId);
        // Dots separate groups, and "\." keeps a literal dot, so "Work.Mail\.old" becomes
        // "Work/Mail.old". The "»" delimiter in the notes becomes a newline.
        Assert.Equal(("Work/Mail.old", "ann", "pw", "line 1\nline 2"), (mail.Group, mail.Username, mail.Password, mail.Notes));
    }

    [Fact]
    public void WrappedExportImportsBackWithItsPassphraseOnly()
    {
        _io.Add(new() { Title = "Exported", Username = "ann", Password = "pw", Group = "A.B/C", Notes = "x\ny" }, _vault);
        using var passphrase = CoreAccount.Utf8("export passphrase 1");
        // The export takes no vault argument. That is why the count after re-import is only
        // checked as at least one.
        var wrapped = _io.ExportWrapped(ExternalVaultKind.KeePassXml, passphrase);
        Assert.True(WrappedExport.IsWrapped(wrapped));

        var target = _service.CreatePersonalVault("Restored");
        using (var wrong = CoreAccount.Utf8("export passphrase 2"))
        {
            // A different passphrase fails as a format error and imports nothing.
            Assert.Throws<ExternalVaultFormatException>(() => _io.Import(wrapped, target, wrong));
        }

        Assert.True(_io.Import(wrapped, target, passphrase).Imported >= 1);
        var back = _service.Vault.ListItems(target).Select(row => _io.ReadCredential(row.ItemId)).Single(c => c.Title == "Exported");
        // The group "A.B/C" and the multi-line notes survive the round trip unchanged.
        Assert.Equal(("ann", "pw", "A.B/C", "x\ny"), (back.Username, back.Password, back.Group, back.Notes));
    }
}
