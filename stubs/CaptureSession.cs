// STAND-IN for the GPU desktop capture (DXGI duplication / Windows.Graphics.Capture) and the
// hardware or software H.264 encoder, which this machine does not have. It is compiled into
// Alrara.Display in their place. It captures nothing: a thread produces access units at the
// requested rate, a keyframe first, then on RequestKeyframe(), each a single
// Annex-B NAL (IDR, type 5, for keyframes; non-IDR slice, type 1, otherwise) of filler bytes sized
// from the bitrate, framed with DisplayWire.VideoFramePayload. Stats are measured from what it
// actually produced.
using System.Diagnostics.CodeAnalysis;
using Alrara.Display.Protocol;

namespace Alrara.Display.Capture;

public sealed class CaptureSession : IDisposable
{
    private static volatile string s_lastError = "";

    private readonly CaptureOptions _o;
    private readonly Action<EncodedFrame> _onFrame;
    private readonly Thread _thread;
    private readonly ManualResetEventSlim _stop = new();
    private readonly object _statsLock = new();
    private CaptureStats _stats;
    private volatile bool _keyframeWanted = true;

    private CaptureSession(CaptureOptions o, Action<EncodedFrame> onFrame)
    {
        _o = o;
        _onFrame = onFrame;
        _stats = new CaptureStats { EncoderName = o.ForceSoftware ? "software (stand-in)" : "hardware (stand-in)", Hardware = o.ForceSoftware ? 0 : 1 };
        _thread = new Thread(Run) { IsBackground = true, Name = "capture stand-in" };
    }

    /// <summary>Why the last Start failed ("capture: ..." or "encoder: ..."), empty after a good start.</summary>
    public static string LastError() => s_lastError;

    public static CaptureSession Start(CaptureOptions o, Action<EncodedFrame> onFrame)
    {
        if (string.IsNullOrEmpty(o.DeviceName)) Fail("capture: no display to capture");
        if (o.Width <= 0 || o.Height <= 0 || o.Fps <= 0) Fail($"encoder: cannot open {o.Width}x{o.Height}@{o.Fps}");
        s_lastError = "";
        var c = new CaptureSession(o, onFrame);
        c._thread.Start();
        return c;
    }

    [DoesNotReturn]
    private static void Fail(string message)
    {
        s_lastError = message;
        throw new CaptureException(message);
    }

    public CaptureStats Stats { get { lock (_statsLock) return _stats; } }

    public void RequestKeyframe() => _keyframeWanted = true;

    private void Run()
    {
        long interval = 1_000_000 / _o.Fps;
        // The bitrate spread over the frames of a second; a keyframe is four times that.
        int frameBytes = Math.Max(64, (int)((long)_o.BitrateKbps * 1000 / 8 / _o.Fps));
        long next = Clock.NowMicros(), windowStart = next, bytes = 0, encodeMicros = 0;
        int frames = 0;
        while (!_stop.IsSet)
        {
            long now = Clock.NowMicros();
            if (now < next) { _stop.Wait((int)Math.Ceiling((next - now) / 1000.0)); continue; }
            // A stall (debugger, loaded machine) is not made up with a burst of frames.
            next = Math.Max(next + interval, now - interval);

            long pts = Clock.NowMicros();
            bool key = _keyframeWanted;
            if (key) _keyframeWanted = false;
            var au = new byte[5 + (key ? 4 * frameBytes : frameBytes)];
            au[3] = 1;                                 // start code 00 00 00 01
            au[4] = key ? (byte)0x65 : (byte)0x41;     // nal_ref_idc 3 / 2, type 5 (IDR) / 1 (slice)
            // Filler with no zero bytes, so no start code can appear inside the NAL.
            au.AsSpan(5).Fill(0x80);
            int flags = key ? DisplayWire.FlagKeyframe : 0;
            byte[] payload = DisplayWire.VideoFramePayload(pts, flags, au);
            long took = Clock.NowMicros() - pts;

            try { _onFrame(new EncodedFrame(payload, flags, took)); }
            catch (Exception e) { s_lastError = "capture: frame callback failed: " + e.Message; return; }

            frames++; bytes += au.Length; encodeMicros += took;
            long elapsed = Clock.NowMicros() - windowStart;
            if (elapsed >= 1_000_000)
            {
                double sec = elapsed / 1e6;
                lock (_statsLock)
                {
                    _stats.EncodeFps = frames / sec;
                    _stats.Kbps = bytes * 8 / 1000.0 / sec;
                    _stats.EncodeMsAvg = encodeMicros / 1000.0 / frames;
                }
                windowStart += elapsed; frames = 0; bytes = 0; encodeMicros = 0;
            }
        }
    }

    public void Dispose()
    {
        _stop.Set();
        _thread.Join();
    }
}
