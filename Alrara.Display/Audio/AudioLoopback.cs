using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace Alrara.Display.Audio;

/// <summary>
/// What the PC plays, captured by WASAPI loopback from the default output device and handed on as
/// AudioData packets: interleaved 16-bit little-endian PCM, 48 kHz stereo (WASAPI converts from
/// the device's mix format), one packet per capture buffer (about 10 ms).
/// </summary>
public sealed class AudioLoopback : IDisposable
{
    /// <summary>Sent as the StreamConfig frame before the first packet.</summary>
    public const string ConfigJson = """{"codec":"pcm_s16le","sampleRate":48000,"channels":2,"bits":16}""";

    private readonly WasapiLoopbackCapture _capture;

    public AudioLoopback(Action<byte[]> onPacket)
    {
        _capture = new WasapiLoopbackCapture { WaveFormat = new WaveFormat(48000, 16, 2) };
        _capture.DataAvailable += (_, e) =>
        {
            // Silence produces no buffers at all; an empty one is not worth a frame.
            if (e.BytesRecorded > 0) onPacket(e.Buffer.AsSpan(0, e.BytesRecorded).ToArray());
        };
    }

    /// <summary>A default output device exists (Windows only). Never throws.</summary>
    public static bool IsAvailable()
    {
        if (!OperatingSystem.IsWindows()) return false;
        try
        {
            using var devices = new MMDeviceEnumerator();
            return devices.HasDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
        }
        catch (Exception) { return false; }
    }

    public void Start() => _capture.StartRecording();

    public void Dispose()
    {
        try { _capture.StopRecording(); } catch (Exception) { /* already stopped or the device went away */ }
        _capture.Dispose();
    }
}
