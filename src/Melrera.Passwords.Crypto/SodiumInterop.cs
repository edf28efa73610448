/*
 * Wraps libsodium for this module. SecureBuffer owns native memory taken from sodium_malloc, locks
 * it, and wipes and frees it when disposed or finalized. SodiumInterop declares the P/Invoke entry
 * points plus checked wrappers for Argon2id hashing, XChaCha20-Poly1305 AEAD, sealed boxes,
 * Ed25519 signing and X25519. Each wrapper calls EnsureInitialized before it touches libsodium,
 * and that call runs sodium_init once under a lock. The static constructor installs Resolve as the
 * assembly's DllImport resolver, so the native library is located before the first native call.
 * Wrappers check buffer lengths against the size constants and throw ArgumentException on a
 * mismatch. The void wrappers turn a nonzero native return into CryptographicException, while the
 * authenticating checks return false.
 */
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace Melrera.Passwords.Crypto;

/// <summary>
/// Owns a block of libsodium-allocated memory that lives outside the managed heap. Every accessor
/// throws once the buffer is disposed, and the memory is freed exactly once.
/// </summary>
public sealed class SecureBuffer : IDisposable
{
    private IntPtr _ptr;
    private readonly int _length;
    /// <summary>
    /// Set to 1 by the first DisposeCore call; an int is used so Interlocked and Volatile can
    /// operate on it.
    /// </summary>
    private int _disposed;

    private SecureBuffer(IntPtr ptr, int length)
    {
        _ptr = ptr;
        _length = length;
    }

    public int Length
    {
        get
        {
            ThrowIfDisposed();
            return _length;
        }
    }

    public unsafe Span<byte> Span
    {
        get
        {
            ThrowIfDisposed();
            // A zero-length buffer holds IntPtr.Zero, because Malloc returns zero for length 0, so
            // it yields an empty span instead of wrapping a null pointer.
            if (_length == 0 || _ptr == IntPtr.Zero)
                return [];
            return new Span<byte>((void*)_ptr, _length);
        }
    }

    public ReadOnlySpan<byte> ReadOnlySpan => Span;

    /// <summary>
    /// Zero length allocates nothing. Any other length is cleared after allocation, so a new buffer
    /// always starts all zero.
    /// </summary>
    public static SecureBuffer Allocate(int length)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(length);
        var buffer = new SecureBuffer(SodiumInterop.Malloc(length), length);
        if (length > 0)
            buffer.Span.Clear();
        return buffer;
    }

    public static SecureBuffer CopyFrom(ReadOnlySpan<byte> source)
    {
        // The buffer gets the source's length, so the copy always fits exactly.
        var buffer = Allocate(source.Length);
        source.CopyTo(buffer.Span);
        return buffer;
    }

    public static SecureBuffer Random(int length)
    {
        var buffer = Allocate(length);
        // Allocate has already zeroed the buffer; libsodium random bytes then overwrite it.
        SodiumInterop.Random(buffer.Span);
        return buffer;
    }

    public void Dispose()
    {
        DisposeCore();
        // After an explicit dispose the finalizer is no longer needed, because the memory is
        // already released.
        GC.SuppressFinalize(this);
    }

    ~SecureBuffer()
    {
        DisposeCore();
    }

    private void DisposeCore()
    {
        // The exchange lets only the first caller free the memory, so a Dispose racing the
        // finalizer, or a second Dispose, cannot double-free.
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
            return;
        var ptr = _ptr;
        _ptr = IntPtr.Zero;
        // Free zeroes and unlocks the memory before releasing it; a zero pointer is ignored.
        SodiumInterop.Free(ptr, _length);
    }

    private void ThrowIfDisposed()
    {
        ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this);
    }
}

internal static class SodiumInterop
{
    internal const string Library = "libsodium";

