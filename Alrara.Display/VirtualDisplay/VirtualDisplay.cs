/*
 * Creates, places and removes a virtual monitor on Windows. Monitors enumerates monitors and
 * windows through user32 and dwmapi, VddSettings writes the driver's XML settings file, and
 * Arrangement works out position and scale. VirtualDisplayController.AttachAsync probes the
 * driver, takes the first available IDeviceControl, records the current monitor names, writes
 * settings and shows the monitor, then polls until it appears and places it beside the primary.
 * DetachAsync counts the windows on it, hides it and polls until it is gone. AttachAsync and
 * DetachAsync are serialised by one semaphore, and every OS call goes through IDisplayEnvironment,
 * so another environment can be injected.
 */
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Channels;
using Microsoft.Win32;
using PhoneLink.Core;
using Alrara.Display.Input;
using Alrara.Display.Protocol;

namespace Alrara.Display.VirtualDisplay;

/// <summary>Installed monitors with their virtual-desktop rectangles.</summary>
public static class Monitors
{
    /// <summary>
    /// With a null device context and a null clip rectangle, EnumDisplayMonitors calls the callback
    /// once for every monitor on the desktop.
    /// </summary>
    [DllImport("user32.dll")] private static extern bool EnumDisplayMonitors(
        nint hdc, nint clip, MonitorEnumProc proc, nint data);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern bool GetMonitorInfoW(
        nint hMonitor, ref MONITORINFOEX info);

    [DllImport("user32.dll")] private static extern nint MonitorFromWindow(nint hwnd, uint flags);
    [DllImport("user32.dll")] private static extern bool EnumWindows(WindowEnumProc proc, nint data);
    [DllImport("user32.dll")] private static extern bool IsWindowVisible(nint hwnd);
    [DllImport("user32.dll")] private static extern bool IsIconic(nint hwnd);
    [DllImport("user32.dll")] private static extern nint GetWindow(nint hwnd, uint cmd);
    [DllImport("user32.dll")] private static extern int GetWindowLongW(nint hwnd, int index);
    [DllImport("dwmapi.dll")] private static extern int DwmGetWindowAttribute(
        nint hwnd, int attr, out int value, int size);

    /// <summary>
    /// The field order and sizes must match the Win32 MONITORINFOEX layout, or szDevice and the
    /// rectangles come back misread.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct MONITORINFOEX
    {
        public int cbSize;
        public Win32Input.RECT rcMonitor;
        public Win32Input.RECT rcWork;
        public uint dwFlags;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string szDevice;
    }

    private delegate bool MonitorEnumProc(nint hMonitor, nint hdc, nint rect, nint data);
    private delegate bool WindowEnumProc(nint hwnd, nint data);

    public static IReadOnlyList<MonitorDesc> All()
    {
        List<MonitorDesc> list = [];
        EnumDisplayMonitors(0, 0, (h, _, _, _) =>
        {
            // cbSize must hold the size of the extended struct before the call, otherwise
            // GetMonitorInfoW does not fill szDevice.
            MONITORINFOEX d = new() { cbSize = Marshal.SizeOf<MONITORINFOEX>() };
            if (GetMonitorInfoW(h, ref d))
            {
                // Flag bit 1 is MONITORINFOF_PRIMARY; the handle is kept so CountWindowsOn can
                // compare it with MonitorFromWindow.
                list.Add(new MonitorDesc(d.szDevice, PixelRect.FromLtrb(
                    d.rcMonitor.left, d.rcMonitor.top, d.rcMonitor.right, d.rcMonitor.bottom),
                    (d.dwFlags & 1) != 0, h));
            }
            // Returning true keeps enumeration going; a monitor whose info call fails is simply
            // left out of the list.
            return true;
        }, 0);
        return list;
    }

    /// <summary>
    /// Each lookup enumerates again, so results reflect the current topology; null when no monitor
    /// is flagged primary or none has that name.
    /// </summary>
    public static MonitorDesc? Primary() => All().FirstOrDefault(m => m.Primary);
    public static MonitorDesc? ByDevice(string deviceName) =>
        All().FirstOrDefault(m => string.Equals(m.DeviceName, deviceName, StringComparison.OrdinalIgnoreCase));

