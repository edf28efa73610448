/*
 * Wraps small secrets with a persisted 2048-bit RSA key held by a Windows key storage provider,
 * using RSA-OAEP with SHA-256 through NCrypt P/Invoke. Each instance caches one provider handle,
 * and all key operations run under a single lock because opening a key can switch that handle
 * between the Passport and Platform providers. Key names come from hashing the user and device
 * ids. EnsureKey creates a key on demand; Encrypt, Decrypt and DeleteKey then look it up under
 * either provider. Dispose releases the provider handle, after which key operations throw.
 */
#pragma warning disable IDE0130
using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using Melrera.Passwords.Crypto;

namespace Melrera.Passwords.Client.Core;

/// <summary>Hello-gated NCrypt wrap key (KSP selection, RSA-OAEP-SHA256).</summary>
public sealed class HelloNgc : INgcWrap, IDisposable
{
    public const string PassportProvider = "Microsoft Passport Key Storage Provider";
    public const string PlatformProvider = "Microsoft Platform Crypto Provider";
    public const string RsaAlgorithm = "RSA";
    /// <summary>
    /// Stored versions below this value report true from NeedsProtectionUpgrade: 2 needs an
    /// upgrade, 3 does not.
    /// </summary>
    public const int ProtectionVersion = 3;

    private const uint NcryptPadOaepFlag = 0x00000004;
    private const uint NcryptOverwriteKeyFlag = 0x00000080;
    private const uint RsaKeyLength = 2048;
    private const int StatusSuccess = 0x00000000;
    private const int NteBadKeyset = unchecked((int)0x80090016);
    private const int NteNoKey = unchecked((int)0x8009000D);
    private const int NteInvalidParameter = unchecked((int)0x80090027);
    private const int NteExists = unchecked((int)0x8009000F);

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct BcryptOaepPaddingInfo
    {
        public IntPtr pszAlgId;
        public IntPtr pbLabel;
        public int cbLabel;
    }

    [DllImport("ncrypt.dll", CharSet = CharSet.Unicode)]
    private static extern int NCryptOpenStorageProvider(out IntPtr phProvider, string pszProviderName, uint dwFlags);

    [DllImport("ncrypt.dll", CharSet = CharSet.Unicode)]
    private static extern int NCryptCreatePersistedKey(
        IntPtr hProvider,
        out IntPtr phKey,
        string pszAlgId,
        string pszKeyName,
        uint dwLegacyKeySpec,
        uint dwFlags);

    [DllImport("ncrypt.dll", CharSet = CharSet.Unicode)]
    private static extern int NCryptOpenKey(
        IntPtr hProvider,
        out IntPtr phKey,
        string pszKeyName,
        uint dwLegacyKeySpec,
        uint dwFlags);

    [DllImport("ncrypt.dll")]
    private static extern int NCryptFinalizeKey(IntPtr hKey, uint dwFlags);

    [DllImport("ncrypt.dll")]
    private static extern int NCryptDeleteKey(IntPtr hKey, uint dwFlags);

    [DllImport("ncrypt.dll")]
    private static extern int NCryptFreeObject(IntPtr hObject);

    [DllImport("ncrypt.dll", CharSet = CharSet.Unicode)]
    private static extern int NCryptSetProperty(
        IntPtr hObject,
        string pszProperty,
        byte[] pbInput,
        int cbInput,
        uint dwFlags);

    [DllImport("ncrypt.dll")]
    private static extern int NCryptEncrypt(
        IntPtr hKey,
        byte[] pbInput,
        int cbInput,
        IntPtr pPadding,
        byte[]? pbOutput,
        int cbOutput,
        out int pcbResult,
        uint dwFlags);

    [DllImport("ncrypt.dll")]
    private static extern int NCryptDecrypt(
        IntPtr hKey,
        byte[] pbInput,
        int cbInput,
        IntPtr pPadding,
        byte[]? pbOutput,
        int cbOutput,
        out int pcbResult,
        uint dwFlags);

