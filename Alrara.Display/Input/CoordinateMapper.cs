namespace Alrara.Display.Input;

using System;
using Alrara.Display.Protocol;

/// <summary>
/// Maps the picture's pixel space onto a desktop monitor rectangle.
///
/// With a letterboxed monitor the picture is not the whole frame, so every pen or tablet coordinate
/// goes through the actual content rectangle; a point inside the padding clamps to the monitor edge.
/// </summary>
public sealed class CoordinateMapper
{
    public int PictureWidth { get; }
    public int PictureHeight { get; }
    public PixelRect Monitor { get; }          // the desktop rectangle being mapped onto
    public bool Letterbox { get; }
    public double Scale { get; } = 1;
    public PixelRect Content { get; }          // where the picture actually sits inside the frame

    public CoordinateMapper(int pictureWidth, int pictureHeight, PixelRect monitor, bool letterbox)
    {
        // Clamping to 1 keeps the stretch-fit content non-empty and the divisions below finite.
        PictureWidth = Math.Max(1, pictureWidth);
        PictureHeight = Math.Max(1, pictureHeight);
        Monitor = monitor;
        Letterbox = letterbox;

        if (letterbox && !monitor.IsEmpty)
        {
            // The smaller ratio keeps the whole monitor visible. A 1920x1080 monitor in a
            // 1000x1000 picture gives scale 0.5208 and content 1000x562.
            Scale = Math.Min((double)PictureWidth / monitor.Width, (double)PictureHeight / monitor.Height);
            int w = ((int)(monitor.Width * Scale + 0.5)) & ~1;   // rounded down to even
            int h = ((int)(monitor.Height * Scale + 0.5)) & ~1;
            // Offsets are forced even too; the 1000x562 case gives top offset 218 and left 0.
            Content = new PixelRect((PictureWidth - w) / 2 & ~1, (PictureHeight - h) / 2 & ~1, w, h);
        }
        else
        {
            // Stretch fit: the whole picture is the desktop, no padding anywhere.
            Content = new PixelRect(0, 0, PictureWidth, PictureHeight);
        }
    }

    /// <summary>
    /// Picture pixel → desktop pixel. A point that lands on the padding clamps to the nearest edge of
    /// the monitor rather than going off-screen.
    /// </summary>
    public (int x, int y) ToDesktop(int px, int py)
    {
        // An empty monitor has no pixel to land on, so every point goes to the origin.
        if (Monitor.IsEmpty) return (0, 0);
        // Adding 0.5 samples the pixel centre; Content size is floored at 1 so a zero-sized
        // rectangle cannot divide by zero.
        double u = (px - Content.Left + 0.5) / Math.Max(1, Content.Width);
        double v = (py - Content.Top + 0.5) / Math.Max(1, Content.Height);
        int x = Monitor.Left + (int)Math.Floor(u * Monitor.Width);
        int y = Monitor.Top + (int)Math.Floor(v * Monitor.Height);
        // Clamping to Right - 1 and Bottom - 1 keeps padding points on the last real pixel, never
        // one past it.
        return (Math.Clamp(x, Monitor.Left, Monitor.Right - 1),
                Math.Clamp(y, Monitor.Top, Monitor.Bottom - 1));
    }

    /// <summary>
    /// Desktop pixel → the 0..65535 absolute range that MOUSEEVENTF_VIRTUALDESK expects. The (-1)
    /// divisor maps the first and last pixel onto 0 and 65535, so both stay reachable.
    /// </summary>
    public static (int x, int y) ToAbsoluteVirtualDesk(int desktopX, int desktopY, PixelRect virtualScreen)
    {
        // A width of at least 2 keeps the (w - 1) divisor non-zero.
        int w = Math.Max(2, virtualScreen.Width);
        int h = Math.Max(2, virtualScreen.Height);
        // With width 1920, pixel 0 maps to 0 and pixel 1919 to 65535.
        int x = (int)Math.Round((desktopX - virtualScreen.Left) * 65535.0 / (w - 1));
        int y = (int)Math.Round((desktopY - virtualScreen.Top) * 65535.0 / (h - 1));
        return (Math.Clamp(x, 0, 65535), Math.Clamp(y, 0, 65535));
    }
}
