namespace Alrara.Display.Capture;

/// <summary>
/// Watches a hardware encoder's per-frame time. Some drivers' encoders fall far behind under load;
/// once the median of a window of frames is over the threshold, Observe says so (once) and the
/// session moves to the software encoder. The median ignores the odd slow frame.
/// </summary>
public sealed class EncoderWatchdog
{
    /// <summary>Set ALRARA_ENCODER_WATCHDOG=0 to keep the hardware encoder whatever it does.</summary>
    public const string EnvironmentVariable = "ALRARA_ENCODER_WATCHDOG";
    public const int Window = 90;

    private readonly long[] _samples = new long[Window], _sorted = new long[Window];
    private int _count, _next;
    private bool _tripped;

    /// <summary>20 ms: over that a 60 Hz stream can no longer keep up.</summary>
    public long ThresholdMicros { get; } = 20_000;
    public long LastMedianMicros { get; private set; }

    public static bool EnabledByEnvironment() => Environment.GetEnvironmentVariable(EnvironmentVariable) != "0";

    /// <summary>Software encoding keeps up to 1080p60 worth of pixels per second; beyond that a slow
    /// hardware encoder is still the better choice.</summary>
    public static bool SoftwareCanKeepUp(int width, int height, int hz) => (long)width * height * hz <= 1920L * 1080 * 60;

    /// <summary>True once, the first time the median of the last Window frames exceeds ThresholdMicros.</summary>
    public bool Observe(long encodeMicros)
    {
        _samples[_next] = encodeMicros;
        _next = (_next + 1) % Window;
        if (_count < Window) _count++;
        if (_tripped || _count < Window) return false;
        _samples.CopyTo(_sorted, 0);
        Array.Sort(_sorted);
        LastMedianMicros = _sorted[Window / 2];
        return _tripped = LastMedianMicros > ThresholdMicros;
    }
}
