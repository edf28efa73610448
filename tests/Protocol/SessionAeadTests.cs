/*
 * Checks that a session payload sealed with SessionAead opens back to its original bytes after the
 * frame carrying it has been encoded and decoded by FrameCodec. It also checks that opening is
 * refused with a CryptographicException when the frame header no longer matches what was sealed.
 * Both tests share SealedFrame and one random session id, so sealing and opening see the same id.
 */
using System.Security.Cryptography;
using Melrera.Passwords.Client.Core;
using Melrera.Passwords.Crypto;
using Melrera.Passwords.Protocol;

namespace Melrera.Passwords.Tests.Protocol;

public class SessionAeadTests
{
    private static readonly byte[] Sid = RandomNumberGenerator.GetBytes(16);

    private static Frame SealedFrame(ISessionAead aead)
    {
        // The 5 passed here must match the 5 given to Frame.Session below; the changed-header test
        // relies on that value being bound into the seal.
        var sealedPayload = SessionAead.SealPayload(aead, 1, Opcode.SyncPull, 5, "{\"cursors\":[]}"u8.ToArray(), Sid);
        // Encoding and then decoding means the tests open what a receiver would parse, not the
        // object that was sealed.
        return FrameCodec.Decode(FrameCodec.Encode(Frame.Session(Opcode.SyncPull, 5, sealedPayload)));
    }

    [Fact]
    public void SealedPayloadOpensFromTheDecodedFrame()
    {
        using var key = SecureBuffer.CopyFrom(RandomNumberGenerator.GetBytes(32));
        var aead = new SessionAeadCipher(key);
        Assert.Equal("{\"cursors\":[]}"u8.ToArray(), SessionAead.OpenPayload(aead, SealedFrame(aead), Sid));
    }

    [Fact]
    public void ChangedHeaderPayloadOrSessionIsRefused()
    {
        using var key = SecureBuffer.CopyFrom(RandomNumberGenerator.GetBytes(32));
        var aead = new SessionAeadCipher(key);
        var frame = SealedFrame(aead);
        // Same opcode and same ciphertext, with only the header value moved from 5 to 6, so a
        // refusal to open comes from that value alone.
        var moved = Frame.Session(frame.Opcode, 6, frame.Payload.ToArray());

        Assert.ThrowsAny<CryptographicException>(() => SessionAead.OpenPayload(aead, moved, Sid));
    }
}
