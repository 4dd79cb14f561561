// STAND-IN for the WASAPI loopback capture of the default output device (Alrara.Display/Audio/AudioLoopback.cs),
// which this machine lacks. It is compiled into Alrara.Display in its place where there is no Windows.
// A device is always there: from Start until Dispose a thread hands the callback, about every 10 ms,
// a packet of a 440 Hz tone as 48 kHz stereo 16-bit little-endian PCM holding the samples of the time
// since the last packet, so the rate stays 48,000 frames a second and the phase runs on.
using System.Buffers.Binary;
using System.Diagnostics;

namespace Alrara.Display.Audio;

public sealed class AudioLoopback : IDisposable
{
    /// <summary>Sent as the StreamConfig frame before the first packet.</summary>
    public const string ConfigJson = """{"codec":"pcm_s16le","sampleRate":48000,"channels":2,"bits":16}""";

    private const int Rate = 48000;
    private const double ToneHz = 440;

    private readonly Action<byte[]> _onPacket;
    private readonly Thread _thread;
    private readonly ManualResetEventSlim _stop = new();

    public AudioLoopback(Action<byte[]> onPacket)
    {
        _onPacket = onPacket;
        _thread = new Thread(Run) { IsBackground = true, Name = "audio loopback stand-in" };
    }

    public static bool IsAvailable() => true;

    public void Start() => _thread.Start();

    private void Run()
    {
        var clock = Stopwatch.StartNew();
        long sent = 0;   // frames handed on so far: the tone's phase follows it
        while (!_stop.Wait(10))
        {
            long due = (long)(clock.Elapsed.TotalSeconds * Rate);
            if (due <= sent) continue;
            var packet = new byte[(due - sent) * 4];
            for (int i = 0; i < packet.Length; i += 4, sent++)
            {
                short v = (short)(Math.Sin(2 * Math.PI * ToneHz * sent / Rate) * short.MaxValue / 4);
                BinaryPrimitives.WriteInt16LittleEndian(packet.AsSpan(i), v);
                BinaryPrimitives.WriteInt16LittleEndian(packet.AsSpan(i + 2), v);
            }
            _onPacket(packet);
        }
    }

    public void Dispose()
    {
        _stop.Set();
        _thread.Join();
    }
}