    /// <summary>
    /// The size and algorithm constants size the buffers handed to native code, so each one must
    /// equal the matching libsodium value.
    /// </summary>
    internal const int CryptoPwhashAlgArgon2Id13 = 2;
    internal const int CryptoPwhashSaltBytes = 16;
    internal const int CryptoAeadXChaCha20Poly1305IetfKeyBytes = 32;
    internal const int CryptoAeadXChaCha20Poly1305IetfNpubBytes = 24;
    internal const int CryptoAeadXChaCha20Poly1305IetfAbytes = 16;
    internal const int CryptoBoxPublicKeyBytes = 32;
    internal const int CryptoBoxSecretKeyBytes = 32;
    /// <summary>
    /// A sealed box adds 48 bytes: a 32-byte ephemeral public key and a 16-byte MAC.
    /// </summary>
    internal const int CryptoBoxSealbytes = 48;
    internal const int CryptoSignPublicKeyBytes = 32;
    internal const int CryptoSignSecretKeyBytes = 64;
    internal const int CryptoSignSeedBytes = 32;
    internal const int CryptoSignBytes = 64;
    internal const int CryptoScalarmultCurve25519Bytes = 32;
    internal const int CryptoScalarmultCurve25519ScalarBytes = 32;

    /// <summary>
    /// The lock serializes first-time sodium_init calls, and _initialized is 1 once initialization
    /// has succeeded.
    /// </summary>
    private static readonly object InitLock = new();
    private static int _initialized;

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    private static extern int sodium_init();

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    private static extern IntPtr sodium_malloc(nuint size);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    private static extern unsafe void sodium_free(void* ptr);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    private static extern unsafe void sodium_memzero(void* pnt, nuint len);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    private static extern unsafe int sodium_mlock(void* addr, nuint len);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    private static extern unsafe int sodium_munlock(void* addr, nuint len);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    private static extern unsafe void randombytes_buf(void* buf, nuint size);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    private static extern unsafe int crypto_pwhash(
        byte* out_,
        ulong outlen,
        sbyte* passwd,
        ulong passwdlen,
        byte* salt,
        ulong opslimit,
        nuint memlimit,
        int alg);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    private static extern unsafe int crypto_aead_xchacha20poly1305_ietf_encrypt(
        byte* c,
        ulong* clenP,
        byte* m,
        ulong mlen,
        byte* ad,
        ulong adlen,
        byte* nsec,
        byte* npub,
        byte* k);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    private static extern unsafe int crypto_aead_xchacha20poly1305_ietf_decrypt(
        byte* m,
        ulong* mlenP,
        byte* nsec,
        byte* c,
        ulong clen,
        byte* ad,
        ulong adlen,
        byte* npub,
        byte* k);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    private static extern unsafe int crypto_box_seal(
        byte* c,
        byte* m,
        ulong mlen,
        byte* pk);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    private static extern unsafe int crypto_box_seal_open(
        byte* m,
        byte* c,
        ulong clen,
        byte* pk,
        byte* sk);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    private static extern unsafe int crypto_sign_seed_keypair(
        byte* pk,
        byte* sk,
        byte* seed);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    private static extern unsafe int crypto_sign_detached(
        byte* sig,
        ulong* siglenP,
        byte* m,
        ulong mlen,
        byte* sk);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    private static extern unsafe int crypto_sign_verify_detached(
        byte* sig,
        byte* m,
        ulong mlen,
        byte* pk);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    private static extern unsafe int crypto_sign_ed25519_sk_to_seed(
        byte* seed,
        byte* sk);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    private static extern unsafe int crypto_scalarmult_curve25519_base(
        byte* q,
        byte* n);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    private static extern unsafe int crypto_scalarmult_curve25519(
        byte* q,
        byte* n,
        byte* p);

    /// <summary>
    /// The static constructor runs before any member of this class is used, so the resolver is
    /// registered before any DllImport here is bound.
    /// </summary>
    static SodiumInterop()
    {
        NativeLibrary.SetDllImportResolver(typeof(SodiumInterop).Assembly, Resolve);
    }