    /// <summary>Top-level windows whose home monitor is the given one.</summary>
    public static int CountWindowsOn(string deviceName)
    {
        MonitorDesc? mon = ByDevice(deviceName);
        if (mon == null)
        {
            return 0;
        }
        int n = 0;
        // Every callback path returns true, so all top-level windows are visited and only the
        // count survives.
        EnumWindows((h, _) =>
        {
            // A real top-level window only: owned windows (dialogs, menus)
            // and tool windows are companions, never the thing to move.
            if (!IsWindowVisible(h) || IsIconic(h) || GetWindow(h, 4 /*owner*/) != 0)
            {
                return true;
            }
            // -20 is GWL_EXSTYLE and 0x80 is WS_EX_TOOLWINDOW.
            const int GwlExStyle = -20, WsExToolWindow = 0x00000080;
            if ((GetWindowLongW(h, GwlExStyle) & WsExToolWindow) != 0)
            {
                return true;
            }
            // Cloaked windows (hidden UWP shells everywhere, ghosts on other
            // desktops) are invisible bookkeeping, not user windows.
            const int DwmaCloaked = 14;
            // A non-zero return from the attribute call is treated as "not cloaked", so such a
            // window can still be counted.
            if (DwmGetWindowAttribute(h, DwmaCloaked, out int cloaked, 4) == 0 && cloaked != 0)
            {
                return true;
            }
            // MONITOR_DEFAULTTONULL: None when this monitor doesn't exist,
            // which it won't while it's detached.
            if (MonitorFromWindow(h, 0) == mon.Handle)
            {
                n++;
            }
            return true;
        }, 0);
        return n;
    }
}

/// <summary>Parameters and daemon file for the MTT virtual display driver.</summary>
public static class VddSettings
{
    /// <summary>Driver control pipe name. HDR/refresh/power changes travel here without EDID reprogramming.</summary>
    public const string PipeName = "MTTVirtualDisplayPipe";
    public const string RegistryKey = @"SOFTWARE\MikeTheTech\VirtualDisplayDriver";
    public const string DefaultDirectory = @"C:\VirtualDisplayDriver";
    public const string FileName = "vdd_settings.xml";
    /// <summary>The device we create and track by (PnP enumerator: Root, VDD by MTT).</summary>
    public const string HardwareId = @"Root\MttVDD";
    public const string EdidTag = "MTT1337";

    /// <summary>Where the driver watches, from the registry MttVDDWatcher reports.</summary>
    public static string SettingsDirectory()
    {
        // A missing key, an empty value or any registry error all fall back to DefaultDirectory.
        try
        {
            using RegistryKey? k = Registry.LocalMachine.OpenSubKey(RegistryKey);
            if (k?.GetValue("VDDPATH") is string p && p.Length > 0)
            {
                return p;
            }
        }
        catch (Exception) { }
        return DefaultDirectory;
    }

    public static string SettingsPath() => Path.Combine(SettingsDirectory(), FileName);

