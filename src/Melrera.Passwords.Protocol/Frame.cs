using System;
using System.Buffers.Binary;

namespace Melrera.Passwords.Protocol;

// 12-byte header + payload:
//   byte  protoVersion   (1 = v1)
//   byte  flags          (bit0 = appAead present)
//   u16   opcode         (LE)
//   u32   seq            (LE)
//   u32   payloadLength  (LE; max 1 MiB v1)
//   bytes payload
public sealed class Frame
{
    /// <summary>
    /// Defaults to 1, the only version Decode accepts.
    /// </summary>
    public byte ProtoVersion { get; init; } = ProtocolConstants.Version;
    public byte Flags { get; init; }
    public Opcode Opcode { get; init; }
    public uint Seq { get; init; }
    /// <summary>
    /// Never null by default, since Encode throws on a null payload.
    /// </summary>
    public byte[] Payload { get; init; } = Array.Empty<byte>();

    /// <summary>
    /// Only bit 0 is read here; the other flag bits are carried through as they stand.
    /// </summary>
    public bool HasAppAead => (Flags & FrameFlags.AppAead) != 0;

    // Helper: build a handshake (pre-Kx) frame with flags=0.
    public static Frame Handshake(Opcode opcode, byte[] payload) => new()
    {
        ProtoVersion = ProtocolConstants.Version,
        Flags = 0x00,
        Opcode = opcode,
        Seq = 0,
        Payload = payload,
    };

    // Helper: application frame (post-Kx); flags.appAead=1 tells peer the payload
    // is AEAD-ciphertext. The codec itself does NOT decrypt.
    public static Frame Session(Opcode opcode, uint seq, byte[] payload) => new()
    {
        ProtoVersion = ProtocolConstants.Version,
        Flags = FrameFlags.AppAead,
        Opcode = opcode,
        Seq = seq,
        Payload = payload,
    };
}
