// STAND-IN for the virtual display driver (MttVDD, switched through the helper service) and the
// Windows display layout, which this machine does not have. Compiled into the tests and the
// example, not into Alrara.Display. A 1920x1080 primary \\.\DISPLAY1 at 0,0; ShowAsync, like the
// service's "show", enables the device and adds the virtual monitor \\.\DISPLAY2 at the size last
// written by WriteSettingsAsync; HideAsync, like "hide", removes it and disables the device;
// SetModeAndPosition moves and resizes it. Driver is settable (Missing / Disabled / Enabled). Each
// show, move and hide is passed to the user32 stand-in (stubs/user32.c), so Monitors.All, ByDevice
// and Primary list the virtual monitor where this stand-in put it. It has no windows.
using System.Runtime.InteropServices;
using Alrara.Display.Input;

namespace Alrara.Display.VirtualDisplay;

public sealed class VirtualDisplayStandIn(DriverState driver = DriverState.Enabled) : IDisplayEnvironment, IDeviceControl
{
    public const string PrimaryName = @"\\.\DISPLAY1", VirtualName = @"\\.\DISPLAY2";

    private readonly object _lock = new();
    private readonly MonitorDesc _primary = new(PrimaryName, new PixelRect(0, 0, 1920, 1080), true, 1);
    private MonitorDesc? _virtual = Listed(null);
    private (int W, int H, int Hz) _settings = (1920, 1080, 60);

    public DriverState Driver { get; set; } = driver;

    // ---- IDisplayEnvironment ----

    public DriverState ProbeDriver() => Driver;

    public IReadOnlyList<MonitorDesc> Monitors()
    {
        lock (_lock) return _virtual == null ? [_primary] : [_primary, _virtual];
    }

    public string? FindVirtualMonitor() { lock (_lock) return _virtual?.DeviceName; }

    // Show puts the monitor straight on the desktop, so there is never an inactive target to extend to.
    public bool VirtualTargetInactive() => false;
    public void ExtendTopology() { }

    public int SetModeAndPosition(string gdiName, int w, int h, int hz, int x, int y)
    {
        lock (_lock)
        {
            if (_virtual == null || !IsVirtual(gdiName)) return 87;   // ERROR_INVALID_PARAMETER
            _virtual = Listed(_virtual with { Bounds = new PixelRect(x, y, w, h) });
            _settings = (w, h, hz);
            return 0;
        }
    }

    public bool SetScale(string gdiName, int percent) =>
        Monitors().Any(m => m.DeviceName.Equals(gdiName, StringComparison.OrdinalIgnoreCase));

    public int CountWindowsOn(string gdiName) => 0;

    // ---- IDeviceControl ----

    public string Name => "stand-in";

    // The helper service answers "status" whatever state the driver is in.
    public Task<bool> IsAvailableAsync(CancellationToken ct) => Task.FromResult(true);

    public Task WriteSettingsAsync(int w, int h, int hz, CancellationToken ct)
    {
        VddSettings.Build(w, h, hz);   // the same range check the real settings file gets
        lock (_lock) _settings = (w, h, hz);
        return Task.CompletedTask;
    }

    public Task ShowAsync(CancellationToken ct)
    {
        lock (_lock)
        {
            Driver = DriverState.Enabled;
            // Windows puts a new monitor to the right of the primary until it is arranged.
            _virtual = Listed(new MonitorDesc(VirtualName, new PixelRect(_primary.Bounds.Right, 0, _settings.W, _settings.H), false, 2));
        }
        return Task.CompletedTask;
    }

    public Task HideAsync(CancellationToken ct)
    {
        lock (_lock)
        {
            _virtual = Listed(null);
            Driver = DriverState.Disabled;
        }
        return Task.CompletedTask;
    }

    [DllImport("user32.dll")] private static extern void StandInListVirtualMonitor(bool shown, int x, int y, int w, int h);

    private static MonitorDesc? Listed(MonitorDesc? m)
    {
        var b = m?.Bounds ?? default;
        StandInListVirtualMonitor(m != null, b.Left, b.Top, b.Width, b.Height);
        return m;
    }

    private static bool IsVirtual(string gdiName) => gdiName.Equals(VirtualName, StringComparison.OrdinalIgnoreCase);
}
