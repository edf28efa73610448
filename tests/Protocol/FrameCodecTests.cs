/*
 * Tests the binary frame format: a fixed header of HeaderSize bytes carrying protocol version,
 * opcode, sequence number and payload length, followed by the payload. Decode refuses short,
 * inconsistent, unknown or oversized input with a ProtocolException code. Encode also refuses an
 * opcode it does not know.
 */
using Melrera.Passwords.Protocol;

namespace Melrera.Passwords.Tests.Protocol;

public class FrameCodecTests
{
    [Fact]
    public void EncodeThenDecodeKeepsTheFrame()
    {
        var bytes = FrameCodec.Encode(Frame.Session(Opcode.SyncPush, 7, [1, 2, 3]));
        Assert.Equal(FrameCodec.HeaderSize + 3, bytes.Length);

        var frame = FrameCodec.Decode(bytes);
        Assert.Equal(Opcode.SyncPush, frame.Opcode);
        Assert.Equal(7u, frame.Seq);
        // Session frames carry the app-AEAD flag, and Decode restores it from the header.
        Assert.True(frame.HasAppAead);
        Assert.Equal(new byte[] { 1, 2, 3 }, frame.Payload);
    }

    /// <summary>
    /// The first row is 11 bytes, one short of the 12-byte frames in the other rows. In the last
    /// row the length bytes 01 00 10 00, read little-endian, give 0x00100001, one byte past 1 MiB,
    /// which yields TOO_LARGE instead of PROTO.
    /// </summary>
    [Theory]
    [InlineData("01-01-21-00-07-00-00-00-03-00-00", "PROTO")]          // header cut short
    [InlineData("01-01-21-00-07-00-00-00-03-00-00-00-01-02", "PROTO")] // payload shorter than its length
    [InlineData("01-00-FF-7F-00-00-00-00-00-00-00-00", "PROTO")]       // unknown opcode
    [InlineData("02-00-01-00-00-00-00-00-00-00-00-00", "PROTO")]       // unsupported proto version
    [InlineData("01-00-01-00-00-00-00-00-01-00-10-00", "TOO_LARGE")]   // length over 1 MiB
    public void DecodeRefusesMalformedFrames(string hex, string code)
    {
        var bytes = Convert.FromHexString(hex.Replace("-", ""));
        var ex = Assert.Throws<ProtocolException>(() => FrameCodec.Decode(bytes));
        Assert.Equal(code, ex.Code);
    }

    [Fact]
    public void EncodeRefusesAnUnknownOpcode()
    {
        var ex = Assert.Throws<ProtocolException>(() => FrameCodec.Encode(Frame.Handshake((Opcode)0x7FFF, [])));
        Assert.Equal("PROTO", ex.Code);
    }
}
