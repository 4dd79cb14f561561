/*
 * Counts and logs pointer, scroll and key input instead of injecting it, while still mapping each
 * pointer position to desktop pixels through CoordinateMapper. PointerFlags separately turns
 * pointer actions and buttons into flag words as pure functions.
 */
namespace Alrara.Display.Input;

using System;
using Alrara.Display.Protocol;

/// <summary>
/// Drives every decision through <see cref="CoordinateMapper"/> and records what <i>would</i> have
/// been synthesised, rather than doing it.
/// </summary>
public sealed class RecordingInputSink : IInputSink
{
    /// <summary>
    /// Counters use Interlocked so concurrent calls keep exact counts; LastPointer and LastDesktop
    /// just hold the most recent write.
    /// </summary>
    public int Pointers, Scrolls, KeyCommands;
    public PointerEvent? LastPointer;
    public (int x, int y) LastDesktop;
    public event Action<string>? Logged;

    public void Pointer(in PointerEvent e, CoordinateMapper map, int maxContacts)
    {
        Interlocked.Increment(ref Pointers);
        LastPointer = e;
        // Padding points come out clamped to the monitor edge; maxContacts goes unused here.
        LastDesktop = map.ToDesktop(e.X, e.Y);
        Logged?.Invoke($"pointer {e.Kind} {e.Action} id{e.PointerId} ({e.X},{e.Y}) -> ({LastDesktop.x},{LastDesktop.y}) p{e.Pressure}");
    }

    public void Scroll(in ScrollEvent e)
    {
        Interlocked.Increment(ref Scrolls);
        Logged?.Invoke($"scroll {e.Dx},{e.Dy}");
    }

    public void Keys(KeyCommand cmd)
    {
        Interlocked.Increment(ref KeyCommands);
        Logged?.Invoke("keys " + cmd.GetType().Name);
    }

    /// <summary>
    /// Nothing to release, since nothing was injected.
    /// </summary>
    public void ReleaseAll() { }
    public void Dispose() { }
}

/// <summary>
/// The pen/touch flag translation, pulled out so it's a pure function.
/// </summary>
public static class PointerFlags
{
    const uint InRange = 0x00000002, InContact = 0x00000004, FirstButton = 0x00000010,
        Canceled = 0x00008000, FlagDown = 0x00010000, FlagUpdate = 0x00020000, FlagUp = 0x00040000;

    /// <summary>
    /// Pen flags form a separate small bit set from the pointer flags above.
    /// </summary>
    const uint PenBarrel = 0x1, PenInverted = 0x2, PenEraser = 0x4;

    /// <summary>
    /// An unchanged contact is always an in-contact update whatever the action; the changed one
    /// loses InRange and InContact on Up, and Cancel adds Canceled to that.
    /// </summary>
    public static uint ForTouch(PointerAction a, bool isChangedContact) => !isChangedContact
        ? FlagUpdate | InRange | InContact
        : a switch
        {
            PointerAction.Down => FlagDown | InRange | InContact,
            PointerAction.Move => FlagUpdate | InRange | InContact,
            PointerAction.Up => FlagUp,
            PointerAction.Cancel => FlagUp | Canceled,
            _ => FlagUpdate | InRange,
        };

    /// <summary>
    /// Move sets InContact and FirstButton only if the pen was already touching; Up keeps InRange,
    /// HoverExit clears it.
    /// </summary>
    public static uint ForPen(PointerAction a, bool wasInContact) => a switch
    {
        // In range and in contact map to different flags.
        PointerAction.Down => FlagDown | InRange | InContact | FirstButton,
        PointerAction.Move => wasInContact ? FlagUpdate | InRange | InContact | FirstButton : FlagUpdate | InRange,
        PointerAction.Up => FlagUp | InRange,
        PointerAction.Hover => FlagUpdate | InRange,
        PointerAction.HoverExit => FlagUpdate,
        PointerAction.Cancel => FlagUp | Canceled,
        _ => FlagUpdate,
    };

    /// <summary>Barrel button → barrel flag; eraser → inverted and eraser flags.</summary>
    public static uint PenFlags(PointerButtons b) =>
        (b.HasFlag(PointerButtons.Barrel) ? PenBarrel : 0) |
        (b.HasFlag(PointerButtons.Eraser) ? PenInverted | PenEraser : 0);
}