    /// <summary>What MttVDDWatcher would write: one configured monitor, default GPU,
    /// single resolution. The driver applies changes on its low-frequency poll almost
    /// instantly while a client is connected.</summary>
    public static string Build(int width, int height, int hz, int count = 1)
    {
        // Accepts 320x240 up to 7680x4320; an out-of-range height is also reported under the width
        // parameter name.
        if (width < 320 || height < 240 || width > 7680 || height > 4320)
        {
            throw new ArgumentOutOfRangeException(nameof(width));
        }
        if (hz < 24 || hz > 240)
        {
            throw new ArgumentOutOfRangeException(nameof(hz));
        }
        // A count of zero is accepted and writes a monitors element with count 0.
        if (count < 0 || count > 4)
        {
            throw new ArgumentOutOfRangeException(nameof(count));
        }
        StringBuilder sb = new();
        // Only integers are interpolated, so the text needs no escaping; Build(1920, 1080, 60)
        // gives one 1920x1080 resolution at 60 Hz and a global refresh rate of 60.
        sb.AppendLine("<?xml version='1.0' encoding='utf-8'?>");
        sb.AppendLine("<!-- Written by Alrara. Changes here are replaced when a tablet connects. -->");
        sb.AppendLine("<vdd_settings>");
        sb.AppendLine($"    <monitors><count>{count}</count></monitors>");
        sb.AppendLine("    <gpu><friendlyname>default</friendlyname></gpu>");
        sb.AppendLine($"    <global><g_refresh_rate>{hz}</g_refresh_rate></global>");
        sb.AppendLine("    <resolutions>");
        sb.AppendLine($"        <resolution><width>{width}</width><height>{height}</height><refresh_rate>{hz}</refresh_rate></resolution>");
        sb.AppendLine("    </resolutions>");
        sb.AppendLine("    <logging><SendLogsThroughPipe>false</SendLogsThroughPipe><logging>false</logging><debuglogging>false</debuglogging></logging>");
        sb.AppendLine("    <colour><SDR10bit>false</SDR10bit><HDRPlus>false</HDRPlus><ColourFormat>RGB</ColourFormat></colour>");
        sb.AppendLine("    <cursor><HardwareCursor>false</HardwareCursor><CursorMaxX>128</CursorMaxX><CursorMaxY>128</CursorMaxY><AlphaCursorSupport>true</AlphaCursorSupport><XorCursorSupportLevel>2</XorCursorSupportLevel></cursor>");
        sb.AppendLine("    <edid><CustomEdid>false</CustomEdid><PreventSpoof>false</PreventSpoof><EdidCeaOverride>false</EdidCeaOverride></edid>");
        sb.AppendLine("</vdd_settings>");
        return sb.ToString();
    }

    public static void Write(string directory, string xml)
    {
        Directory.CreateDirectory(directory);
        string path = Path.Combine(directory, FileName);
        string temp = path + ".tmp";
        // UTF8Encoding(false) writes no byte-order mark, which matches the utf-8 declaration on
        // the first line.
        File.WriteAllText(temp, xml, new UTF8Encoding(false));
        // The file is written beside its target and then moved over it, so a reader watching the
        // path sees the whole old file or the whole new one, never a half-written one.
        File.Move(temp, path, overwrite: true);
    }
}

/// <summary>Where the new monitor sits relative to the host's primary.</summary>
public static class Arrangement
{
    /// <summary>Place the new rectangle on the requested side, centred on the host
    /// screen's middle, with no overlap against anything already on the desktop.</summary>
    public static (int X, int Y) Place(DisplaySide side, PixelRect primary, IEnumerable<PixelRect> others,
        int w, int h)
    {
        // The primary is added to the candidates, so it always passes its own overlap filter when
        // it has non-zero size and Min or Max has something to work on.
        List<PixelRect> all = others.Append(primary).ToList();
        // Left takes the leftmost edge among monitors that share the primary's rows, Above takes
        // the topmost edge among those that share its columns, and any other side takes the
        // rightmost edge. For a 1920x1080 primary at 0,0 and an 800-high, 1280-wide new monitor,
        // Left gives (-1280, 140) and Right gives (1920, 140).
        return side switch
        {
            DisplaySide.Left => (
                all.Where(m => m.Bottom > primary.Top && m.Top < primary.Bottom).Min(m => m.Left) - w,
                primary.Top + (primary.Height - h) / 2),
            DisplaySide.Above => (
                primary.Left + (primary.Width - w) / 2,
                all.Where(m => m.Right > primary.Left && m.Left < primary.Right).Min(m => m.Top) - h),
            _ => (
                all.Where(m => m.Bottom > primary.Top && m.Top < primary.Bottom).Max(m => m.Right),
                primary.Top + (primary.Height - h) / 2),
        };
    }

    public static readonly int[] ScaleSteps = [100, 125, 150, 175, 200, 225, 250, 300, 350, 400, 450, 500];