    internal static void EnsureInitialized()
    {
        // This is a lock-free fast path after the first success; the second check inside the lock
        // handles threads that arrive at the same time.
        if (Volatile.Read(ref _initialized) == 1)
            return;
        lock (InitLock)
        {
            if (_initialized == 1)
                return;
            // sodium_init returns 0 on first success, 1 if libsodium is already initialized, and
            // -1 on failure, so only a negative result is an error.
            if (sodium_init() < 0)
                throw new CryptographicException("libsodium initialization failed.");
            // The flag is written only after a successful init, so a failure lets a later call try
            // again.
            Volatile.Write(ref _initialized, 1);
        }
    }

    internal static unsafe IntPtr Malloc(int length)
    {
        // Initialization comes first because sodium_malloc requires an initialized libsodium.
        EnsureInitialized();
        ArgumentOutOfRangeException.ThrowIfNegative(length);
        if (length == 0)
            return IntPtr.Zero;
        var ptr = sodium_malloc((nuint)length);
        if (ptr == IntPtr.Zero)
            throw new OutOfMemoryException("sodium_malloc failed.");
        // Locking keeps the pages from being swapped to disk while they hold secrets.
        sodium_mlock(ptr.ToPointer(), (nuint)length);
        return ptr;
    }

    /// <summary>
    /// The memory is zeroed while still locked, then unlocked, then freed. A zero pointer, which
    /// zero-length buffers hold, returns at once without initializing libsodium.
    /// </summary>
    internal static unsafe void Free(IntPtr ptr, int length)
    {
        if (ptr == IntPtr.Zero)
            return;
        EnsureInitialized();
        if (length > 0)
        {
            sodium_memzero(ptr.ToPointer(), (nuint)length);
            sodium_munlock(ptr.ToPointer(), (nuint)length);
        }

        sodium_free(ptr.ToPointer());
    }

    /// <summary>
    /// Uses sodium_memzero instead of Span.Clear so the wipe of a buffer that is about to die
    /// cannot be optimized away. An empty span returns before initialization.
    /// </summary>
    internal static unsafe void MemZero(Span<byte> data)
    {
        if (data.IsEmpty)
            return;
        EnsureInitialized();
        fixed (byte* p = &data.GetPinnableReference())
            sodium_memzero(p, (nuint)data.Length);
    }

    /// <summary>
    /// libsodium is initialized even for an empty buffer, but randombytes_buf is skipped in that
    /// case.
    /// </summary>
    internal static unsafe void Random(Span<byte> buffer)
    {
        EnsureInitialized();
        if (buffer.IsEmpty)
            return;
        fixed (byte* p = &buffer.GetPinnableReference())
            randombytes_buf(p, (nuint)buffer.Length);
    }

    internal static unsafe void PasswordHash(
        ReadOnlySpan<byte> password,
        ReadOnlySpan<byte> salt,
        ulong opsLimit,
        nuint memLimit,
        Span<byte> output)
    {
        EnsureInitialized();
        // The salt must be exactly 16 bytes and the output at least one byte long. Opslimit and
        // memlimit are passed through unchecked, so libsodium decides whether they are in range.
        if (salt.Length != CryptoPwhashSaltBytes)
            throw new ArgumentException("Argon2id salt must be 16 bytes.", nameof(salt));
        if (output.IsEmpty)
            throw new ArgumentException("Argon2id output length must be positive.", nameof(output));

        int rc;
        fixed (byte* passwordPtr = &password.GetPinnableReference())
        fixed (byte* saltPtr = &salt.GetPinnableReference())
        fixed (byte* outPtr = &output.GetPinnableReference())
        {
            // An empty password is passed as a null pointer with length 0, instead of a pointer
            // taken from an empty span.
            var pwdPtr = password.Length == 0 ? null : passwordPtr;
            rc = crypto_pwhash(
                outPtr,
                (ulong)output.Length,
                (sbyte*)pwdPtr,
                (ulong)password.Length,
                saltPtr,
                opsLimit,
                memLimit,
                CryptoPwhashAlgArgon2Id13);
        }

        // crypto_pwhash returns nonzero when it fails, for example when the memory limit cannot be
        // allocated.
        if (rc != 0)
            throw new CryptographicException("Argon2id password hash failed.");
    }

