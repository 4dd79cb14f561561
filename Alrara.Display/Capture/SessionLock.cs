using System.Runtime.InteropServices;

namespace Alrara.Display.Capture;

/// <summary>Whether the PC shows its lock screen (or another secure desktop such as a UAC prompt):
/// the capture then sees nothing the tablet can use, and the tablet says so.</summary>
public static class SessionLock
{
    /// <summary>For QA runs (--qa-lock-file): while this file exists the PC counts as locked.</summary>
    public static string? FakeLockFile { get; set; }

    public static bool IsLocked()
    {
        if (FakeLockFile is { } f && File.Exists(f)) return true;
        // The input desktop can't be opened from the user's session while the secure desktop has it.
        nint desk = OpenInputDesktop(0, false, DESKTOP_SWITCHDESKTOP);
        if (desk == 0) return true;
        CloseDesktop(desk);
        return false;
    }

    private const uint DESKTOP_SWITCHDESKTOP = 0x0100;
    [DllImport("user32.dll")] private static extern nint OpenInputDesktop(uint flags, bool inherit, uint access);
    [DllImport("user32.dll")] private static extern bool CloseDesktop(nint desktop);
}
