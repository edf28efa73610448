/*
 * View model for one saved version of an item, built from a server history record, a local store
 * row or a pending sync op. Each factory copies the identifying and sealed fields unchanged and
 * fills the display fields from the envelope's metadata. A caller-supplied opener that unseals
 * under the vault key is tried first. ToProtocol maps the entry back onto a protocol history
 * record with the same fields. Summary, Details and DeviceText are recomputed from those fields on
 * every read.
 */
using System;
using System.Collections.Generic;
using Melrera.Passwords.Client.Core.ImportExport;
using Melrera.Passwords.Client.Store;
using Melrera.Passwords.Crypto;
using Melrera.Passwords.Protocol.Messages;

namespace Melrera.Passwords.Client.App.ViewModels;

public sealed class HistoryVersionEntry
{
    public required Guid VersionId { get; init; }

    public required Guid ItemId { get; init; }

    public required DateTimeOffset ServerTs { get; init; }

    public required Guid DeviceId { get; init; }

    public required byte[] Envelope { get; init; }

    public required byte[] AppFingerprint { get; init; }

    public byte[]? AccountKey { get; init; }

    public int Epoch { get; init; }

    public bool Deleted { get; init; }

    public Guid? ParentVersionId { get; init; }

    public ulong Revision { get; init; }

    /// <summary>
    /// Converts to local time, then formats with the current culture's "g" pattern, a short date
    /// plus short time.
    /// </summary>
    public string TimestampText => ServerTs.ToLocalTime().ToString("g");

    /// <summary>
    /// Guid.Empty is what the local and op factories assign. Otherwise "device " plus the D-format
    /// guid is cut to 15 characters, so only the first 8 hex digits show, e.g. "device 1a2b3c4d".
    /// </summary>
    public string DeviceText => DeviceId == Guid.Empty ? "this PC" : $"device {DeviceId:D}"[..15];

    public string Title { get; init; } = string.Empty;

    public string Username { get; init; } = string.Empty;

    public string Url { get; init; } = string.Empty;

    public string Group { get; init; } = string.Empty;

    public string Notes { get; init; } = string.Empty;

    /// <summary>
    /// Joins the non-empty title, username and group with " · ", then adds "deleted" if set. A
    /// group "Work/Email" shows as "Work / Email", and Title "Mail" with Deleted gives "Mail ·
    /// deleted". With none of these, it falls back to "Saved version".
    /// </summary>
    public string Summary
    {
        get
        {
            var parts = new List<string>();
            if (Title.Length > 0)
            {
                parts.Add(Title);
            }

            if (Username.Length > 0)
            {
                parts.Add(Username);
            }

            if (Group.Length > 0)
            {
                parts.Add(Group.Replace("/", " / ", StringComparison.Ordinal));
            }

            if (Deleted)
            {
                parts.Add("deleted");
            }

            return parts.Count == 0 ? "Saved version" : string.Join(" · ", parts);
        }
    }

    /// <summary>
    /// URL and notes go on separate lines. The result is empty when both are empty, which is what
    /// HasDetails tests.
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