    internal static unsafe void AeadEncrypt(
        ReadOnlySpan<byte> key,
        ReadOnlySpan<byte> nonce,
        ReadOnlySpan<byte> plaintext,
        ReadOnlySpan<byte> aad,
        Span<byte> ciphertext)
    {
        EnsureInitialized();
        RequireAeadKey(key);
        if (nonce.Length != CryptoAeadXChaCha20Poly1305IetfNpubBytes)
            throw new ArgumentException("XChaCha20-Poly1305 nonce must be 24 bytes.", nameof(nonce));
        // The ciphertext buffer must be exactly 16 bytes longer than the plaintext: a 32-byte DEK
        // needs 48 bytes.
        if (ciphertext.Length != plaintext.Length + CryptoAeadXChaCha20Poly1305IetfAbytes)
            throw new ArgumentException("Ciphertext buffer must be plaintext length plus 16 bytes.", nameof(ciphertext));

        ulong cipherLen = 0;
        int rc;
        fixed (byte* keyPtr = &key.GetPinnableReference())
        fixed (byte* noncePtr = &nonce.GetPinnableReference())
        fixed (byte* plainPtr = &plaintext.GetPinnableReference())
        fixed (byte* aadPtr = &aad.GetPinnableReference())
        fixed (byte* outPtr = &ciphertext.GetPinnableReference())
        {
            // Empty plaintext and empty aad are sent as null pointers with length 0.
            var plainP = plaintext.Length == 0 ? null : plainPtr;
            var aadP = aad.Length == 0 ? null : aadPtr;
            // The nsec argument is passed as null. The written length in cipherLen is ignored,
            // because the buffer size was already fixed to plaintext + 16.
            rc = crypto_aead_xchacha20poly1305_ietf_encrypt(
                outPtr,
                &cipherLen,
                plainP,
                (ulong)plaintext.Length,
                aadP,
                (ulong)aad.Length,
                null,
                noncePtr,
                keyPtr);
        }

        if (rc != 0)
            throw new CryptographicException("AEAD encrypt failed.");
    }

    internal static unsafe bool AeadDecrypt(
        ReadOnlySpan<byte> key,
        ReadOnlySpan<byte> nonce,
        ReadOnlySpan<byte> ciphertext,
        ReadOnlySpan<byte> aad,
        Span<byte> plaintext)
    {
        EnsureInitialized();
        RequireAeadKey(key);
        if (nonce.Length != CryptoAeadXChaCha20Poly1305IetfNpubBytes)
            throw new ArgumentException("XChaCha20-Poly1305 nonce must be 24 bytes.", nameof(nonce));
        // Output is ciphertext less its 16-byte tag; a MAC failure returns false, not an exception.
        if (plaintext.Length != ciphertext.Length - CryptoAeadXChaCha20Poly1305IetfAbytes)
            throw new ArgumentException("Plaintext buffer must be ciphertext length less 16 bytes.", nameof(plaintext));

        ulong plainLen = 0;
        int rc;
        fixed (byte* keyPtr = &key.GetPinnableReference())
        fixed (byte* noncePtr = &nonce.GetPinnableReference())
        fixed (byte* cipherPtr = &ciphertext.GetPinnableReference())
        fixed (byte* aadPtr = &aad.GetPinnableReference())
        fixed (byte* outPtr = &plaintext.GetPinnableReference())
        {
            var aadP = aad.Length == 0 ? null : aadPtr;
            rc = crypto_aead_xchacha20poly1305_ietf_decrypt(
                outPtr,
                &plainLen,
                null,
                cipherPtr,
                (ulong)ciphertext.Length,
                aadP,
                (ulong)aad.Length,
                noncePtr,
                keyPtr);
        }

        // plainLen is not read; success depends only on the return code.
        return rc == 0;
    }