    private readonly object _gate = new();
    /// <summary>
    /// Tag of the open provider: "passport", "pcp", or empty when none is held. The switching logic
    /// compares against these exact strings.
    /// </summary>
    private string _ksp = "";

    private nint _provider;
    /// <summary>
    /// Set once neither provider opens or ncrypt.dll cannot be loaded, and never cleared, so later
    /// calls fail fast without retrying for the lifetime of the instance.
    /// </summary>
    private bool _unavailable;
    private bool _disposed;

    public bool IsAvailable
    {
        get
        {
            lock (_gate)
            {
                return TryEnsureProvider_NoLock();
            }
        }
    }

    public string Ksp
    {
        get
        {
            lock (_gate)
            {
                // The provider is opened on demand here, so this returns an empty string when no
                // provider is available.
                TryEnsureProvider_NoLock();
                return _ksp;
            }
        }
    }

    /// <summary>
    /// The W and E prefixes give the wrap key and the Entra key for the same user and device
    /// different names.
    /// </summary>
    public static string WrapKeyName(Guid userId, Guid deviceId)
        => CompactKeyName("W", userId, deviceId);

    public static string EntraKeyName(Guid userId, Guid deviceId)
        => CompactKeyName("E", userId, deviceId);

    internal static string CompactKeyName(string kind, Guid userId, Guid deviceId)
    {
        ArgumentException.ThrowIfNullOrEmpty(kind);
        Span<byte> raw = stackalloc byte[32];
        if (!userId.TryWriteBytes(raw, bigEndian: true, out _) || !deviceId.TryWriteBytes(raw[16..], bigEndian: true, out _))
        {
            throw new ArgumentException("Could not write key-name ids.");
        }

        // Worked example: the 16 big-endian bytes of the user id and then the 16 of the device id
        // are hashed. The first 16 digest bytes become 32 uppercase hex chars, so a wrap key name
        // is "RpxW" plus 32 hex chars, 36 in all, and the same pair always gives the same name.
        var digest = SHA256.HashData(raw);
        return "Rpx" + kind + Convert.ToHexString(digest.AsSpan(0, 16));
    }

    public static bool NeedsProtectionUpgrade(int protectionVersion) => protectionVersion < ProtectionVersion;

    public void EnsureKey(string keyName) => EnsureKey(keyName, replace: false);

