using System.Runtime.InteropServices;

namespace Alrara.Display.Input;

/// <summary>user32 input interop: SendInput for mouse and keyboard, touch injection and the
/// synthetic pointer device for pen. Layouts follow winuser.h (x86 and x64 alike).</summary>
public static class Win32Input
{
    /// <summary>
    /// Field order and int widths match the native struct, so arrays of these marshal without
    /// conversion.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)] public struct RECT { public int left, top, right, bottom; }
    [StructLayout(LayoutKind.Sequential)] public struct POINT { public int x, y; }

    public const uint INPUT_MOUSE = 0, INPUT_KEYBOARD = 1;
    /// <summary>
    /// With ABSOLUTE, dx and dy are normalized to 0..65535; adding VIRTUALDESK maps that range over
    /// the whole virtual screen rather than the primary monitor.
    /// </summary>
    public const uint MOUSEEVENTF_MOVE = 0x1, MOUSEEVENTF_LEFTDOWN = 0x2, MOUSEEVENTF_LEFTUP = 0x4,
        MOUSEEVENTF_RIGHTDOWN = 0x8, MOUSEEVENTF_RIGHTUP = 0x10, MOUSEEVENTF_WHEEL = 0x800,
        MOUSEEVENTF_HWHEEL = 0x1000, MOUSEEVENTF_VIRTUALDESK = 0x4000, MOUSEEVENTF_ABSOLUTE = 0x8000;
    public const uint KEYEVENTF_EXTENDEDKEY = 0x1, KEYEVENTF_KEYUP = 0x2, KEYEVENTF_UNICODE = 0x4;

    [StructLayout(LayoutKind.Sequential)]
    public struct MOUSEINPUT { public int dx, dy; public uint mouseData, dwFlags, time; public nint dwExtraInfo; }
    [StructLayout(LayoutKind.Sequential)]
    public struct KEYBDINPUT { public ushort wVk, wScan; public uint dwFlags, time; public nint dwExtraInfo; }
    /// <summary>
    /// MOUSEINPUT is the larger member, so it fixes the union's size and so the INPUT size that
    /// SendInput checks its size argument against.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    public struct InputUnion { [FieldOffset(0)] public MOUSEINPUT mi; [FieldOffset(0)] public KEYBDINPUT ki; }
    [StructLayout(LayoutKind.Sequential)]
    public struct INPUT { public uint type; public InputUnion u; }

    public const uint PT_TOUCH = 2, PT_PEN = 3;
    public const uint TOUCH_FEEDBACK_DEFAULT = 1, POINTER_FEEDBACK_DEFAULT = 1;
    public const uint TOUCH_MASK_CONTACTAREA = 1, TOUCH_MASK_ORIENTATION = 2, TOUCH_MASK_PRESSURE = 4;
    public const uint PEN_MASK_PRESSURE = 1, PEN_MASK_ROTATION = 2, PEN_MASK_TILT_X = 4, PEN_MASK_TILT_Y = 8;

    [StructLayout(LayoutKind.Sequential)]
    public struct POINTER_INFO
    {
        public uint pointerType, pointerId, frameId, pointerFlags;
        public nint sourceDevice, hwndTarget;
        public POINT ptPixelLocation, ptHimetricLocation, ptPixelLocationRaw, ptHimetricLocationRaw;
        public uint dwTime, historyCount;
        public int InputData;
        public uint dwKeyStates;
        public ulong PerformanceCount;
        public int ButtonChangeType;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct POINTER_TOUCH_INFO
    {
        public POINTER_INFO pointerInfo;
        public uint touchFlags, touchMask;
        public RECT rcContact, rcContactRaw;
        public uint orientation, pressure;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct POINTER_PEN_INFO
    {
        public POINTER_INFO pointerInfo;
        public uint penFlags, penMask, pressure, rotation;
        public int tiltX, tiltY;
    }

    /// <summary>The type tag followed by the touch/pen union, as InjectSyntheticPointerInput takes it.</summary>
    [StructLayout(LayoutKind.Explicit)]
    public struct POINTER_TYPE_INFO
    {
        [FieldOffset(0)] public uint type;
        /// <summary>
        /// Offset 8, not 4: both members hold a ulong (and pointers on x64), so they align to 8 and
        /// the native struct pads after the tag.
        /// </summary>
        [FieldOffset(8)] public POINTER_TOUCH_INFO touchInfo;
        [FieldOffset(8)] public POINTER_PEN_INFO penInfo;
    }

    /// <summary>
    /// The virtual screen's left and top are negative when a monitor lies left of or above the
    /// primary.
    /// </summary>
    public const int SM_XVIRTUALSCREEN = 76, SM_YVIRTUALSCREEN = 77, SM_CXVIRTUALSCREEN = 78, SM_CYVIRTUALSCREEN = 79;

    /// <summary>
    /// size is the size of one INPUT, not of the array; the return value counts the events actually
    /// inserted.
    /// </summary>
    [DllImport("user32.dll", SetLastError = true)]
    public static extern uint SendInput(uint count, INPUT[] inputs, int size);
    [DllImport("user32.dll")] public static extern int GetSystemMetrics(int index);
    [DllImport("user32.dll", SetLastError = true)]
    public static extern bool InitializeTouchInjection(uint maxCount, uint mode);
    [DllImport("user32.dll", SetLastError = true)]
    public static extern bool InjectTouchInput(uint count, POINTER_TOUCH_INFO[] contacts);
    [DllImport("user32.dll", SetLastError = true)]
    public static extern nint CreateSyntheticPointerDevice(uint pointerType, uint maxCount, uint mode);
    [DllImport("user32.dll", SetLastError = true)]
    public static extern bool InjectSyntheticPointerInput(nint device, POINTER_TYPE_INFO[] info, uint count);
    /// <summary>
    /// Each handle from CreateSyntheticPointerDevice is released here once the pen is no longer
    /// injected.
    /// </summary>
    [DllImport("user32.dll")] public static extern void DestroySyntheticPointerDevice(nint device);
}
