using System.Buffers.Binary;

namespace Alrara.Display.Protocol;

public enum PointerKind : byte { Touch, Pen, Mouse }

public enum PointerAction : byte { Down, Move, Up, Cancel, Hover, HoverExit }

[Flags]
public enum PointerButtons : byte { None = 0, Barrel = 1, Eraser = 2 }

/// <summary>
/// One pointer sample from the tablet (a <see cref="DisplayWire.Pointer"/> frame), 20 bytes,
/// multi-byte fields big-endian like the rest of DisplayWire:
/// <code>
///  0 u8   kind        0 touch, 1 pen, 2 mouse
///  1 u8   action      0 down, 1 move, 2 up, 3 cancel, 4 hover, 5 hover exit
///  2 u8   pointer id  the tablet's contact id (touch: one per finger)
///  3 u8   buttons     bit 0 barrel, bit 1 eraser
///  4 u16  x           picture pixels (the video frame's coordinate space)
///  6 u16  y
///  8 u16  pressure    0..1024 (Windows' pen/touch pressure range; 0 = not reported)
/// 10 i16  tilt x      degrees, -90..90
/// 12 i16  tilt y      degrees, -90..90
/// 14 u16  orientation degrees clockwise, 0..359 (pen rotation / touch contact orientation)
/// 16 u16  size        touch contact diameter in picture pixels (0 = not reported)
/// 18 u16  reserved    sent as 0
/// </code>
/// A longer payload is accepted (the extra bytes are ignored); a shorter one is rejected.
/// </summary>
public readonly record struct PointerEvent(PointerKind Kind, PointerAction Action, int PointerId,
    PointerButtons Buttons, int X, int Y, int Pressure, int TiltX, int TiltY, int Orientation, int Size)
{
    public static bool TryParse(ReadOnlySpan<byte> p, out PointerEvent e)
    {
        e = default;
        if (p.Length < DisplayWire.PointerPacketSize) return false;
        e = new PointerEvent((PointerKind)p[0], (PointerAction)p[1], p[2], (PointerButtons)p[3],
            BinaryPrimitives.ReadUInt16BigEndian(p[4..]), BinaryPrimitives.ReadUInt16BigEndian(p[6..]),
            BinaryPrimitives.ReadUInt16BigEndian(p[8..]),
            BinaryPrimitives.ReadInt16BigEndian(p[10..]), BinaryPrimitives.ReadInt16BigEndian(p[12..]),
            BinaryPrimitives.ReadUInt16BigEndian(p[14..]), BinaryPrimitives.ReadUInt16BigEndian(p[16..]));
        return true;
    }
}

/// <summary>
/// A scroll step (a <see cref="DisplayWire.Scroll"/> frame), 4 bytes: dx, dy as big-endian int16
/// in wheel units (120 = one notch, Windows' WHEEL_DELTA); positive dy scrolls up, positive dx
/// scrolls right.
/// </summary>
public readonly record struct ScrollEvent(int Dx, int Dy)
{
    public static bool TryParse(ReadOnlySpan<byte> p, out ScrollEvent e)
    {
        e = default;
        if (p.Length < DisplayWire.ScrollPacketSize) return false;
        e = new ScrollEvent(BinaryPrimitives.ReadInt16BigEndian(p), BinaryPrimitives.ReadInt16BigEndian(p[2..]));
        return true;
    }
}