    public void EnsureKey(string keyName, bool replace)
    {
        ArgumentException.ThrowIfNullOrEmpty(keyName);
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            // With replace, any existing key under either provider is deleted first, then
            // execution falls through to create a new one.
            if (replace)
            {
                TryDeleteKey_NoLock(keyName);
            }
            else if (TryOpenKeyAnyProvider_NoLock(keyName, out var existing))
            {
                NCryptFreeObject(existing);
                return;
            }

            // Throws UnlockException when no provider can be opened, before any create attempt.
            EnsureProvider_NoLock();
            if (TryCreateOrOpenKey_NoLock(keyName))
            {
                return;
            }

            // Only a failure under Passport is retried under the Platform provider; a failure that
            // started on PCP goes straight to the exception.
            if (_ksp == "passport" && TrySwitchToPcp_NoLock() && TryCreateOrOpenKey_NoLock(keyName))
            {
                return;
            }

            throw new CryptographicException(
                "Could not create a Windows device unlock key. Set a Windows Hello PIN (Settings → Accounts → Sign-in options), then enroll Microsoft unlock again.");
        }
    }

    private bool TryCreateOrOpenKey_NoLock(string keyName)
    {
        // Any provider error other than the three no-such-key statuses throws out of this method,
        // since this call sits outside the try.
        if (TryOpenKey_NoLock(keyName, out var existing))
        {
            NCryptFreeObject(existing);
            return true;
        }

        try
        {
            CreatePersistedKey_NoLock(keyName, overwrite: false);
            return true;
        }
        catch (CryptographicException)
        {
            // Creation is retried once with the overwrite flag; the method returns false only when
            // both attempts throw CryptographicException.
            try
            {
                CreatePersistedKey_NoLock(keyName, overwrite: true);
                return true;
            }
            catch (CryptographicException)
            {
                return false;
            }
        }
    }

    private bool TryOpenKeyAnyProvider_NoLock(string keyName, out nint key)
    {
        if (!TryEnsureProvider_NoLock())
        {
            key = 0;
            return false;
        }

        if (TryOpenKey_NoLock(keyName, out key))
        {
            return true;
        }

        // Remembers the provider in use before probing, so it can be restored when the key is
        // found nowhere.
        var preferred = _ksp;
        // Tries PCP if it was not current, then Passport if it was not preferred. On a hit the
        // provider stays switched, so later calls land on the provider that holds the key.
        if (!string.Equals(preferred, "pcp", StringComparison.Ordinal) && TrySwitchToPcp_NoLock() && TryOpenKey_NoLock(keyName, out key))
        {
            return true;
        }

        if (!string.Equals(preferred, "passport", StringComparison.Ordinal)
            && TrySwitchToPassport_NoLock()
            && TryOpenKey_NoLock(keyName, out key))
        {
            return true;
        }

        // On a miss the original provider is reopened. If that fails, _provider stays zero and the
        // next TryEnsureProvider starts over with Passport.
        if (string.Equals(preferred, "passport", StringComparison.Ordinal))
        {
            TrySwitchToPassport_NoLock();
        }
        else if (string.Equals(preferred, "pcp", StringComparison.Ordinal))
        {
            TrySwitchToPcp_NoLock();
        }

        key = 0;
        return false;
    }

    private bool TrySwitchToPcp_NoLock()
        => TrySwitchProvider_NoLock(PlatformProvider, "pcp");

    private bool TrySwitchToPassport_NoLock()
        => TrySwitchProvider_NoLock(PassportProvider, "passport");

    private bool TrySwitchProvider_NoLock(string providerName, string ksp)
    {
        if (string.Equals(_ksp, ksp, StringComparison.Ordinal) && _provider != 0)
        {
            return true;
        }

        // The old handle is freed and _ksp cleared before the new open, so a failed switch leaves
        // no provider held rather than a stale tag.
        if (_provider != 0)
        {
            NCryptFreeObject(_provider);
            _provider = 0;
            _ksp = "";
        }

        if (!TryOpenProvider(providerName, out var provider))
        {
            return false;
        }

        _provider = provider;
        _ksp = ksp;
        return true;
    }

    private static CryptographicException MissingKey()
        => new("The Windows device unlock key was not found.");

    public byte[] Encrypt(string keyName, ReadOnlySpan<byte> plaintext)
    {
        ArgumentException.ThrowIfNullOrEmpty(keyName);
        if (plaintext.IsEmpty)
        {
            throw new ArgumentException("Plaintext is required.", nameof(plaintext));
        }

        // Copied to an array for P/Invoke. The copy is zeroed in the outer finally, even when key
        // lookup or encryption throws.
        var input = plaintext.ToArray();
        try
        {
            lock (_gate)
            {
                ObjectDisposedException.ThrowIf(_disposed, this);
                if (!TryOpenKeyAnyProvider_NoLock(keyName, out var key))
                {
                    throw MissingKey();
                }

                try
                {
                    return EncryptOrDecrypt(key, input, encrypt: true);
                }
                finally
                {
                    NCryptFreeObject(key);
                }
            }
        }
        finally
        {
            CryptographicOperations.ZeroMemory(input);
        }
    }

    public SecureBuffer Decrypt(string keyName, ReadOnlySpan<byte> ciphertext)
    {
        ArgumentException.ThrowIfNullOrEmpty(keyName);
        if (ciphertext.IsEmpty)
        {
            throw new ArgumentException("Ciphertext is required.", nameof(ciphertext));
        }

        var input = ciphertext.ToArray();
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            if (!TryOpenKeyAnyProvider_NoLock(keyName, out var key))
            {
                throw MissingKey();
            }

            try
            {
                // This array is zeroed once its contents are copied into the SecureBuffer, which
                // the caller then owns.
                var plain = EncryptOrDecrypt(key, input, encrypt: false);
                try
                {
                    return SecureBuffer.CopyFrom(plain);
                }
                finally
                {
                    CryptographicOperations.ZeroMemory(plain);
                }
            }
            finally
            {
                NCryptFreeObject(key);
            }
        }
    }

    public void DeleteKey(string keyName)
    {
        ArgumentException.ThrowIfNullOrEmpty(keyName);
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            // A key that is absent under both providers is ignored.
            TryDeleteKey_NoLock(keyName);
        }
    }

    private void TryDeleteKey_NoLock(string keyName)
    {
        if (!TryOpenKeyAnyProvider_NoLock(keyName, out var key))
        {
            return;
        }

        // A successful NCryptDeleteKey also releases the key handle, so the handle is freed here
        // only when deletion fails.
        if (NCryptDeleteKey(key, 0) != StatusSuccess)
        {
            NCryptFreeObject(key);
        }
    }

    public void Dispose()
    {
        lock (_gate)
        {
            if (_disposed)
            {
                return;
            }

            // Setting this before freeing makes key operations throw ObjectDisposedException and
            // stops TryEnsureProvider from reopening a provider.
            _disposed = true;
            if (_provider != 0)
            {
                NCryptFreeObject(_provider);
                _provider = 0;
            }
        }
    }

    private void EnsureProvider_NoLock()
    {
        if (!TryEnsureProvider_NoLock())
        {
            throw new UnlockException("No UI-protected key storage provider is available.");
        }
    }

    private bool TryEnsureProvider_NoLock()
    {
        if (_provider != 0)
        {
            return true;
        }

        if (_unavailable || _disposed)
        {
            return false;
        }

        try
        {
            // Passport is preferred; the Platform provider is opened only when Passport cannot be.
            if (TryOpenProvider(PassportProvider, out var passport))
            {
                _provider = passport;
                _ksp = "passport";
                return true;
            }

            if (TryOpenProvider(PlatformProvider, out var platform))
            {
                _provider = platform;
                _ksp = "pcp";
                return true;
            }
        }
        catch (DllNotFoundException)
        {
            // A missing ncrypt.dll or entry point marks the instance unavailable instead of
            // throwing.
            _unavailable = true;
            return false;
        }
        catch (EntryPointNotFoundException)
        {
            _unavailable = true;
            return false;
        }

        _unavailable = true;
        return false;
    }

    private static bool TryOpenProvider(string name, out nint provider)
    {
        // A success status with a zero handle still counts as failure, and the out value is reset
        // to zero.
        var st = NCryptOpenStorageProvider(out provider, name, 0);
        if (st == StatusSuccess && provider != 0)
        {
            return true;
        }

        provider = 0;
        return false;
    }

    private bool TryOpenKey_NoLock(string keyName, out nint key)
    {
        var st = NCryptOpenKey(_provider, out key, keyName, 0, 0);
        if (st == StatusSuccess && key != 0)
        {
            return true;
        }

        key = 0;
        // These three statuses mean the key is not under this provider, so the method returns
        // false; any other status throws.
        if (st is NteNoKey or NteBadKeyset or NteInvalidParameter)
        {
            return false;
        }

        throw NCryptError("NCryptOpenKey", st);
    }

    private void CreatePersistedKey_NoLock(string keyName, bool overwrite)
    {
        var flags = overwrite ? NcryptOverwriteKeyFlag : 0u;
        var st = NCryptCreatePersistedKey(_provider, out var key, RsaAlgorithm, keyName, 0, flags);
        // If the name already exists and overwrite was not requested, the call repeats once with
        // the overwrite flag, replacing that key.
        if (st == NteExists && !overwrite)
        {
            CreatePersistedKey_NoLock(keyName, overwrite: true);
            return;
        }

        if (st != StatusSuccess)
        {
            throw NCryptError("NCryptCreatePersistedKey", st);
        }

        // The key length is set on the unfinalized handle before NCryptFinalizeKey persists the
        // key. The handle is freed whether or not finalizing succeeds.
        try
        {
            SetDword(key, "Length", RsaKeyLength);
            st = NCryptFinalizeKey(key, 0);
            if (st != StatusSuccess)
            {
                throw NCryptError("NCryptFinalizeKey", st);
            }
        }
        finally
        {
            NCryptFreeObject(key);
        }
    }

    private static void SetDword(nint handle, string property, uint value)
    {
        if (!TrySetDword(handle, property, value))
        {
            throw NCryptError("NCryptSetProperty(" + property + ")", NteInvalidParameter);
        }
    }

    private static bool TrySetDword(nint handle, string property, uint value)
    {
        // Four bytes from BitConverter, in the machine's byte order.
        var buf = BitConverter.GetBytes(value);
        return NCryptSetProperty(handle, property, buf, buf.Length, 0) == StatusSuccess;
    }

    private static byte[] EncryptOrDecrypt(nint key, byte[] input, bool encrypt)
    {
        var algPtr = Marshal.StringToHGlobalUni("SHA256");
        var oaepPtr = IntPtr.Zero;
        try
        {
            // OAEP with SHA-256 and an empty label. Both the hash-name string and the struct live
            // in unmanaged memory that is freed in finally.
            var pad = new BcryptOaepPaddingInfo
            {
                pszAlgId = algPtr,
                pbLabel = 0,
                cbLabel = 0
            };
            oaepPtr = Marshal.AllocHGlobal(Marshal.SizeOf<BcryptOaepPaddingInfo>());
            Marshal.StructureToPtr(pad, oaepPtr, false);

            int st, needed;
            if (encrypt)
            {
                // The first call passes a null output buffer to learn the required size; the
                // second call performs the operation into a buffer of that size.
                st = NCryptEncrypt(key, input, input.Length, oaepPtr, null, 0, out needed, NcryptPadOaepFlag);
            }
            else
            {
                st = NCryptDecrypt(key, input, input.Length, oaepPtr, null, 0, out needed, NcryptPadOaepFlag);
            }

            if (st != StatusSuccess)
            {
                throw NCryptError(encrypt ? "NCryptEncrypt(size)" : "NCryptDecrypt(size)", st);
            }

            var output = new byte[needed];
            if (encrypt)
            {
                st = NCryptEncrypt(key, input, input.Length, oaepPtr, output, output.Length, out needed, NcryptPadOaepFlag);
            }
            else
            {
                st = NCryptDecrypt(key, input, input.Length, oaepPtr, output, output.Length, out needed, NcryptPadOaepFlag);
            }

            if (st != StatusSuccess)
            {
                CryptographicOperations.ZeroMemory(output);
                throw NCryptError(encrypt ? "NCryptEncrypt" : "NCryptDecrypt", st);
            }

            // When the second call writes fewer bytes than the first call reported, the result is
            // copied to its exact length and the larger buffer is zeroed.
            if (needed == output.Length)
            {
                return output;
            }

            var exact = output.AsSpan(0, needed).ToArray();
            CryptographicOperations.ZeroMemory(output);
            return exact;
        }
        finally
        {
            if (oaepPtr != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(oaepPtr);
            }

            Marshal.FreeHGlobal(algPtr);
        }
    }

    private static CryptographicException NCryptError(string operation, int status)
    {
        // The Hello PIN hint is appended only for the invalid-parameter status. The status prints
        // as eight hex digits, for example 0x80090027.
        var hint = status == NteInvalidParameter
            ? " Set a Windows Hello PIN in Windows Settings → Accounts → Sign-in options, then try Enroll again."
            : "";
        return new CryptographicException($"{operation} failed with status 0x{status:X8}.{hint}");
    }
}
