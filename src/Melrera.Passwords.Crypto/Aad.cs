namespace Melrera.Passwords.Crypto;

/// <summary>Canonical, versioned AAD builders (wire spec §3).</summary>
public static class Aad
{
    /// <summary>Unit separator between fields.</summary>
    public const byte Separator = 0x1F;

    /// <summary>Literal protocol prefix.</summary>
    public const string Prefix = "melrera/v1";

    // object_type registry (§3.2)
    public const string AusWrap = "aus-wrap";
    /// <summary>
    /// Registry tags are part of the AAD bytes, so renaming one makes every envelope sealed under
    /// the old tag fail authentication.
    /// </summary>
    public const string AusWrapRk = "aus-wrap-rk";
    public const string Keybag = "keybag";
    public const string HelloBundle = "hello-bundle";
    public const string EntraBundle = "entra-bundle";
    public const string DeviceSk = "device-sk";
    public const string DekWrap = "dek-wrap";
    public const string Item = "item";
    public const string Name = "name";
    public const string MfaTotp = "mfa-totp";
    public const string Export = "export";

    /// <summary>
    /// Generic AAD: <c>"melrera/v1" 0x1F object_type 0x1F id(16) 0x1F epoch(u32LE) 0x1F vault_id(16) extra</c>.
    /// Use <see cref="Guid.Empty"/> where an id is not applicable; <paramref name="extra"/> is appended as-is.
    /// </summary>
    public static byte[] Build(string objectType, Guid id, uint epochOrVersion, Guid vaultId, ReadOnlySpan<byte> extra = default)
    {
        ArgumentException.ThrowIfNullOrEmpty(objectType);

        ReadOnlySpan<byte> prefix = "melrera/v1"u8;
        int objectByteCount = System.Text.Encoding.UTF8.GetByteCount(objectType);
        // Size is fixed up front: prefix 9, four separators, UTF-8 tag, two 16-byte ids and a
        // 4-byte epoch; for "keybag" that is 9+1+6+1+16+1+4+1+16 = 55 bytes plus extra.
        byte[] aad = new byte[prefix.Length + 1 + objectByteCount + 1 + 16 + 1 + 4 + 1 + 16 + extra.Length];

        Span<byte> span = aad;
        prefix.CopyTo(span);
        int offset = prefix.Length;

        span[offset++] = Separator;
        int objStart = offset;
        // The tag's UTF-8 length is measured once above, so the span written here always fits
        // exactly before the next separator.
        offset = objStart + System.Text.Encoding.UTF8.GetBytes(objectType, span[objStart..]);

        span[offset++] = Separator;
        Uuid.WriteRfc4122(id, span[offset..]);
        offset += 16;

        span[offset++] = Separator;
        // Little-endian is the wire order for the epoch; switching endianness would change the AAD
        // and break opening of existing envelopes.
        System.Buffers.Binary.BinaryPrimitives.WriteUInt32LittleEndian(span[offset..], epochOrVersion);
        offset += 4;

        span[offset++] = Separator;
        Uuid.WriteRfc4122(vaultId, span[offset..]);
        offset += 16;

        // Extra has no length prefix or separator, so it must be the last field; nothing may
        // follow it.
        extra.CopyTo(span[offset..]);
        return aad;
    }
}
