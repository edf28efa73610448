using System.Security.Cryptography;
using Melrera.Passwords.Crypto;
using Melrera.Passwords.Protocol;

namespace Melrera.Passwords.Tests.Protocol;

public class SessionAeadTests
{
    // The session AEAD over the crypto part's envelope, as the client wires it.
    private sealed class EnvelopeAead(SecureBuffer key) : ISessionAead
    {
        public byte[] Seal(ReadOnlySpan<byte> plaintext, ReadOnlySpan<byte> aad) => CipherEnvelope.Seal(key, plaintext, aad)[2..];

        public byte[] Open(ReadOnlySpan<byte> payload, ReadOnlySpan<byte> aad)
        {
            using var opened = CipherEnvelope.Open(key, [0x01, 0x01, .. payload], aad);
            return opened.ReadOnlySpan.ToArray();
        }
    }

    private static readonly byte[] Sid = RandomNumberGenerator.GetBytes(16);

    private static Frame SealedFrame(EnvelopeAead aead)
    {
        var sealedPayload = SessionAead.SealPayload(aead, 1, Opcode.SyncPull, 5, "{\"cursors\":[]}"u8.ToArray(), Sid);
        return FrameCodec.Decode(FrameCodec.Encode(Frame.Session(Opcode.SyncPull, 5, sealedPayload)));
    }

    [Fact]
    public void SealedPayloadOpensFromTheDecodedFrame()
    {
        using var key = SecureBuffer.CopyFrom(RandomNumberGenerator.GetBytes(32));
        var aead = new EnvelopeAead(key);
        Assert.Equal("{\"cursors\":[]}"u8.ToArray(), SessionAead.OpenPayload(aead, SealedFrame(aead), Sid));
    }

    [Theory]
    [InlineData("seq")]
    [InlineData("opcode")]
    [InlineData("payload")]
    [InlineData("session")]
    public void ChangedHeaderPayloadOrSessionIsRefused(string change)
    {
        using var key = SecureBuffer.CopyFrom(RandomNumberGenerator.GetBytes(32));
        var aead = new EnvelopeAead(key);
        var frame = SealedFrame(aead);
        var payload = frame.Payload.ToArray();
        if (change == "payload") payload[^1] ^= 1;
        var altered = Frame.Session(change == "opcode" ? Opcode.SyncPush : frame.Opcode, change == "seq" ? 6u : frame.Seq, payload);
        var sid = change == "session" ? RandomNumberGenerator.GetBytes(16) : Sid;

        Assert.ThrowsAny<CryptographicException>(() => SessionAead.OpenPayload(aead, altered, sid));
    }
}