    /// <summary>
    /// Rounds to the nearest 25% and clamps to 100..300, then picks the nearest entry in
    /// ScaleSteps. At 144 dpi the result is exactly 150. At 252 dpi the rounded value is 275, which
    /// is 25 from both 250 and 300; the stable OrderBy keeps the earlier 250. Math.Round uses
    /// banker's rounding, so at 132 dpi 5.5 becomes 6, giving 150.
    /// </summary>
    public static int ScaleFromDpi(int dpi)
    {
        double exact = dpi / 96.0 * 100;
        int rounded = (int)(Math.Round(exact / 25) * 25);
        rounded = Math.Clamp(rounded, 100, 300);
        return ScaleSteps.OrderBy(s => Math.Abs(s - rounded)).First();
    }

    /// <summary>DISPLAYCONFIG scales are steps relative to the preferred one.</summary>
    public static int RelativeScale(int percent, int minRel, int maxRel)
    {
        // The preferred scale sits |minRel| steps above the lowest, so a step index minus that
        // offset is the relative value. For example, with minRel -2, 150% (index 2) maps to 0; a
        // percent not in ScaleSteps is treated as 100%.
        int preferred = Math.Abs(minRel);
        int idx = Array.IndexOf(ScaleSteps, percent);
        if (idx < 0)
        {
            idx = 0;
        }
        return Math.Clamp(idx - preferred, minRel, maxRel);
    }
}

/// <summary>
/// Windows implementation of IDisplayEnvironment; each member only forwards to a static helper.
/// </summary>
public sealed class WindowsDisplayEnvironment : IDisplayEnvironment
{
    public DriverState ProbeDriver() => DeviceSetup.Probe();
    public IReadOnlyList<MonitorDesc> Monitors() => Alrara.Display.VirtualDisplay.Monitors.All();
    public string? FindVirtualMonitor() => DisplayConfigApi.FindVddMonitor();
    public bool VirtualTargetInactive() => DisplayConfigApi.VddTargetInactive();
    public void ExtendTopology() => DisplayConfigApi.ExtendTopology();
    public int SetModeAndPosition(string gdiName, int w, int h, int hz, int x, int y) =>
        DisplayConfigApi.SetModeAndPosition(gdiName, w, h, hz, x, y);
    public bool SetScale(string gdiName, int percent) => DisplayConfigApi.SetScale(gdiName, percent);
    public int CountWindowsOn(string gdiName) => Alrara.Display.VirtualDisplay.Monitors.CountWindowsOn(gdiName);
}

public sealed record AttachResult(DriverState Driver, MonitorDesc? Monitor, string? Error = null)
{
    public bool Ok => Monitor != null;
    /// <summary>
    /// Every driver state other than Missing and Unsupported is reported as "ok", Disabled
    /// included.
    /// </summary>
    public string DriverWire => Driver switch
    {
        DriverState.Missing => "missing",
        DriverState.Unsupported => "unsupported",
        _ => "ok",
    };
}

public sealed class VirtualDisplayController
{
    private readonly IDisplayEnvironment _env;
    /// <summary>
    /// Tried in order; the first one that reports itself available is used.
    /// </summary>
    private readonly IReadOnlyList<IDeviceControl> _controls;
    /// <summary>
    /// Remembered after attach so DetachAsync hides through the same control that showed the
    /// monitor.
    /// </summary>
    private IDeviceControl? _active;
    /// <summary>
    /// One permit, so an attach and a detach never overlap.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    /// <summary>
    /// Bounds both the wait for the monitor to appear and the wait for it to vanish on detach.
    /// </summary>
    public TimeSpan AppearTimeout { get; init; } = TimeSpan.FromSeconds(12);
    public TimeSpan PollInterval { get; init; } = TimeSpan.FromMilliseconds(250);

    public VirtualDisplayController(IDisplayEnvironment? env = null,
        IReadOnlyList<IDeviceControl>? controls = null)
    {
        _env = env ?? new WindowsDisplayEnvironment();
        _controls = controls ?? [new ServiceDeviceControl(), new MttPipeDeviceControl()];
    }

    /// <summary>Set when a virtual monitor is currently attached.</summary>
    public string? CurrentMonitor { get; private set; }
    public DriverState Driver => _env.ProbeDriver();
    public string? ControlName => _active?.Name;

