using System.Security.Cryptography;
using System.Text;
using Melrera.Passwords.Client.Store;
using Melrera.Passwords.Crypto;
using Melrera.Passwords.Protocol;
using Melrera.Passwords.Protocol.Messages;
using Melrera.Passwords.Shared;

namespace Melrera.Passwords.Client.Core.ImportExport;

/// <summary>
/// The unlocked vault's items for the app and autofill: reads, writes, import and export. Each write
/// seals a new item version under the vault DEK (AAD bound to item, epoch and vault), queues it as a
/// pending sync op and applies it to the local store, the way <see cref="HistoryRestoreSink"/> does
/// without a sync client. The app fingerprint is the HMAC of the item's canonical web origin under
/// the vault's HKDF key, so autofill finds items by origin without reading them.
/// </summary>
public sealed class VaultImportExport : IDisposable
{
    private readonly VaultDb _db;
    private readonly SecureBuffer _wk;
    private readonly Guid _userId;
    private readonly SecureBuffer? _identityX25519;
    private readonly HistoryRestoreSink _sink;

    /// <summary>
    /// Copies <paramref name="wk"/> and the identity X25519 secret, which opens team vault wraps;
    /// without it only personal vaults open.
    /// </summary>
    public VaultImportExport(VaultDb db, SecureBuffer wk, Guid userId, SecureBuffer? identityX25519 = null)
    {
        ArgumentNullException.ThrowIfNull(db);
        ArgumentNullException.ThrowIfNull(wk);
        _db = db;
        _wk = SecureBuffer.CopyFrom(wk.ReadOnlySpan);
        _userId = userId;
        _identityX25519 = identityX25519 is null ? null : SecureBuffer.CopyFrom(identityX25519.ReadOnlySpan);
        _sink = new HistoryRestoreSink(db);
    }

    /// <summary>Personal vaults first, then team vaults, each in store order.</summary>
    public IReadOnlyList<(Guid VaultId, string Name, string Kind, string Role)> ListVaultsForUi() =>
        Vaults().OrderBy(v => v.Kind == "personal" ? 0 : 1)
            .Select(v => (v.VaultId, VaultName(v), v.Kind, RoleOf(v)))
            .ToList();

    public IReadOnlyList<(Guid VaultId, string Name, string Kind)> ListWritableVaults() =>
        ListVaultsForUi().Where(v => CanWrite(v.Role)).Select(v => (v.VaultId, v.Name, v.Kind)).ToList();

    /// <summary>Every folder holding a live item of the vault, with its parent folders, sorted.</summary>
    public IReadOnlyList<string> ListFolderPaths(Guid vaultId)
    {
        var vault = RequireVault(vaultId);
        using var dek = OpenDek(vault);
        var paths = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var row in LiveItems(vaultId))
        {
            var group = Read(row, dek).Group;
            for (var end = group.Length; end > 0; end = group.LastIndexOf('/', end - 1))
            {
                paths.Add(group[..end]);
            }
        }