            return string.Join(Environment.NewLine, parts);
        }
    }

    public bool HasDetails => Details.Length > 0;

    public static HistoryVersionEntry FromProtocol(ItemHistoryVersion version, EnvelopeOpener? open = null)
    {
        ArgumentNullException.ThrowIfNull(version);

        // The opener runs at most once, here, and ReadFields disposes whatever plaintext it
        // returns.
        var fields = ReadFields(version.Envelope, open?.Invoke(version.ItemId, version.Epoch, version.Envelope));
        return new HistoryVersionEntry
        {
            VersionId = version.VersionId,
            ItemId = version.ItemId,
            ServerTs = version.ServerTs,
            DeviceId = version.DeviceId,
            Envelope = version.Envelope,
            AppFingerprint = version.AppFingerprint,
            AccountKey = version.AccountKey,
            Epoch = version.Epoch,
            Deleted = version.Deleted,
            ParentVersionId = version.ParentVersionId,
            Revision = version.Revision,
            Title = fields.Title,
            Username = fields.Username,
            Url = fields.Url,
            Group = fields.Group,
            Notes = fields.Notes,
        };
    }

    public static HistoryVersionEntry FromLocal(ItemVersionRow row, EnvelopeOpener? open = null)
    {
        ArgumentNullException.ThrowIfNull(row);

        // DeviceId is set to Guid.Empty so DeviceText reads "this PC". ParentVersionId and
        // Revision are not copied and stay null and 0.
        var fields = ReadFields(row.Envelope, open?.Invoke(row.ItemId, row.Epoch, row.Envelope));
        return new HistoryVersionEntry
        {
            VersionId = row.VersionId,
            ItemId = row.ItemId,
            ServerTs = row.ServerTs,
            DeviceId = Guid.Empty,
            Envelope = row.Envelope,
            AppFingerprint = row.AppFingerprint,
            AccountKey = row.AccountKey,
            Epoch = row.Epoch,
            Deleted = row.Deleted,
            Title = fields.Title,
            Username = fields.Username,
            Url = fields.Url,
            Group = fields.Group,
            Notes = fields.Notes,
        };
    }

    public static HistoryVersionEntry FromOp(SyncOp op, EnvelopeOpener? open = null)
    {
        ArgumentNullException.ThrowIfNull(op);

        // A null envelope becomes an empty array and the opener is skipped, so ReadFields returns
        // empty fields. A null item id is passed to the opener as Guid.Empty.
        var fields = ReadFields(op.Envelope ?? [], op.Envelope is null ? null : open?.Invoke(op.ItemId ?? Guid.Empty, op.Epoch, op.Envelope));
        return new HistoryVersionEntry
        {
            VersionId = op.VersionId ?? Guid.Empty,
            ItemId = op.ItemId ?? Guid.Empty,
            ServerTs = DateTimeOffset.UtcNow,
            DeviceId = Guid.Empty,
            Envelope = op.Envelope ?? [],
            AppFingerprint = op.AppFingerprint ?? [],
            AccountKey = op.AccountKey,
            Epoch = op.Epoch,
            Deleted = op.Deleted,
            ParentVersionId = op.ParentVersionId,
            Title = fields.Title,
            Username = fields.Username,
            Url = fields.Url,
            Group = fields.Group,
            Notes = fields.Notes,
        };
    }

    public ItemHistoryVersion ToProtocol() => new()
    {
        VersionId = VersionId,
        ItemId = ItemId,
        AppFingerprint = AppFingerprint,
        AccountKey = AccountKey,
        Epoch = Epoch,
        Envelope = Envelope,
        Deleted = Deleted,
        ServerTs = ServerTs,
        DeviceId = DeviceId,
        ParentVersionId = ParentVersionId,
        Revision = Revision,
    };

    /// <summary>Opens a version sealed under its vault key; null when it cannot.</summary>
    public delegate ItemPlaintext? EnvelopeOpener(Guid itemId, int epoch, byte[] envelope);

    /// <summary>
    /// Plaintext from the opener takes precedence. Otherwise the envelope is opened directly only
    /// when its first byte equals ItemPlaintext.Version. Anything unreadable yields empty fields,
    /// so the version still lists as "Saved version".
    /// </summary>
    private static ItemMetadataFields ReadFields(byte[] envelope, ItemPlaintext? opened)
    {
        // A version opened under its vault key is read as it is.
        if (opened is not null)
        {
            // ReadFields owns the opened plaintext and disposes it once the metadata JSON is read.
            using (opened)
                return ItemMetadata.Read(opened.MetadataJson);
        }

        if (envelope.Length == 0
            || envelope[0] != ItemPlaintext.Version)
        {
            return new ItemMetadataFields();
        }

        // Only InvalidOperationException and ArgumentException from opening or reading are turned
        // into empty fields. Any other exception propagates to the factory's caller.
        try
        {
            using var plain = ItemPlaintext.Open(envelope);
            return ItemMetadata.Read(plain.MetadataJson);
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
