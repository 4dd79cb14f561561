namespace Alrara.Display;

/// <summary>
/// Init-only settings; by default both test hooks are off, input injection is on, and the detach
/// grace is three seconds.
/// </summary>
public sealed class DisplayModuleOptions
{
    /// <summary>Test hook: force the software encoder path.</summary>
    public bool ForceSoftwareEncoder { get; init; }

    /// <summary>Test hook: force the WGC capture path (skip DXGI).</summary>
    public bool ForceWgc { get; init; }

    /// <summary>Allow Alrara to move the real Windows mouse when a Display session is active.</summary>
    public bool InjectInput { get; init; } = true;

    /// <summary>How long a session waits for a rebooting iPad to reconnect before tearing down.</summary>
    public TimeSpan DetachGrace { get; init; } = TimeSpan.FromSeconds(3);
}
