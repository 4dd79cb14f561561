/*
 * Defines the channel names, channel ids and message-type bytes for display streaming, and packs
 * and unpacks video frame payloads. A frame payload is an 8-byte big-endian presentation time in
 * microseconds, then one flag byte, then the access unit bytes. ParseVideoFrame reads back exactly
 * the layout VideoFramePayload writes.
 */
using System.Buffers.Binary;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Alrara.Display.Protocol;

public static class DisplayWire
{
    public const string Capability = "display";
    public const string VideoChannel = "display.video";
    public const string InputChannel = "display.input";
    public const string AudioChannel = "display.audio";
    public const byte VideoChannelId = 3;
    public const byte InputChannelId = 4;
    public const byte AudioChannelId = 5;

    public const byte Json = 1;
    public const byte VideoConfig = 0x10;
    public const byte VideoFrame = 0x11;
    public const byte AudioConfig = 0x12;
    public const byte AudioFrame = 0x13;

    public const byte Pointer = 0x20;
    public const byte Scroll = 0x21;

    public const int PointerPacketSize = 20;
    public const int ScrollPacketSize = 4;
    public const int FlagKeyframe = 0x01;
    public const int FlagQualityRefresh = 0x02;

    public static byte[] VideoFramePayload(long ptsMicros, int flags, ReadOnlySpan<byte> accessUnit)
    {
        byte[] payload = new byte[9 + accessUnit.Length];
        // The unchecked cast keeps the raw bits, so a negative time such as -1 is written as all
        // 0xFF bytes and parses back to -1.
        BinaryPrimitives.WriteUInt64BigEndian(payload, unchecked((ulong)ptsMicros));
        // Only the low byte of flags is stored; FlagKeyframe and FlagQualityRefresh together give
        // 3.
        payload[8] = (byte)flags;
        accessUnit.CopyTo(payload.AsSpan(9));
        return payload;
    }

    public static (long PtsMicros, int Flags, ReadOnlyMemory<byte> AccessUnit) ParseVideoFrame(
        ReadOnlyMemory<byte> payload)
    {
        // Nine bytes is the minimum; a payload of exactly nine bytes parses to an empty access
        // unit.
        if (payload.Length < 9)
        {
            throw new FormatException("video frame too short");
        }
        // The access unit is a slice of the incoming memory rather than a new array.
        return (unchecked((long)BinaryPrimitives.ReadUInt64BigEndian(payload.Span)),
            payload.Span[8], payload[9..]);
    }
}
