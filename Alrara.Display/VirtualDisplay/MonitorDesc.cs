/*
 * Record for one monitor: device name, pixel bounds, primary flag and handle.
 */
using Alrara.Display.Input;

namespace Alrara.Display.VirtualDisplay;

public sealed record MonitorDesc(string DeviceName, PixelRect Bounds, bool Primary, IntPtr Handle)
{
	/// <summary>
	/// Only the primary monitor gets the trailing " primary" marker.
	/// </summary>
	public override string ToString() => DeviceName + " " + Bounds + (Primary ? " primary" : "");
}