    internal static unsafe void BoxSeal(
        ReadOnlySpan<byte> plaintext,
        ReadOnlySpan<byte> publicKey,
        Span<byte> ciphertext)
    {
        EnsureInitialized();
        RequireBoxPublicKey(publicKey);
        // The ciphertext must be exactly the plaintext length + 48; for a 32-byte DEK that is 80
        // bytes.
        if (ciphertext.Length != plaintext.Length + CryptoBoxSealbytes)
            throw new ArgumentException("Sealed-box ciphertext must be plaintext length plus 48 bytes.", nameof(ciphertext));

        int rc;
        fixed (byte* plainPtr = &plaintext.GetPinnableReference())
        fixed (byte* pkPtr = &publicKey.GetPinnableReference())
        fixed (byte* outPtr = &ciphertext.GetPinnableReference())
        {
            var plainP = plaintext.Length == 0 ? null : plainPtr;
            rc = crypto_box_seal(outPtr, plainP, (ulong)plaintext.Length, pkPtr);
        }

        if (rc != 0)
            throw new CryptographicException("crypto_box_seal failed.");
    }

    internal static unsafe bool BoxSealOpen(
        ReadOnlySpan<byte> ciphertext,
        ReadOnlySpan<byte> publicKey,
        ReadOnlySpan<byte> secretKey,
        Span<byte> plaintext)
    {
        EnsureInitialized();
        RequireBoxPublicKey(publicKey);
        if (secretKey.Length != CryptoBoxSecretKeyBytes)
            throw new ArgumentException("X25519 secret key must be 32 bytes.", nameof(secretKey));
        // Input too short to hold the 48 sealed-box bytes counts as an authentication failure and
        // returns false. The plaintext length check after it throws.
        if (ciphertext.Length < CryptoBoxSealbytes)
            return false;
        if (plaintext.Length != ciphertext.Length - CryptoBoxSealbytes)
            throw new ArgumentException("Sealed-box plaintext must be ciphertext length minus 48 bytes.", nameof(plaintext));

        int rc;
        fixed (byte* cipherPtr = &ciphertext.GetPinnableReference())
        fixed (byte* pkPtr = &publicKey.GetPinnableReference())
        fixed (byte* skPtr = &secretKey.GetPinnableReference())
        fixed (byte* plainPtr = &plaintext.GetPinnableReference())
        {
            // When the sealed message is empty, the output pointer is null with nothing to write.
            var outP = plaintext.Length == 0 ? null : plainPtr;
            rc = crypto_box_seal_open(outP, cipherPtr, (ulong)ciphertext.Length, pkPtr, skPtr);
        }

        return rc == 0;
    }

    /// <summary>
    /// Derives a deterministic Ed25519 key pair from a 32-byte seed, giving a 32-byte public key
    /// and a 64-byte secret key.
    /// </summary>
    internal static unsafe void SignSeedKeypair(
        ReadOnlySpan<byte> seed,
        Span<byte> publicKey,
        Span<byte> secretKey)
    {
        EnsureInitialized();
        if (seed.Length != CryptoSignSeedBytes)
            throw new ArgumentException("Ed25519 seed must be 32 bytes.", nameof(seed));
        if (publicKey.Length != CryptoSignPublicKeyBytes)
            throw new ArgumentException("Ed25519 public key must be 32 bytes.", nameof(publicKey));
        if (secretKey.Length != CryptoSignSecretKeyBytes)
            throw new ArgumentException("Ed25519 secret key must be 64 bytes.", nameof(secretKey));

        int rc;
        fixed (byte* pkPtr = &publicKey.GetPinnableReference())
        fixed (byte* skPtr = &secretKey.GetPinnableReference())
        fixed (byte* seedPtr = &seed.GetPinnableReference())
        {
            rc = crypto_sign_seed_keypair(pkPtr, skPtr, seedPtr);
        }

        if (rc != 0)
            throw new CryptographicException("Ed25519 keypair generation failed.");
    }

