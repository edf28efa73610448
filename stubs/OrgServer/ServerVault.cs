// Part of the org server stand-in (stubs/OrgServer; see OrgServerApp.cs): the real server can't be had.
using Melrera.Passwords.Protocol.Messages;

namespace Melrera.Passwords.Stubs.OrgServer;

/// <summary>
/// One vault as the stand-in server keeps it: members with their wraps and roles, every item version
/// pushed, each item's head, an open key rotation, and the vault's log. Each log entry takes the next
/// revision and names a version (item events) or a member (key and membership events, which only
/// that member is sent). Callers hold the lock on <see cref="OrgServerState.Vaults"/>.
/// </summary>
public sealed class ServerVault
{
    public required Guid VaultId { get; init; }
    public required string Kind { get; init; }
    public required byte[] NameEnc { get; init; }
    public int Epoch { get; set; }
    public ulong Revision => (ulong)Log.Count;

    public Dictionary<Guid, (string Role, byte[] Wrap)> Members { get; } = new();

    public Dictionary<Guid, ItemHistoryVersion> Versions { get; } = new();

    /// <summary>Item id to its head version id.</summary>
    public Dictionary<Guid, Guid> Heads { get; } = new();

    public List<(string Kind, Guid? VersionId, Guid? MemberId)> Log { get; } = new();

    public Rotation? OpenRotation { get; set; }

    /// <summary>Appends an entry and returns its revision.</summary>
    public ulong Append(string kind, Guid? versionId = null, Guid? memberId = null)
    {
        Log.Add((kind, versionId, memberId));
        return Revision;
    }

    /// <summary>Stores a version (its revision is the log entry appended for it) and makes it the head.</summary>
    public void Put(ItemHistoryVersion version)
    {
        Versions[version.VersionId] = version;
        Heads[version.ItemId] = version.VersionId;
    }

    /// <summary>
    /// The log after <paramref name="revision"/> as <paramref name="userId"/> may see it. A member whose
    /// cursor is older than its latest share gets the vault from the start, without its own entries
    /// from before that share.
    /// </summary>
    public IEnumerable<CatchupEvent> EventsAfter(ulong revision, Guid userId)
    {
        var since = Log.FindLastIndex(e => e.Kind == CatchupEventKinds.Shared && e.MemberId == userId);
        for (var i = since >= 0 && revision <= (ulong)since ? 0 : (int)Math.Min(revision, Revision); i < Log.Count; i++)
        {
            var (kind, versionId, memberId) = Log[i];
            var rev = (ulong)i + 1;
            if (versionId is { } id)
            {
                var v = Versions[id];
                yield return new CatchupEvent
                {
                    Revision = rev, Kind = kind, OpId = v.OpId, ItemId = v.ItemId, VersionId = v.VersionId,
                    ParentVersionId = v.ParentVersionId, AppFingerprint = v.AppFingerprint, AccountKey = v.AccountKey,
                    Epoch = v.Epoch, Envelope = v.Envelope, Deleted = v.Deleted, ServerTs = v.ServerTs, DeviceId = v.DeviceId,
                };
            }
            else if (memberId == userId && i >= since && Members.TryGetValue(userId, out var member))
            {
                yield return new CatchupEvent
                {
                    Revision = rev, Kind = kind, VaultId = VaultId, Wrap = member.Wrap, Role = member.Role, Epoch = Epoch,
                };
            }
        }
    }

    /// <summary>The last removal of a former member, told again on each of its pulls; null if it never was one.</summary>
    public CatchupEvent? Revocation(Guid userId)
    {
        var index = Log.FindLastIndex(e => e.Kind == CatchupEventKinds.Revoked && e.MemberId == userId);
        return index < 0 ? null : new CatchupEvent { Revision = (ulong)index + 1, Kind = CatchupEventKinds.Revoked, VaultId = VaultId };
    }

    /// <summary>A rotation between BEGIN and COMMIT or ABORT, with the rows staged so far.</summary>
    public sealed class Rotation
    {
        public required Guid RotationId { get; init; }
        public required Guid StartedBy { get; init; }
        public required int ToEpoch { get; init; }
        public List<VaultRotateStageRow> Rows { get; } = new();
    }
}
