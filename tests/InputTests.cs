/*
 * Tests for decoding remote input: fixed-size big-endian pointer and scroll packets, JSON key
 * commands turned into virtual-key codes, and mapping of picture coordinates to desktop pixels and
 * to the 0..65535 absolute range. Each test builds its input inline, calls a static parser or a
 * CoordinateMapper, and checks exact values along with the rejection of short or malformed input.
 * The only shared state is the read-only pen packet.
 */
using System.Text.Json;
using Alrara.Display.Input;
using Alrara.Display.Protocol;
using Xunit;

namespace Alrara.Tests;

public class InputTests
{
    /// <summary>
    /// Twenty bytes in all, counting the two trailing zeros. Multi-byte fields are big-endian, so
    /// 0xFFE2 read as a signed 16-bit value is -30.
    /// </summary>
    private static readonly byte[] PenPacket =
    [
        1, 0, 7, 3,                 // pen, down, id 7, barrel|eraser
        0x03, 0xE8, 0x01, 0xF4,     // x 1000, y 500
        0x04, 0x00,                 // pressure 1024
        0xFF, 0xE2, 0x00, 0x2D,     // tilt -30, 45
        0x01, 0x0E, 0x00, 0x10,     // orientation 270, size 16
        0, 0,
    ];

    [Fact]
    public void PointerEvent_ReadsTheBigEndianLayout_AndRejectsShort()
    {
        Assert.True(PointerEvent.TryParse(PenPacket, out var e));
        Assert.Equal(new PointerEvent(PointerKind.Pen, PointerAction.Down, 7, PointerButtons.Barrel | PointerButtons.Eraser,
            1000, 500, 1024, -30, 45, 270, 16), e);
        // Dropping the last byte leaves 19 bytes, and TryParse must then report failure rather
        // than read past the end.
        Assert.False(PointerEvent.TryParse(PenPacket[..^1], out _));
    }

    [Fact]
    public void ScrollEvent_ReadsSignedDeltas_AndRejectsShort()
    {
        // Each delta is a signed big-endian 16-bit value: 0xFF88 is -120 and 0x0078 is 120.
        Assert.True(ScrollEvent.TryParse(new byte[] { 0xFF, 0x88, 0x00, 0x78 }, out var s));
        Assert.Equal(new ScrollEvent(-120, 120), s);
        // Three bytes cannot hold two 16-bit deltas.
        Assert.False(ScrollEvent.TryParse(new byte[] { 0, 1, 2 }, out _));
    }

    /// <summary>
    /// A null result means the message was rejected. The test data below relies on that.
    /// </summary>
    private static KeyCommand? Key(string json) => KeyCommand.Parse(JsonDocument.Parse(json).RootElement);

    [Fact]
    public void KeyCommand_ParsesEachKind()
    {
        var chord = Assert.IsType<KeyCommand.Chord>(Key("""{"t":"key","keys":["ctrl","Shift","z"]}"""));
        // Key names match regardless of case ("Shift" gives 0x10), and the chord keeps its order:
        // ctrl 0x11, shift 0x10, z 0x5A.
        Assert.Equal([0x11, 0x10, 0x5A], chord.Keys.Select(k => (int)k.Vk));
        Assert.Equal(new KeyNames.KeyInfo(0x5B, true), Assert.IsType<KeyCommand.Down>(Key("""{"t":"keydown","key":"win"}""")).Key);
        Assert.Equal(new KeyNames.KeyInfo(0x37), Assert.IsType<KeyCommand.Up>(Key("""{"t":"keyup","key":"7"}""")).Key);
        Assert.Equal("héllo", Assert.IsType<KeyCommand.Text>(Key("""{"t":"text","text":"héllo"}""")).Value);
        // An oversized text is cut to 4000 characters instead of being rejected.
        Assert.Equal(4000, Assert.IsType<KeyCommand.Text>(Key($$"""{"t":"text","text":"{{new string('a', 5000)}}"}""")).Value.Length);
    }

    /// <summary>
    /// The cases are an unknown key name, a seven-key chord (three keys pass above), an empty chord
    /// and an unknown "t" kind. Each must parse to null.
    /// </summary>
    [Theory]
    [InlineData("""{"t":"key","keys":["ctrl","nosuchkey"]}""")]
    [InlineData("""{"t":"key","keys":["a","b","c","d","e","f","g"]}""")]
    [InlineData("""{"t":"key","keys":[]}""")]
    [InlineData("""{"t":"macro","keys":["a"]}""")]
    public void KeyCommand_RejectsBadMessages(string json) => Assert.Null(Key(json));

    [Fact]
    public void CoordinateMapper_LetterboxClampsThePadding()
    {
        // 1920x1080 in a 1000x1000 picture: content 1000x562 at top 218.
        var m = new CoordinateMapper(1000, 1000, new PixelRect(0, 0, 1920, 1080), letterbox: true);
        Assert.Equal(new PixelRect(0, 218, 1000, 562), m.Content);
        // The content's top-left corner maps to the desktop origin.
        Assert.Equal((0, 0), m.ToDesktop(0, 218));
        // x 500 is half of the 1000-wide content, so 1920 / 2 = 960. y 10 lies in the padding
        // above the content and clamps to row 0.
        Assert.Equal((960, 0), m.ToDesktop(500, 10));          // top padding -> top edge
        // Points below the content clamp to the last pixel, 1079, not to the height 1080.
        Assert.Equal((1919, 1079), m.ToDesktop(999, 990));     // bottom padding -> last row
    }

    [Fact]
    public void CoordinateMapper_StretchCoversAnOffsetMonitor()
    {
        // The virtual monitor left of the primary, at half the picture's resolution.
        var m = new CoordinateMapper(2048, 1536, new PixelRect(-1024, 0, 1024, 768), letterbox: false);
        Assert.Equal(new PixelRect(0, 0, 2048, 1536), m.Content);
        Assert.Equal((-1024, 0), m.ToDesktop(0, 0));
        // 1024 / 2 = 512, and -1024 + 512 = -512. Likewise 768 / 2 = 384.
        Assert.Equal((-512, 384), m.ToDesktop(1024, 768));
        // 2047 / 2 = 1023.5 lands on the monitor's last column, -1024 + 1023 = -1, just left of
        // the primary's origin.
        Assert.Equal((-1, 767), m.ToDesktop(2047, 1535));
    }

    [Fact]
    public void ToAbsoluteVirtualDesk_SpansTheWholeVirtualScreen()
    {
        var vs = new PixelRect(-1920, 0, 3840, 1080);
        Assert.Equal((0, 0), CoordinateMapper.ToAbsoluteVirtualDesk(-1920, 0, vs));
        // The last pixel of the virtual screen, not its width, maps to the top of the 0..65535
        // range.
        Assert.Equal((65535, 65535), CoordinateMapper.ToAbsoluteVirtualDesk(1919, 1079, vs));
        Assert.Equal((65535, 0), CoordinateMapper.ToAbsoluteVirtualDesk(5000, -10, vs));   // off-screen clamps
    }
}
