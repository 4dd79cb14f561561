/*
 * Reads the high-resolution Stopwatch counter and scales its ticks to microseconds.
 */
using System.Diagnostics;

namespace Alrara.Display;

/// <summary>Monotonic timestamps in microseconds.</summary>
public static class Clock
{
    /// <summary>
    /// For example, a 10 MHz counter gives a factor of 0.1.
    /// </summary>
    private static readonly double MicrosPerTick = 1_000_000.0 / Stopwatch.Frequency;

    public static long NowMicros() => (long)(Stopwatch.GetTimestamp() * MicrosPerTick);
}
