/*
 * Builds the staged-rows digest and the id ordering it depends on. Compute sorts by
 * CompareVersionId before hashing, and MaxVersionId selects the greatest id under that same
 * byte-wise ordering, so both agree on which id ranks highest.
 */
using System.Security.Cryptography;

namespace Melrera.Passwords.Shared;

/// <summary>
/// Deterministic SHA-256 over live rows for staged-version integrity.
/// <c>SHA256(version_id_bytes_16 || SHA256(envelope))</c> concatenated in ascending
/// version-id order.
/// </summary>
public static class RotationStagedHash
{
    public const int Size = 32;

    /// <summary>
    /// <paramref name="rows"/> pairs <c>version_id</c> with raw envelope bytes.
    /// </summary>
    public static byte[] Compute(IEnumerable<(Guid VersionId, byte[] Envelope)> rows)
    {
        ArgumentNullException.ThrowIfNull(rows);
        // Copies the rows into a list so the input is enumerated once and sorted without being
        // changed.
        var ordered = rows.ToList();
        ordered.Sort((a, b) => CompareVersionId(a.VersionId, b.VersionId));

        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        Span<byte> idBytes = stackalloc byte[16];
        // Each row feeds 48 bytes: 16 id bytes, then the 32-byte hash of its envelope. With no
        // rows the result is SHA-256 of empty input.
        foreach (var row in ordered)
        {
            ArgumentNullException.ThrowIfNull(row.Envelope, "row.Envelope");
            if (!row.VersionId.TryWriteBytes(idBytes, bigEndian: true, out _))
                throw new InvalidOperationException("Failed to write version_id as RFC 4122 bytes.");
            hash.AppendData(idBytes);
            hash.AppendData(SHA256.HashData(row.Envelope));
        }
        return hash.GetHashAndReset();
    }

    /// <summary>Most-significant-byte-first sort order.</summary>
    public static int CompareVersionId(Guid left, Guid right)
    {
        Span<byte> a = stackalloc byte[16];
        Span<byte> b = stackalloc byte[16];
        // A 16-byte span always fits a Guid, so the write results are not checked.
        left.TryWriteBytes(a, bigEndian: true, out _);
        right.TryWriteBytes(b, bigEndian: true, out _);
        return a.SequenceCompareTo(b);
    }

    /// <summary>Maximum version id by <see cref="CompareVersionId"/>.</summary>
    public static Guid? MaxVersionId(IEnumerable<Guid> ids)
    {
        ArgumentNullException.ThrowIfNull(ids);
        Guid? max = null;
        foreach (var id in ids)
        {
            // The strict comparison keeps the first of equal ids; empty input returns null.
            if (max is null || CompareVersionId(id, max.Value) > 0)
                max = id;
        }
        return max;
    }
}