    public async Task<AttachResult> AttachAsync(DisplayRequest r, CancellationToken ct)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            try
            {
                DriverState driver = _env.ProbeDriver();
                if (driver is DriverState.Missing or DriverState.Unsupported)
                {
                    return new AttachResult(driver, null, "driver");
                }
                // Cleared first, so when no control is available _active stays null rather than
                // keeping an earlier choice.
                _active = null;
                foreach (IDeviceControl c in _controls)
                {
                    if (await c.IsAvailableAsync(ct).ConfigureAwait(false))
                    {
                        _active = c;
                        break;
                    }
                }
                if (_active == null)
                {
                    return new AttachResult(driver, null,
                        "no way to switch the virtual monitor (helper service not running, driver pipe not answering)");
                }
                // A Disabled driver is refused only when the chosen control is of the type tested
                // here; any other control goes ahead with it.
                if (driver == DriverState.Disabled && _active is MttPipeDeviceControl)
                {
                    return new AttachResult(driver, null,
                        "driver device is disabled and the helper service is not installed");
                }

                // Names taken before showing are what WaitForMonitorAsync's last-resort lookup
                // compares against.
                HashSet<string> before = _env.Monitors()
                    .Select(m => m.DeviceName).ToHashSet(StringComparer.OrdinalIgnoreCase);
                // Settings are written before the monitor is shown.
                await _active.WriteSettingsAsync(r.Width, r.Height, r.Hz, ct).ConfigureAwait(false);
                await _active.ShowAsync(ct).ConfigureAwait(false);

                string? gdi = await WaitForMonitorAsync(before, ct).ConfigureAwait(false);
                if (gdi == null)
                {
                    // Driver present but it never appeared: not something this app puts right.
                    return new AttachResult(driver, null, "virtual monitor did not appear");
                }

                IReadOnlyList<MonitorDesc> all = _env.Monitors();
                // Falls back to the first monitor when none is flagged primary; an empty list
                // throws here and ends up in the general catch.
                MonitorDesc primary = all.FirstOrDefault(m => m.Primary) ?? all.First();
                // The new monitor and the primary are left out of others: the primary is passed on
                // its own, and the new monitor must not push its own placement away.
                IEnumerable<PixelRect> others = all.Where(m =>
                        !m.DeviceName.Equals(gdi, StringComparison.OrdinalIgnoreCase) && !m.Primary)
                    .Select(m => m.Bounds);
                (int x, int y) = Arrangement.Place(r.Side, primary.Bounds, others, r.Width, r.Height);
                // The results of SetModeAndPosition and SetScale are not checked; attach still
                // reports success.
                _env.SetModeAndPosition(gdi, r.Width, r.Height, r.Hz, x, y);
                _env.SetScale(gdi, Arrangement.ScaleFromDpi(r.Dpi));

                // Set before the re-read, so a later Rearrange or DetachAsync knows which monitor
                // to act on.
                CurrentMonitor = gdi;
                // If the monitor cannot be found again, a description is built from the computed
                // position and size, with handle 0.
                MonitorDesc? outcome = _env.Monitors().FirstOrDefault(m => m.DeviceName.Equals(gdi, StringComparison.OrdinalIgnoreCase))
                    ?? new MonitorDesc(gdi, new PixelRect(x, y, r.Width, r.Height), false, 0);
                PhoneLinkLog.Info($"Virtual monitor {outcome} via {_active.Name}");
                // Reports Enabled without probing the driver again.
                return new AttachResult(DriverState.Enabled, outcome, null);
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                PhoneLinkLog.Error("virtual monitor attach", ex);
                return new AttachResult(_env.ProbeDriver(), null, ex.Message);
            }
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>Re-position and re-scale the already-attached monitor for a new
    /// orientation/DPI. No settings write or SetupDi churn, so the desktop is never
    /// asked to tear down and rebuild the monitor mid-session.</summary>
    public void Rearrange(DisplayRequest r)
    {
        // Does not take _gate; it does nothing when no monitor is attached or no primary is found.
        string? gdi = CurrentMonitor;
        if (gdi == null)
        {
            return;
        }
        IReadOnlyList<MonitorDesc> all = _env.Monitors();
        MonitorDesc? primary = all.FirstOrDefault(m => m.Primary);
        if (primary == null)
        {
            return;
        }
        IEnumerable<PixelRect> others = all.Where(m =>
                !m.DeviceName.Equals(gdi, StringComparison.OrdinalIgnoreCase) && !m.Primary)
            .Select(m => m.Bounds);
        (int x, int y) = Arrangement.Place(r.Side, primary.Bounds, others, r.Width, r.Height);
        _env.SetModeAndPosition(gdi, r.Width, r.Height, r.Hz, x, y);
        _env.SetScale(gdi, Arrangement.ScaleFromDpi(r.Dpi));
    }

