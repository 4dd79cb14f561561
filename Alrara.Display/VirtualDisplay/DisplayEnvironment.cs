namespace Alrara.Display.VirtualDisplay;

/// <summary>
/// State of the virtual display driver device. Aliases share a value; the first declared name is
/// what ToString() gives (the service answers it lower-case), so the wire names come first.
/// </summary>
public enum DriverState
{
    Missing, Unsupported, Disabled, Enabled, Broken,
    NotInstalled = Missing,
    /// <summary>Arm64: no driver package for it (shown as Driver_Arm).</summary>
    ToolMissing = Unsupported,
    InstalledDisabled = Disabled,
    Installed = Disabled,
    InstalledEnabled = Enabled,
    Ready = Enabled,
}

/// <summary>The Windows display layout as VirtualDisplayController sees it; WindowsDisplayEnvironment
/// is the real one.</summary>
public interface IDisplayEnvironment
{
    DriverState ProbeDriver();
    IReadOnlyList<MonitorDesc> Monitors();
    /// <summary>GDI name of the virtual display driver's monitor, null while it has none.</summary>
    string? FindVirtualMonitor();
    /// <summary>The driver's target exists but is not part of the desktop.</summary>
    bool VirtualTargetInactive();
    void ExtendTopology();
    /// <summary>Returns the Win32 error code, 0 on success.</summary>
    int SetModeAndPosition(string gdiName, int w, int h, int hz, int x, int y);
    bool SetScale(string gdiName, int percent);
    int CountWindowsOn(string gdiName);
}

/// <summary>A way to switch the virtual monitor on and off (the helper service, or the driver's own pipe).</summary>
public interface IDeviceControl
{
    string Name { get; }
    Task<bool> IsAvailableAsync(CancellationToken ct);
    Task WriteSettingsAsync(int w, int h, int hz, CancellationToken ct);
    Task ShowAsync(CancellationToken ct);
    Task HideAsync(CancellationToken ct);
}
