/*
 * Plain data carriers for the import, export, fill and move paths: an external credential record,
 * a fill search hit, an opened secret, and import and move outcomes.
 */
namespace Melrera.Passwords.Client.Core.ImportExport;

public sealed class ExternalCredential
{
    public string Group { get; init; } = "";

    public string Title { get; init; } = "";

    public string Username { get; init; } = "";

    public string Password { get; init; } = "";

    public string Url { get; init; } = "";

    public string Notes { get; init; } = "";

    public DateTimeOffset? ExpiresAt { get; init; }

    public string Totp { get; init; } = "";

    public string Tags { get; init; } = "";

    public IReadOnlyDictionary<string, string> Custom { get; init; } = ItemMetadata.EmptyCustom;

    /// <summary>
    /// Earlier versions of the same entry, each itself an ExternalCredential; defaults to an empty
    /// array rather than null.
    /// </summary>
    public IReadOnlyList<ExternalCredential> PriorVersions { get; init; } = Array.Empty<ExternalCredential>();
}

public sealed class VaultFillHit
{
    public Guid ItemId { get; init; }

    public Guid VaultId { get; init; }

    public string Title { get; init; } = "";

    public string Username { get; init; } = "";

    public string Canonical { get; init; } = "";

    public bool HasTotp { get; init; }
}

/// <summary>
/// Keeps the opened password and TOTP seed as byte arrays so they can be overwritten. Dispose
/// zeroes both arrays in place, so any caller still holding them afterwards sees only zero bytes;
/// zeroing the default empty seed does nothing.
/// </summary>
public sealed class FillOpenedSecret : IDisposable
{
    public Guid ItemId { get; init; }

    public string Username { get; init; } = "";

    public required byte[] PasswordUtf8 { get; init; }

    /// <summary>Raw TOTP seed UTF-8 bytes.</summary>
    public byte[] TotpSeedUtf8 { get; init; } = Array.Empty<byte>();

    public void Dispose()
    {
        System.Security.Cryptography.CryptographicOperations.ZeroMemory(PasswordUtf8);
        System.Security.Cryptography.CryptographicOperations.ZeroMemory(TotpSeedUtf8);
    }
}

/// <summary>
/// Warnings defaults to an empty list, so callers can enumerate it without a null check.
/// </summary>
public sealed class ImportResult
{
    public int Imported { get; init; }

    public int Skipped { get; init; }

    public IReadOnlyList<string> Warnings { get; init; } = Array.Empty<string>();
}

public sealed class MoveEntryResult
{
    public Guid ItemId { get; init; }

    public Guid VaultId { get; init; }

    public string Group { get; init; } = "";

    public bool Changed { get; init; }
}
