/*
 * An init-only record of one version: its ids, optional parent, fingerprint, key and envelope
 * bytes, and a deleted flag. AccountKey has no default, so it stays null unless set.
 */
namespace Melrera.Passwords.Client.Core;

/// <summary>One local current-version source for rekeying.</summary>
public sealed class RotationSourceVersion
{
    public Guid VersionId { get; init; }
    public Guid ItemId { get; init; }
    public Guid? ParentVersionId { get; init; }
    public byte[] AppFingerprint { get; init; } = Array.Empty<byte>();
    public byte[] AccountKey { get; init; }
    public byte[] Envelope { get; init; } = Array.Empty<byte>();
    public bool Deleted { get; init; }
}
