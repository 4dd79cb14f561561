using System.Text.Json;

namespace Alrara.Display.Protocol;

/// <summary>
/// What the tablet asked for in display.start / display.set. A missing or bad field keeps the
/// current value (or the default).
/// </summary>
public sealed record DisplayRequest
{
    public string? Session { get; init; }
    public DisplayMode Mode { get; init; } = DisplayMode.Extend;
    public int Width { get; init; } = 1920;
    public int Height { get; init; } = 1080;
    public int Hz { get; init; } = 60;
    public DisplayQuality Quality { get; init; } = DisplayQuality.Balanced;
    public DisplaySide Side { get; init; } = DisplaySide.Right;
    /// <summary>The tablet's pixel density; 96 is Windows' 100% scale.</summary>
    public int Dpi { get; init; } = 96;
    public bool Audio { get; init; }
    public int MaxContacts { get; init; } = 10;
    /// <summary>The tablet's bitrateKbps, when it sent one; otherwise the rate comes from the picture.</summary>
    public int? RequestedKbps { get; init; }

    public string ModeName => Mode == DisplayMode.Mirror ? "mirror" : "extend";
    public string SideName => Side switch { DisplaySide.Left => "left", DisplaySide.Above => "above", _ => "right" };

    /// <summary>
    /// A requested rate wins; otherwise bits per pixel per frame (0.07 balanced, 0.12 sharp), so
    /// 1920x1080@60 balanced is about 8.7 Mbps. Wi-Fi is capped lower than USB, which has the
    /// bandwidth to spare.
    /// </summary>
    public int BitrateKbps(bool usb)
    {
        int cap = usb ? 100_000 : 30_000;
        if (RequestedKbps is int k) return Math.Clamp(k, 500, cap);
        double bpp = Quality == DisplayQuality.Sharp ? 0.12 : 0.07;
        return (int)Math.Clamp((double)Width * Height * Hz * bpp / 1000, 2_000, cap);
    }

    public static DisplayRequest Parse(JsonElement m, DisplayRequest? current = null)
    {
        var r = current ?? new DisplayRequest();
        if (Get(m, "session", JsonValueKind.String) is { } s) r = r with { Session = s.GetString() };
        switch (Get(m, "mode", JsonValueKind.String)?.GetString())
        {
            case "extend": r = r with { Mode = DisplayMode.Extend }; break;
            case "mirror": r = r with { Mode = DisplayMode.Mirror }; break;
        }
        switch (Get(m, "side", JsonValueKind.String)?.GetString())
        {
            case "right": r = r with { Side = DisplaySide.Right }; break;
            case "left": r = r with { Side = DisplaySide.Left }; break;
            case "above": r = r with { Side = DisplaySide.Above }; break;
        }
        switch (Get(m, "quality", JsonValueKind.String)?.GetString())
        {
            case "balanced": r = r with { Quality = DisplayQuality.Balanced }; break;
            case "sharp": r = r with { Quality = DisplayQuality.Sharp }; break;
        }
        if (Get(m, "size", JsonValueKind.Array) is { } size && size.GetArrayLength() == 2
            && size[0].ValueKind == JsonValueKind.Number && size[0].TryGetInt32(out int w)
            && size[1].ValueKind == JsonValueKind.Number && size[1].TryGetInt32(out int h))
            r = r with { Width = w, Height = h };
        if (Int(m, "hz") is int hz) r = r with { Hz = hz };
        if (Int(m, "dpi") is int dpi && dpi > 0) r = r with { Dpi = dpi };
        if (Int(m, "maxContacts") is int mc && mc > 0) r = r with { MaxContacts = mc };
        if (Int(m, "bitrateKbps") is int kbps && kbps > 0) r = r with { RequestedKbps = kbps };
        if (m.TryGetProperty("audio", out var a) && a.ValueKind is JsonValueKind.True or JsonValueKind.False)
            r = r with { Audio = a.GetBoolean() };
        return r;
    }

    private static JsonElement? Get(JsonElement m, string name, JsonValueKind kind) =>
        m.TryGetProperty(name, out var v) && v.ValueKind == kind ? v : null;

    private static int? Int(JsonElement m, string name) =>
        Get(m, name, JsonValueKind.Number) is { } v && v.TryGetInt32(out int i) ? i : null;
}