    internal static unsafe void SignDetached(
        ReadOnlySpan<byte> secretKey,
        ReadOnlySpan<byte> message,
        Span<byte> signature)
    {
        EnsureInitialized();
        if (secretKey.Length != CryptoSignSecretKeyBytes)
            throw new ArgumentException("Ed25519 secret key must be 64 bytes.", nameof(secretKey));
        if (signature.Length != CryptoSignBytes)
            throw new ArgumentException("Ed25519 signature must be 64 bytes.", nameof(signature));

        ulong sigLen = 0;
        int rc;
        fixed (byte* sigPtr = &signature.GetPinnableReference())
        fixed (byte* msgPtr = &message.GetPinnableReference())
        fixed (byte* skPtr = &secretKey.GetPinnableReference())
        {
            var msgP = message.Length == 0 ? null : msgPtr;
            // sigLen is filled in by native code but not used, since the signature buffer is
            // already fixed at 64 bytes.
            rc = crypto_sign_detached(sigPtr, &sigLen, msgP, (ulong)message.Length, skPtr);
        }

        if (rc != 0)
            throw new CryptographicException("Ed25519 sign failed.");
    }

    internal static unsafe bool VerifyDetached(
        ReadOnlySpan<byte> publicKey,
        ReadOnlySpan<byte> message,
        ReadOnlySpan<byte> signature)
    {
        EnsureInitialized();
        if (publicKey.Length != CryptoSignPublicKeyBytes)
            throw new ArgumentException("Ed25519 public key must be 32 bytes.", nameof(publicKey));
        // A signature of the wrong length returns false, like a bad signature, while a
        // wrong-length public key throws.
        if (signature.Length != CryptoSignBytes)
            return false;

        int rc;
        fixed (byte* sigPtr = &signature.GetPinnableReference())
        fixed (byte* msgPtr = &message.GetPinnableReference())
        fixed (byte* pkPtr = &publicKey.GetPinnableReference())
        {
            var msgP = message.Length == 0 ? null : msgPtr;
            rc = crypto_sign_verify_detached(sigPtr, msgP, (ulong)message.Length, pkPtr);
        }

        return rc == 0;
    }

    /// <summary>
    /// Recovers the 32-byte seed from a 64-byte Ed25519 secret key, the reverse of SignSeedKeypair.
    /// </summary>
    internal static unsafe void SignSecretKeyToSeed(
        ReadOnlySpan<byte> secretKey,
        Span<byte> seed)
    {
        EnsureInitialized();
        if (secretKey.Length != CryptoSignSecretKeyBytes)
            throw new ArgumentException("Ed25519 secret key must be 64 bytes.", nameof(secretKey));
        if (seed.Length != CryptoSignSeedBytes)
            throw new ArgumentException("Ed25519 seed must be 32 bytes.", nameof(seed));

        int rc;
        fixed (byte* seedPtr = &seed.GetPinnableReference())
        fixed (byte* skPtr = &secretKey.GetPinnableReference())
        {
            rc = crypto_sign_ed25519_sk_to_seed(seedPtr, skPtr);
        }

        if (rc != 0)
            throw new CryptographicException("Ed25519 seed extraction failed.");
    }

    /// <summary>
    /// Computes the X25519 public key for a 32-byte secret scalar.
    /// </summary>
    internal static unsafe void ScalarmultBase(
        ReadOnlySpan<byte> secretKey,
        Span<byte> publicKey)
    {
        EnsureInitialized();
        if (secretKey.Length != CryptoScalarmultCurve25519ScalarBytes)
            throw new ArgumentException("X25519 secret key must be 32 bytes.", nameof(secretKey));
        if (publicKey.Length != CryptoScalarmultCurve25519Bytes)
            throw new ArgumentException("X25519 public key must be 32 bytes.", nameof(publicKey));

        int rc;
        fixed (byte* pkPtr = &publicKey.GetPinnableReference())
        fixed (byte* skPtr = &secretKey.GetPinnableReference())
        {
            rc = crypto_scalarmult_curve25519_base(pkPtr, skPtr);
        }

        if (rc != 0)
            throw new CryptographicException("X25519 public-key derivation failed.");
    }