        return paths.ToList();
    }

    /// <summary>Adds a login to <paramref name="vaultId"/>, or to the first writable personal vault.</summary>
    public Guid Add(ExternalCredential credential, Guid? vaultId = null)
    {
        ArgumentNullException.ThrowIfNull(credential);
        var vault = TargetVault(vaultId);
        using var dek = OpenDek(vault);
        var itemId = Ids.NewUuidV7();
        Queue(Seal(vault, dek, itemId, null, credential));
        return itemId;
    }

    public ExternalCredential ReadCredential(Guid itemId)
    {
        var (vault, row) = FindItem(itemId);
        using var dek = OpenDek(vault);
        return Read(row, dek);
    }

    /// <summary>Replaces the item's fields with a new version based on its current one.</summary>
    public void Update(Guid itemId, ExternalCredential credential)
    {
        ArgumentNullException.ThrowIfNull(credential);
        var (vault, row) = FindItem(itemId);
        RequireWritable(vault);
        using var dek = OpenDek(vault);
        Queue(Seal(vault, dek, itemId, row.VersionId, credential));
    }

    public void Delete(Guid itemId)
    {
        var (vault, row) = FindItem(itemId);
        RequireWritable(vault);
        Queue(DeleteOp(row));
    }

    /// <summary>Deletes every live item in the folder and its subfolders; returns how many.</summary>
    public int DeleteInFolder(Guid vaultId, string folderPath)
    {
        var vault = RequireVault(vaultId);
        RequireWritable(vault);
        using var dek = OpenDek(vault);
        var rows = LiveItems(vaultId).Where(row => ItemMetadata.GroupInFolder(Read(row, dek).Group, folderPath)).ToList();
        foreach (var row in rows)
        {
            Queue(DeleteOp(row));
        }

        return rows.Count;
    }

    /// <summary>
    /// Moves an item to a folder, in its vault or another one. Across vaults the item is sealed anew
    /// under the destination's key with a new id, and removed from the source.
    /// </summary>
    public MoveEntryResult Move(Guid itemId, Guid destinationVaultId, string folder)
    {
        var (vault, row) = FindItem(itemId);
        var destination = destinationVaultId == vault.VaultId ? vault : RequireVault(destinationVaultId);
        RequireWritable(vault);
        RequireWritable(destination);
        var group = ItemMetadata.NormalizeGroup(folder);
        using var dek = OpenDek(vault);
        var moved = Read(row, dek, group);
        if (destination == vault)
        {
            var changed = !string.Equals(Read(row, dek).Group, group, StringComparison.Ordinal);
            if (changed)
            {
                Queue(Seal(vault, dek, itemId, row.VersionId, moved));
            }

            return new MoveEntryResult { ItemId = itemId, VaultId = vault.VaultId, Group = group, Changed = changed };
        }

        using var destinationDek = OpenDek(destination);
        var newId = Ids.NewUuidV7();
        Queue(Seal(destination, destinationDek, newId, null, moved));
        Queue(DeleteOp(row));
        return new MoveEntryResult { ItemId = newId, VaultId = destination.VaultId, Group = group, Changed = true };
    }

    /// <summary>
    /// Imports a KeePass XML, Password Safe XML or CSV file, or a wrapped export of one (which needs
    /// <paramref name="wrapPassphrase"/>), into <paramref name="vaultId"/> or the first writable
    /// personal vault. Entries with no title, username, password or URL are skipped; prior versions
    /// become the item's history.
    /// </summary>
    public ImportResult Import(byte[] content, Guid? vaultId = null, SecureBuffer? wrapPassphrase = null)
    {
        ArgumentNullException.ThrowIfNull(content);
        var wrapped = WrappedExport.IsWrapped(content);
        if (wrapped && wrapPassphrase is null)
        {
            throw new ExternalVaultFormatException("This file is an encrypted export. Enter its passphrase.");
        }

        var plain = wrapped ? WrappedExport.Unwrap(content, wrapPassphrase!) : content;
        try
        {
            var entries = ExternalVaultFormat.Parse(plain);
            var vault = TargetVault(vaultId);
            using var dek = OpenDek(vault);
            int imported = 0, skipped = 0;
            var warnings = new List<string>();
            foreach (var entry in entries)
            {
                var label = string.IsNullOrWhiteSpace(entry.Title) ? entry.Username : entry.Title;
                if (string.IsNullOrWhiteSpace(label) && entry.Password.Length == 0 && string.IsNullOrWhiteSpace(entry.Url))
                {
                    skipped++;
                    continue;
                }

                try
                {
                    // Sealed first, queued after, so a bad version leaves no part of the entry.
                    var itemId = Ids.NewUuidV7();
                    var ops = new List<SyncOp>();
                    foreach (var version in entry.PriorVersions.Append(entry))
                    {
                        ops.Add(Seal(vault, dek, itemId, ops.LastOrDefault()?.VersionId, version));
                    }

                    ops.ForEach(Queue);
                    imported++;
                    if (entry.Totp.Length > 0 && !LoginTotp.TryNormalize(entry.Totp, out _))
                    {
                        warnings.Add($"\"{label}\": the one-time password secret was not recognised and was left out.");
                    }
                }
                catch (Exception ex) when (ex is ArgumentException or InvalidOperationException)
                {
                    skipped++;
                    warnings.Add($"\"{label}\" was skipped: {ex.Message}");
                }
            }

            return new ImportResult { Imported = imported, Skipped = skipped, Warnings = warnings };
        }
        finally
        {
            if (wrapped)
            {
                CryptographicOperations.ZeroMemory(plain);
            }
        }
    }

    /// <summary>
    /// Every live item of every vault this account can open, written as <paramref name="kind"/> and
    /// sealed under <paramref name="passphrase"/>; the export is recorded in the local audit log.
    /// </summary>
    public byte[] ExportWrapped(ExternalVaultKind kind, SecureBuffer passphrase)
    {
        ArgumentNullException.ThrowIfNull(passphrase);
        var items = new List<ExternalCredential>();
        foreach (var (vault, dek) in OpenVaults())
        {
            items.AddRange(LiveItems(vault.VaultId).Select(row => Read(row, dek)));
        }

        var plain = ExternalVaultFormat.Write(items, kind);
        try
        {
            var wrapped = WrappedExport.Wrap(plain, passphrase);
            ClientAuditLog.Write(_userId, "export", ProtocolJson.SerializeToString(
                new ClientExportAuditRequest
                {
                    Kind = kind.ToString(),
                    EntryCount = items.Count,
                    Sha256Hex = Convert.ToHexString(SHA256.HashData(wrapped)).ToLowerInvariant()
                },
                ProtocolJsonContext.Default.ClientExportAuditRequest));
            return wrapped;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(plain);
        }
    }

    /// <summary>The item's username, password and TOTP seed; null when it is missing or cannot be opened.</summary>
    public FillOpenedSecret? OpenItem(Guid itemId) => OpenSecret(itemId, canonical: null);

    /// <summary>As <see cref="OpenItem"/>, but only for an item saved for <paramref name="canonical"/>.</summary>
    public FillOpenedSecret? OpenSecret(Guid itemId, string? canonical)
    {
        try
        {
            var (vault, row) = FindItem(itemId);
            using var dek = OpenDek(vault);
            if (canonical is not null && !Fingerprint(dek, vault.VaultId, canonical).AsSpan().SequenceEqual(row.AppFingerprint))
            {
                return null;
            }

            using var plain = Open(row, dek);
            return new FillOpenedSecret
            {
                ItemId = itemId,
                Username = ItemMetadata.Read(plain.MetadataJson).Username,
                PasswordUtf8 = plain.Password.ReadOnlySpan.ToArray(),
                TotpSeedUtf8 = plain.TotpSecret.ReadOnlySpan.ToArray()
            };
        }
        catch (Exception ex) when (ex is InvalidOperationException or CryptographicException)
        {
            return null;
        }
    }

    /// <summary>Live items, in every vault this account can open, saved for <paramref name="canonical"/>.</summary>
    public IReadOnlyList<VaultFillHit> FindByCanonical(string canonical)
    {
        ArgumentException.ThrowIfNullOrEmpty(canonical);
        var hits = new List<VaultFillHit>();
        foreach (var (vault, dek) in OpenVaults())
        {
            var fingerprint = Fingerprint(dek, vault.VaultId, canonical);
            foreach (var row in LiveItems(vault.VaultId).Where(r => fingerprint.AsSpan().SequenceEqual(r.AppFingerprint)))
            {
                using var plain = Open(row, dek);
                var fields = ItemMetadata.Read(plain.MetadataJson);
                hits.Add(new VaultFillHit
                {
                    ItemId = row.ItemId,
                    VaultId = vault.VaultId,
                    Title = fields.Title,
                    Username = fields.Username,
                    Canonical = canonical,
                    HasTotp = plain.TotpSecret.Length > 0
                });
            }
        }

        return hits;
    }

    /// <summary>
    /// Whether a browser login for <paramref name="origin"/> can be saved (a web origin and a writable
    /// vault), and whether one for <paramref name="username"/> already exists.
    /// </summary>
    public bool TryPrepareWebLogin(string origin, string username, out bool exists)
    {
        exists = false;
        if (!TryCanonicalWeb(origin, out var canonical) || ListWritableVaults().Count == 0)
        {
            return false;
        }

        exists = FindWebLogin(canonical, username) is not null;
        return true;
    }

    /// <summary>
    /// Saves a browser login: a new password for the existing login of <paramref name="username"/> at
    /// the origin, or a new item in <paramref name="vaultId"/>.
    /// </summary>
    public void SaveWebLogin(string origin, string username, string password, Guid? vaultId = null)
    {
        ArgumentNullException.ThrowIfNull(password);
        if (!TryCanonicalWeb(origin, out var canonical))
        {
            throw new ArgumentException("Not a web origin.", nameof(origin));
        }

        if (FindWebLogin(canonical, username) is { } existing)
        {
            var (vault, row) = FindItem(existing.ItemId);
            using var dek = OpenDek(vault);
            Queue(Seal(vault, dek, row.ItemId, row.VersionId, Read(row, dek, password: password)));
            return;
        }

        Add(new ExternalCredential
        {
            Title = new Uri(origin.Trim()).Host,
            Username = username ?? "",
            Password = password,
            Url = origin.Trim()
        }, vaultId);
    }

    /// <summary>The item's metadata, or false when its vault key or envelope cannot be opened.</summary>
    public bool TryReadItemMetadata(ItemRow item, out ItemMetadataFields fields)
    {
        ArgumentNullException.ThrowIfNull(item);
        fields = new ItemMetadataFields();
        using var plain = TryOpenVersion(item.VaultId, item.ItemId, item.Epoch, item.Envelope);
        if (plain is null)
        {
            return false;
        }

        fields = ItemMetadata.Read(plain.MetadataJson);
        return true;
    }

    /// <summary>
    /// Opens one sealed version of an item, as history holds it, or null when its vault key or
    /// envelope cannot be opened, or the vault has been locked (its store or key copy disposed).
    /// </summary>
    public ItemPlaintext? TryOpenVersion(Guid vaultId, Guid itemId, int epoch, byte[] envelope)
    {
        try
        {
            var vault = _db.GetVault(vaultId);
            if (vault is null || !TryOpenDek(vault, out var dek))
            {
                return null;
            }

            using (dek)
            {
                return Open(new ItemRow { ItemId = itemId, VaultId = vaultId, Epoch = epoch, Envelope = envelope }, dek);
            }
        }
        catch (Exception ex) when (ex is CryptographicException or InvalidOperationException or ArgumentException)
        {
            return null;
        }
    }

    public void Dispose()
    {
        _wk.Dispose();
        _identityX25519?.Dispose();
    }

    private IEnumerable<VaultRow> Vaults() =>
        _db.ListVaults().Where(v => v.Kind is "personal" or "team");

    private IEnumerable<ItemRow> LiveItems(Guid vaultId) => _db.ListItems(vaultId).Where(row => !row.Deleted);

    private static string RoleOf(VaultRow vault) => string.IsNullOrEmpty(vault.Role) ? "owner" : vault.Role;

    private static bool CanWrite(string role) => Permissions.TryParse(role, out var parsed) && Permissions.CanWrite(parsed);

    /// <summary>The name sealed under WK at creation; a vault named elsewhere shows its kind.</summary>
    private string VaultName(VaultRow vault)
    {
        try
        {
            using var name = CipherEnvelope.Open(_wk, vault.NameEnc, Aad.Build(Aad.Name, vault.VaultId, 1, vault.VaultId));
            return Encoding.UTF8.GetString(name.ReadOnlySpan);
        }
        catch (CryptographicException)
        {
            return vault.Kind == "team" ? "Team vault" : "Personal";
        }
    }

    private VaultRow RequireVault(Guid vaultId) =>
        Vaults().FirstOrDefault(v => v.VaultId == vaultId) ?? throw new InvalidOperationException("That vault is not on this device.");

    private static void RequireWritable(VaultRow vault)
    {
        if (!CanWrite(RoleOf(vault)))
        {
            throw new InvalidOperationException("You can only read this vault.");
        }
    }

    private VaultRow TargetVault(Guid? vaultId)
    {
        if (vaultId is { } id)
        {
            var vault = RequireVault(id);
            RequireWritable(vault);
            return vault;
        }

        var writable = Vaults().Where(v => CanWrite(RoleOf(v))).ToList();
        return writable.FirstOrDefault(v => v.Kind == "personal") ?? writable.FirstOrDefault()
            ?? throw new InvalidOperationException("There is no vault to save into.");
    }

    private (VaultRow Vault, ItemRow Row) FindItem(Guid itemId)
    {
        foreach (var vault in Vaults())
        {
            if (LiveItems(vault.VaultId).FirstOrDefault(row => row.ItemId == itemId) is { } row)
            {
                return (vault, row);
            }
        }

        throw new InvalidOperationException("That entry is no longer in the vault.");
    }

    /// <summary>Personal vault DEKs are wrapped under WK, team ones to the identity X25519 key.</summary>
    private SecureBuffer OpenDek(VaultRow vault)
    {
        var epoch = (uint)(vault.Epoch <= 0 ? 1 : vault.Epoch);
        if (SealedWrap.Parse(vault.DekWrap, out _).Kind == SealedWrapKind.Symmetric)
        {
            return VaultDek.UnwrapPersonal(vault.DekWrap, _wk, epoch, vault.VaultId, _userId);
        }

        if (_identityX25519 is null)
        {
            throw new CryptographicException("The identity key that opens team vaults is not available.");
        }

        var publicKey = IdentityKeys.X25519PublicFromSecret(_identityX25519.ReadOnlySpan);
        return VaultDek.UnwrapForMember(vault.DekWrap, publicKey, _identityX25519, epoch, vault.VaultId);
    }

    /// <summary>Each vault this account can open, with its DEK, disposed once the loop moves on.</summary>
    private IEnumerable<(VaultRow Vault, SecureBuffer Dek)> OpenVaults()
    {
        foreach (var vault in Vaults())
        {
            if (TryOpenDek(vault, out var dek))
            {
                using (dek)
                {
                    yield return (vault, dek);
                }
            }
        }
    }

    private bool TryOpenDek(VaultRow vault, out SecureBuffer dek)
    {
        try
        {
            dek = OpenDek(vault);
            return true;
        }
        catch (CryptographicException)
        {
            dek = null!;
            return false;
        }
    }

    private static ItemPlaintext Open(ItemRow row, SecureBuffer dek) =>
        ItemPlaintext.Open(CipherEnvelope.Open(dek, row.Envelope, Aad.Build(Aad.Item, row.ItemId, (uint)row.Epoch, row.VaultId)));

    /// <summary>The item as a credential; <paramref name="group"/> or <paramref name="password"/> replace its own.</summary>
    private static ExternalCredential Read(ItemRow row, SecureBuffer dek, string? group = null, string? password = null)
    {
        using var plain = Open(row, dek);
        var fields = ItemMetadata.Read(plain.MetadataJson);
        return new ExternalCredential
        {
            Group = group ?? fields.Group,
            Title = fields.Title,
            Username = fields.Username,
            Password = password ?? Encoding.UTF8.GetString(plain.Password.ReadOnlySpan),
            Url = fields.Url,
            Notes = fields.Notes,
            ExpiresAt = fields.ExpiresAt,
            Totp = Encoding.UTF8.GetString(plain.TotpSecret.ReadOnlySpan),
            Tags = fields.Tags,
            Custom = fields.Custom
        };
    }

    /// <summary>
    /// One item_put version. An item without a web origin is fingerprinted by its own id, so every
    /// version of it carries the same 32-byte fingerprint. The TOTP secret is stored in the form
    /// <see cref="LoginTotp"/> normalises to, and left out when it is not one.
    /// </summary>
    private static SyncOp Seal(VaultRow vault, SecureBuffer dek, Guid itemId, Guid? parentVersionId, ExternalCredential credential)
    {
        var canonical = CanonicalFor(credential.Url);
        var metadata = ItemMetadata.Write(new ItemMetadataFields
        {
            Title = credential.Title,
            Username = credential.Username,
            Url = credential.Url,
            Notes = credential.Notes,
            Group = credential.Group,
            ExpiresAt = credential.ExpiresAt,
            Tags = credential.Tags,
            Custom = credential.Custom
        }, canonical);
        var totp = LoginTotp.TryNormalize(credential.Totp, out var normalized) ? normalized : "";
        var epoch = vault.Epoch <= 0 ? 1 : vault.Epoch;
        using var password = Utf8(credential.Password);
        using var totpSecret = Utf8(totp);
        using var plain = ItemPlaintext.Encode(metadata, password, totpSecret);
        using var hk = KeyHierarchy.DeriveVaultHk(dek, vault.VaultId);
        return new SyncOp
        {
            OpId = Ids.NewUuidV7(),
            VaultId = vault.VaultId,
            Kind = SyncOpKinds.ItemPut,
            ItemId = itemId,
            VersionId = Ids.NewUuidV7(),
            ParentVersionId = parentVersionId,
            AppFingerprint = AppFingerprint.Compute(hk.ReadOnlySpan, canonical.Length > 0 ? canonical : "item:" + itemId.ToString("D")),
            AccountKey = AppFingerprint.ComputeAccountKey(hk.ReadOnlySpan, credential.Username.ToLowerInvariant()),
            Epoch = epoch,
            Envelope = CipherEnvelope.Seal(dek, plain.ReadOnlySpan, Aad.Build(Aad.Item, itemId, (uint)epoch, vault.VaultId)),
            ClientTs = DateTimeOffset.UtcNow
        };
    }

    /// <summary>A deletion is a version of its own, keeping the last envelope.</summary>
    private static SyncOp DeleteOp(ItemRow row) => new()
    {
        OpId = Ids.NewUuidV7(),
        VaultId = row.VaultId,
        Kind = SyncOpKinds.ItemDelete,
        ItemId = row.ItemId,
        VersionId = Ids.NewUuidV7(),
        ParentVersionId = row.VersionId,
        AppFingerprint = row.AppFingerprint,
        AccountKey = row.AccountKey,
        Epoch = row.Epoch,
        Envelope = row.Envelope,
        Deleted = true,
        ClientTs = DateTimeOffset.UtcNow
    };

    /// <summary>Queued for the next sync push and applied to the local store at once.</summary>
    private void Queue(SyncOp op) => _sink.RestoreAsync(op).GetAwaiter().GetResult();

    private static byte[] Fingerprint(SecureBuffer dek, Guid vaultId, string canonical)
    {
        using var hk = KeyHierarchy.DeriveVaultHk(dek, vaultId);
        return AppFingerprint.Compute(hk.ReadOnlySpan, canonical);
    }

    private VaultFillHit? FindWebLogin(string canonical, string? username) =>
        FindByCanonical(canonical).FirstOrDefault(hit =>
            string.Equals(hit.Username, username ?? "", StringComparison.OrdinalIgnoreCase)
            && CanWrite(RoleOf(_db.GetVault(hit.VaultId)!)));

    /// <summary>Only absolute http(s) addresses name a web origin.</summary>
    private static string CanonicalFor(string url) =>
        Uri.TryCreate(url?.Trim(), UriKind.Absolute, out var uri) && (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp)
            ? ApplicationIdentity.CanonicalizeWeb(uri)
            : "";

    private static bool TryCanonicalWeb(string origin, out string canonical)
    {
        canonical = string.IsNullOrWhiteSpace(origin) ? "" : CanonicalFor(origin);
        return canonical.Length > 0;
    }

    private static SecureBuffer Utf8(string text)
    {
        var bytes = Encoding.UTF8.GetBytes(text ?? "");
        try
        {
            return SecureBuffer.CopyFrom(bytes);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(bytes);
        }
    }
}
