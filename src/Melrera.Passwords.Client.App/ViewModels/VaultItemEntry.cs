using Melrera.Passwords.Client.Core.ImportExport;
using Melrera.Passwords.Crypto;
using Melrera.Passwords.Client.Store;
using Melrera.Passwords.Shared;

namespace Melrera.Passwords.Client.App.ViewModels;

/// <summary>
/// Narrow, size-controlled view of one vault item for the UI: metadata only (title, username,
/// "/"-joined folder path, optional expiry) plus ids, version and the account key needed to
/// read/modify/move the item. No secret material is held here — the editor window opens it on demand.
/// Built from a <see cref="ItemRow"/>: an unreadable or secret-free payload falls back to the item id
/// as the title and leaves the folder path empty (item lands at root).
/// </summary>
public sealed class VaultItemEntry
{
    public required Guid ItemId { get; init; }

    public required Guid VaultId { get; init; }

    public required string Title { get; init; }

    public required string Username { get; init; }

    /// <summary>"/"-joined folder path; "" = vault root.</summary>
    public string Group { get; init; } = "";

    /// <summary>Optional URL ("website") metadata.</summary>
    public string Url { get; init; } = "";

    /// <summary>Optional notes ("comments") metadata.</summary>
    public string Notes { get; init; } = "";

    /// <summary>Optional comma/;-separated tags ("grouping") metadata.</summary>
    public string Tags { get; init; } = "";

    /// <summary>Optional expiry; null when not set.</summary>
    public DateTimeOffset? ExpiresAt { get; init; }

    /// <summary>Optional name→value metadata pairs; empty when none are set.</summary>
    public IReadOnlyDictionary<string, string> Custom { get; init; } = ItemMetadata.EmptyCustom;

    public Guid VersionId { get; init; }

    public byte[] AppFingerprint { get; init; } = Array.Empty<byte>();

    /// <summary>
    /// Copied from the row in FromRow, not cloned; the entry shares that array.
    /// </summary>
    public byte[] AccountKey { get; init; }

    public int Epoch { get; init; } = 1;

    /// <summary>The member's effective role on the vault holding this item ("owner" for personal).</summary>
    public string Role { get; init; } = "owner";

    /// <summary>"personal" or "team" — the kind of vault holding this item.</summary>
    public string VaultKind { get; init; } = "personal";

    /// <summary>
    /// Second dim-grey line under the title — path › expires, whichever are set.
    /// </summary>
    public string Subtitle
    {
        get
        {
            var parts = new List<string>();
            if (Group.Length > 0)
            {
                // "IT/Core" shows as "IT / Core"; ordinal replace keeps it culture-independent.
                parts.Add(Group.Replace("/", " / ", StringComparison.Ordinal));
            }

            if (ExpiresAt is { } expiresAt)
            {
                // Converted to local time and printed in the current culture's short date pattern.
                parts.Add("Expires " + expiresAt.ToLocalTime().ToString("d"));
            }

            // Empty when neither path nor expiry is set, which makes HasSubtitle false and hides
            // the line.
            return string.Join(" · ", parts);
        }
    }

    /// <summary>
    /// Recomputes the whole subtitle on each read; cheap, since it is at most two parts.
    /// </summary>
    public bool HasSubtitle => Subtitle.Length > 0;

    /// <summary>
    /// Wrapped metadata tail line — url › notes › tags › custom name: value, whichever are set.
    /// Tags use a "Tags:" label.
    /// </summary>
    public string Details
    {
        get
        {
            var parts = new List<string>();
            if (Url.Length > 0)
            {
                parts.Add(Url);
            }

            if (Notes.Length > 0)
            {
                parts.Add(Notes);
            }

            if (Tags.Length > 0)
            {
                parts.Add("Tags: " + Tags);
            }

            foreach (var pair in Custom)
            {
                // Pairs with an empty name are skipped so no line starts with a bare ": ".
                if (pair.Key.Length > 0)
                {
                    parts.Add(pair.Key + ": " + pair.Value);
                }
            }

            return string.Join(Environment.NewLine, parts);
        }
    }

    public bool HasDetails => Details.Length > 0;

    /// <summary>False for a reader (and an unrecognised role string) — hides the org-item delete.</summary>
    public bool CanDelete => Permissions.TryParse(Role, out var role) && Permissions.CanWrite(role);

    /// <summary>
    /// Builds a list entry from a fetched item. The metadata comes from the serialized
    /// <see cref="ItemMetadataFields"/> via the injected <paramref name="io"/> (which carries the
    /// default layout when omitted, so this stays callable with one argument); a payload that is not
    /// a readable serialized envelope — or a foreign layout — falls back to the item id as the title
    /// and an empty folder path, so this never fails.
    /// </summary>
    public static VaultItemEntry FromRow(
        ItemRow item,
        string role = "owner",
        string vaultKind = "personal",
        VaultImportExport io = null)
    {
        ArgumentNullException.ThrowIfNull(item);

        // The injected reader is tried first; if it is absent or declines the row, the built-in
        // envelope reader is used instead, so both paths always yield a fields object.
        var fields = io is not null && io.TryReadItemMetadata(item, out var parsed)
            ? parsed
            : ReadFields(item.Envelope);

        var title = fields.Title;
        // An empty title would render a blank row, so the item id in "D" form (hyphenated, no
        // braces) stands in.
        if (string.IsNullOrEmpty(title))
        {
            title = item.ItemId.ToString("D");
        }

        return new VaultItemEntry
        {
            ItemId = item.ItemId,
            VaultId = item.VaultId,
            Title = title,
            Username = fields.Username,
            Group = fields.Group,
            Url = fields.Url,
            Notes = fields.Notes,
            Tags = fields.Tags,
            ExpiresAt = fields.ExpiresAt,
            Custom = fields.Custom,
            VersionId = item.VersionId,
            AppFingerprint = item.AppFingerprint,
            AccountKey = item.AccountKey,
            Epoch = item.Epoch,
            Role = string.IsNullOrEmpty(role) ? "owner" : role,
            VaultKind = string.IsNullOrEmpty(vaultKind) ? "personal" : vaultKind,
        };
    }

    /// <summary>Reads the title/username/group from an item payload; tolerant of an unreadable one.</summary>
    private static ItemMetadataFields ReadFields(byte[] envelope)
    {
        // A version byte other than 2, or an empty payload, is not opened at all and yields blank
        // fields; FromRow then uses the item id as the title.
        if (envelope.Length == 0 || envelope[0] != ItemPlaintext.Version)
        {
            return new ItemMetadataFields();
        }

        // Only these two exception types are caught; any other failure from opening or parsing
        // still propagates out of FromRow.
        try
        {
            using var plaintext = ItemPlaintext.Open(envelope);
            return ItemMetadata.Read(plaintext.MetadataJson);
        }
        catch (InvalidOperationException)
        {
            return new ItemMetadataFields();
        }
        catch (ArgumentException)
        {
            return new ItemMetadataFields();
        }
    }
}
