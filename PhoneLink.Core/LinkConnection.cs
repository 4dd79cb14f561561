using System.Buffers.Binary;
using System.Runtime.CompilerServices;
using System.Text.Json;

[assembly: InternalsVisibleTo("Alrara.Tests")]

namespace PhoneLink.Core;

/// <summary>Frame types; the byte values are the ones DisplayWire uses on the wire.</summary>
public enum FrameType : byte
{
    Control = 1,
    VideoConfig = 0x10,
    H264 = 0x11,
    StreamConfig = 0x12,
    AudioData = 0x13,
    PhonePointer = 0x20,
    PhoneScroll = 0x21,
}

public readonly record struct LinkFrame(FrameType Type, ReadOnlyMemory<byte> Payload);

/// <summary>
/// Framed link over a stream (TLS in practice): 1 byte type, 4 bytes big-endian length, payload.
/// Control frames carry UTF-8 JSON.
/// </summary>
public sealed class LinkConnection : IAsyncDisposable
{
    internal const int MaxPayload = 16 * 1024 * 1024;

    private readonly Stream _stream;
    // Several senders (control replies, video, audio callbacks) share one stream; frames must not interleave.
    private readonly SemaphoreSlim _sendGate = new(1, 1);
    private readonly byte[] _header = new byte[5];

    internal LinkConnection(Stream stream, string remoteFingerprint)
    {
        _stream = stream;
        RemoteFingerprint = remoteFingerprint;
    }

    /// <summary>Hex SHA-256 of the peer's certificate.</summary>
    public string RemoteFingerprint { get; }

    public async Task SendAsync(FrameType type, ReadOnlyMemory<byte> payload, CancellationToken ct = default)
    {
        // One buffer per frame so the header and payload leave in the same TLS record.
        var buf = new byte[5 + payload.Length];
        buf[0] = (byte)type;
        BinaryPrimitives.WriteInt32BigEndian(buf.AsSpan(1), payload.Length);
        payload.Span.CopyTo(buf.AsSpan(5));
        await _sendGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // The token ends only the wait: a frame cut off inside a TLS record would break the stream.
            await _stream.WriteAsync(buf, CancellationToken.None).ConfigureAwait(false);
            await _stream.FlushAsync(CancellationToken.None).ConfigureAwait(false);
        }
        // Callers treat a closed link as IOException.
        catch (ObjectDisposedException e) { throw new IOException("Link closed", e); }
        finally { _sendGate.Release(); }
    }

    public Task SendJsonAsync(object message, CancellationToken ct = default) =>
        SendAsync(FrameType.Control, JsonSerializer.SerializeToUtf8Bytes(message, message.GetType()), ct);

    /// <summary>Next frame; null when the stream ended cleanly between frames.</summary>
    public async Task<LinkFrame?> ReadAsync(CancellationToken ct = default)
    {
        int got = 0;
        try
        {
            while (got < 5)
            {
                int n = await _stream.ReadAsync(_header.AsMemory(got), ct).ConfigureAwait(false);
                if (n == 0)
                {
                    if (got == 0) return null;
                    throw new IOException("Stream ended inside a frame header");
                }
                got += n;
            }
            int len = BinaryPrimitives.ReadInt32BigEndian(_header.AsSpan(1));
            if (len < 0 || len > MaxPayload) throw new IOException($"Frame length {len} is over the limit");
            var payload = new byte[len];
            // ReadExactlyAsync throws EndOfStreamException (an IOException) when the stream ends inside the payload.
            await _stream.ReadExactlyAsync(payload, ct).ConfigureAwait(false);
            return new LinkFrame((FrameType)_header[0], payload);
        }
        catch (ObjectDisposedException e) { throw new IOException("Link closed", e); }
    }

    public static JsonElement ParseJson(ReadOnlyMemory<byte> payload)
    {
        using var doc = JsonDocument.Parse(payload);
        return doc.RootElement.Clone();
    }

    /// <summary>The message type: "t" (tablet style), else "type" (DisplayModule style), else null.</summary>
    public static string? TypeOf(JsonElement o)
    {
        if (o.ValueKind != JsonValueKind.Object) return null;
        if (o.TryGetProperty("t", out var t) && t.ValueKind == JsonValueKind.String) return t.GetString();
        if (o.TryGetProperty("type", out var ty) && ty.ValueKind == JsonValueKind.String) return ty.GetString();
        return null;
    }

    public ValueTask DisposeAsync() => _stream.DisposeAsync();
}
