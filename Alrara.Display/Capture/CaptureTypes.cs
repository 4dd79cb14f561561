namespace Alrara.Display.Capture;

/// <summary>What to capture and how to encode it; DisplayModule fills it from the session's request.</summary>
public sealed class CaptureOptions
{
    /// <summary>GDI name of the monitor to capture (\\.\DISPLAYn).</summary>
    public string DeviceName { get; init; } = "";
    public int Width { get; init; }
    public int Height { get; init; }
    public int Fps { get; init; }
    public int BitrateKbps { get; init; }
    public bool Sharp { get; init; }
    /// <summary>Keep the monitor's aspect inside Width x Height (mirror mode).</summary>
    public bool Letterbox { get; init; }
    public bool DrawCursor { get; init; }
    public bool ForceSoftware { get; init; }
    public bool ForceWgc { get; init; }
}

/// <summary>One encoded access unit, already framed for the wire:
/// Payload = DisplayWire.VideoFramePayload(pts, Flags, access unit).</summary>
public sealed record EncodedFrame(byte[] Payload, int Flags, long EncodeMicros);

/// <summary>The capture pipeline's last full second.</summary>
public struct CaptureStats
{
    public double EncodeFps;
    public double EncodeMsAvg;
    /// <summary>Colour conversion before the encoder, per frame.</summary>
    public double ConvertMsAvg;
    public double Kbps;
    public string? EncoderName;
    /// <summary>Non-zero when a hardware encoder runs.</summary>
    public int Hardware;
}

public sealed class CaptureException(string message) : Exception(message);