    /// <summary>
    /// Computes a 32-byte X25519 shared secret from our secret key and a peer's public key.
    /// </summary>
    internal static unsafe void Scalarmult(
        ReadOnlySpan<byte> secretKey,
        ReadOnlySpan<byte> publicKey,
        Span<byte> shared)
    {
        EnsureInitialized();
        if (secretKey.Length != CryptoScalarmultCurve25519ScalarBytes)
            throw new ArgumentException("X25519 secret key must be 32 bytes.", nameof(secretKey));
        if (publicKey.Length != CryptoScalarmultCurve25519Bytes)
            throw new ArgumentException("X25519 public key must be 32 bytes.", nameof(publicKey));
        if (shared.Length != CryptoScalarmultCurve25519Bytes)
            throw new ArgumentException("X25519 shared secret must be 32 bytes.", nameof(shared));

        int rc;
        fixed (byte* qPtr = &shared.GetPinnableReference())
        fixed (byte* skPtr = &secretKey.GetPinnableReference())
        fixed (byte* pkPtr = &publicKey.GetPinnableReference())
        {
            rc = crypto_scalarmult_curve25519(qPtr, skPtr, pkPtr);
        }

        // libsodium returns nonzero when the result is all zero, which a low-order public key
        // produces, so that case throws.
        if (rc != 0)
            throw new CryptographicException("X25519 scalar multiplication failed.");
    }

    private static void RequireAeadKey(ReadOnlySpan<byte> key)
    {
        if (key.Length != CryptoAeadXChaCha20Poly1305IetfKeyBytes)
            throw new ArgumentException("AEAD key must be 32 bytes.", nameof(key));
    }

    private static void RequireBoxPublicKey(ReadOnlySpan<byte> publicKey)
    {
        if (publicKey.Length != CryptoBoxPublicKeyBytes)
            throw new ArgumentException("X25519 public key must be 32 bytes.", nameof(publicKey));
    }

    /// <summary>
    /// Resolve handles only the libsodium name; returning IntPtr.Zero for other names hands them
    /// back to the runtime's default probing.
    /// </summary>
    private static IntPtr Resolve(string libraryName, Assembly assembly, DllImportSearchPath? searchPath)
    {
        if (!string.Equals(libraryName, Library, StringComparison.Ordinal))
            return IntPtr.Zero;

        // The runtime's normal search, using the caller's search path, is tried before any
        // explicit path.
        if (NativeLibrary.TryLoad(libraryName, assembly, searchPath, out var handle))
            return handle;

        // The file name is chosen per OS: .dll on Windows, .dylib on Apple platforms, .so
        // otherwise.
        var fileName = OperatingSystem.IsWindows()
            ? "libsodium.dll"
            : OperatingSystem.IsMacOS() || OperatingSystem.IsIOS() || OperatingSystem.IsMacCatalyst()
                ? "libsodium.dylib"
                : "libsodium.so";
        var rid = RuntimeInformation.RuntimeIdentifier;
        var baseDir = AppContext.BaseDirectory;

        // Candidates are tried in order: the app base directory, the current runtime identifier's
        // native folder, then a fixed set of runtime identifier folders. The first existing file
        // that loads wins.
        string[] candidates =
        [
            Path.Combine(baseDir, fileName),
            Path.Combine(baseDir, "runtimes", rid, "native", fileName),
            Path.Combine(baseDir, "runtimes", "win-x64", "native", fileName),
            Path.Combine(baseDir, "runtimes", "win-arm64", "native", fileName),
            Path.Combine(baseDir, "runtimes", "linux-x64", "native", fileName),
            Path.Combine(baseDir, "runtimes", "osx-x64", "native", fileName),
            Path.Combine(baseDir, "runtimes", "osx-arm64", "native", fileName),
        ];

        foreach (var candidate in candidates)
        {
            if (!File.Exists(candidate))
                continue;
            if (NativeLibrary.TryLoad(candidate, out handle))
                return handle;
        }

        // If no candidate loads, returning zero leaves the failure to the runtime's default load,
        // which then raises the error.
        return IntPtr.Zero;
    }
}