    public async Task<int> DetachAsync(CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Falls back to searching for the device, so a virtual monitor that CurrentMonitor
            // does not know about can still be removed.
            string? gdi = CurrentMonitor ?? _env.FindVirtualMonitor();
            if (gdi == null && _active == null)
            {
                return 0;
            }
            int moved = 0;
            try
            {
                if (gdi != null)
                {
                    // Counted before hiding; once the monitor is gone, MonitorFromWindow can no
                    // longer match it.
                    moved = _env.CountWindowsOn(gdi);
                }
            }
            catch (Exception ex)
            {
                PhoneLinkLog.Error("count windows on virtual monitor", ex);
            }

            // Use whichever control put it there; fall back to any available one.
            IDeviceControl? control = _active;
            if (control == null)
            {
                foreach (IDeviceControl c in _controls)
                {
                    if (await c.IsAvailableAsync(ct).ConfigureAwait(false))
                    {
                        control = c;
                        break;
                    }
                }
            }
            if (control != null)
            {
                await control.HideAsync(ct).ConfigureAwait(false);
            }

            // Polls only when a monitor name was known, and stops when the device disappears or
            // AppearTimeout passes.
            DateTime deadline = DateTime.UtcNow + AppearTimeout;
            while (gdi != null && DateTime.UtcNow < deadline && _env.FindVirtualMonitor() != null)
            {
                await Task.Delay(PollInterval, ct).ConfigureAwait(false);
            }
            PhoneLinkLog.Info($"Virtual monitor {gdi} removed; {moved} window(s) moved back");
            // Cleared even when the wait timed out; _active is left as it was.
            CurrentMonitor = null;
            return moved;
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            // When an exception is caught here, the step that clears CurrentMonitor has not run,
            // so it keeps its value.
            PhoneLinkLog.Error("virtual monitor detach", ex);
            return 0;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>Best-effort removal at process exit so a crash cannot leave a
    /// phantom virtual display behind.</summary>
    public void DetachOnExit()
    {
        // Blocks for at most eight seconds; a timeout and any exception are both ignored.
        if (CurrentMonitor == null)
        {
            return;
        }
        try
        {
            DetachAsync().Wait(TimeSpan.FromSeconds(8));
        }
        catch (Exception) { }
    }

    private async Task<string?> WaitForMonitorAsync(HashSet<string> before, CancellationToken ct)
    {
        // Polls until the device found by hardware id also shows up among the enumerated monitors.
        // When the virtual target is inactive, it extends the topology once. After the deadline it
        // returns the first monitor name that was not present before showing, or null if there is
        // none.
        DateTime deadline = DateTime.UtcNow + AppearTimeout;
        bool triedExtend = false;
        while (DateTime.UtcNow < deadline)
        {
            // Our device is found positively by matching hardware ID; only when a
            // TV was already present or the renderer wedges does the new display
            // show up with no extra desktop attached, in which case query CCD once
            // more and then accept whatever new display appears.
            string? gdi = _env.FindVirtualMonitor();
            if (gdi != null && _env.Monitors().Any(m => m.DeviceName.Equals(gdi, StringComparison.OrdinalIgnoreCase)))
            {
                return gdi;
            }
            if (!triedExtend && _env.VirtualTargetInactive())
            {
                triedExtend = true;
                _env.ExtendTopology();
            }
            await Task.Delay(PollInterval, ct).ConfigureAwait(false);
        }
        return _env.Monitors().Select(m => m.DeviceName).FirstOrDefault(n => !before.Contains(n));
    }
}
