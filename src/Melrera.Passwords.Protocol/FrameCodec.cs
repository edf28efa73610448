/*
 * Converts Frame objects to and from the wire layout. Encode checks payload size and opcode, may
 * override the AppAead flag bit, then writes the header through WriteHeader and appends a copy of
 * the payload. Decode reverses this, checking version, length and opcode before copying the
 * payload into a new array.
 */
using System;
using System.Buffers.Binary;

namespace Melrera.Passwords.Protocol;

public static class FrameCodec
{
    public const int HeaderSize = 12;
    /// <summary>
    /// Both Encode and Decode reject payloads above 1,048,576 bytes with a TOO_LARGE
    /// ProtocolException.
    /// </summary>
    public const int MaxPayloadBytes = 1 * 1024 * 1024;   // 1 MiB (v1)

    public static byte[] Encode(Frame frame, bool? appAead = null)
    {
        ArgumentNullException.ThrowIfNull(frame);
        ArgumentNullException.ThrowIfNull(frame.Payload);
        if (frame.Payload.Length > MaxPayloadBytes)
            throw new ProtocolException("TOO_LARGE",
                $"payload length {frame.Payload.Length} exceeds {MaxPayloadBytes} bytes.");
        if (!OpcodeCatalog.IsKnown(frame.Opcode))
            throw new ProtocolException("PROTO", $"unknown opcode 0x{(ushort)frame.Opcode:X4}.");

        // A null appAead keeps frame.Flags as given; true sets the AppAead bit, false clears it,
        // and every other flag bit passes through unchanged in all three cases.
        byte effectiveFlags = frame.Flags;
        if (appAead is true)  effectiveFlags |= FrameFlags.AppAead;
        else if (appAead is false) effectiveFlags &= unchecked((byte)~FrameFlags.AppAead);

        // An empty payload yields exactly 12 bytes.
        var buf = new byte[HeaderSize + frame.Payload.Length];
        WriteHeader(buf, frame.ProtoVersion, effectiveFlags, frame.Opcode, frame.Seq, frame.Payload.Length);
        frame.Payload.CopyTo(buf.AsSpan(HeaderSize));
        return buf;
    }

    /// <summary>The 12-byte header as sent: proto, flags, opcode, seq and payload length.</summary>
    internal static void WriteHeader(Span<byte> buf, byte proto, byte flags, Opcode opcode, uint seq, int payloadLength)
    {
        // buf must hold at least 12 bytes; offsets 0, 1, 2, 4 and 8 match those Decode reads back.
        buf[0] = proto;
        buf[1] = flags;
        BinaryPrimitives.WriteUInt16LittleEndian(buf[2..], (ushort)opcode);
        BinaryPrimitives.WriteUInt32LittleEndian(buf[4..], seq);
        BinaryPrimitives.WriteUInt32LittleEndian(buf[8..], (uint)payloadLength);
    }

    // Throws ProtocolException on malformed, truncated or unknown input.
    public static Frame Decode(ReadOnlySpan<byte> buffer)
    {
        if (buffer.Length < HeaderSize)
            throw new ProtocolException("PROTO", "truncated frame header.");

        byte proto = buffer[0];
        byte flags = buffer[1];
        ushort op = BinaryPrimitives.ReadUInt16LittleEndian(buffer.Slice(2, 2));
        uint seq = BinaryPrimitives.ReadUInt32LittleEndian(buffer.Slice(4, 4));
        uint len = BinaryPrimitives.ReadUInt32LittleEndian(buffer.Slice(8, 4));

        if (proto != ProtocolConstants.Version)
            throw new ProtocolException("PROTO", $"unsupported proto {proto}.");
        // The limit is checked before the (int)len casts below, so a header length such as
        // 0xFFFFFFFF is rejected instead of becoming negative.
        if (len > MaxPayloadBytes)
            throw new ProtocolException("TOO_LARGE",
                $"payload length {len} exceeds {MaxPayloadBytes} bytes.");
        if (!OpcodeCatalog.IsKnown(op))
            throw new ProtocolException("PROTO", $"unknown opcode 0x{op:X4}.");

        int expectedTotal = HeaderSize + (int)len;
        // Bytes past 12 + len are ignored, so for a buffer holding several frames only the first
        // is decoded; a caller can advance by 12 + Payload.Length.
        if (buffer.Length < expectedTotal)
            throw new ProtocolException("PROTO", "truncated frame payload.");

        // Flags are passed through unchecked.
        return new Frame
        {
            ProtoVersion = proto,
            Flags = flags,
            Opcode = (Opcode)op,
            Seq = seq,
            Payload = buffer.Slice(HeaderSize, (int)len).ToArray(),
        };
    }
}
