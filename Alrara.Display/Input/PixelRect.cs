/*
 * Integer pixel rectangle whose Right and Bottom edges are exclusive, as Contains and the mapper's
 * clamping both assume.
 */
namespace Alrara.Display.Input;

/// <summary>
/// An integer rectangle in pixels.
/// </summary>
public readonly record struct PixelRect(int Left, int Top, int Width, int Height)
{
    public int Right => Left + Width;
    public int Bottom => Top + Height;
    public bool IsEmpty => Width <= 0 || Height <= 0;

    public bool Contains(int x, int y) => x >= Left && x < Right && y >= Top && y < Bottom;

    /// <summary>
    /// Reversed edges give a negative size, which IsEmpty reports.
    /// </summary>
    public static PixelRect FromLtrb(int l, int t, int r, int b) => new(l, t, r - l, b - t);

    public override string ToString() => $"{Width}x{Height}@{Left},{Top}";
}
