using System.Text.Json;

namespace PhoneLink.Core;

public enum LinkTransport { Wifi, Usb }

/// <summary>A capability the PC offers (e.g. "display"); gets its peers' channels.</summary>
public interface IPhoneLinkModule
{
    string CapabilityId { get; }
    int ProtocolVersion { get; }
    Task OnPeerConnectedAsync(PeerContext peer, CancellationToken ct);
    void OnPeerDisconnected(PeerContext peer);
    Task OnChannelAsync(PeerContext peer, LinkChannel channel, CancellationToken ct);
}

/// <summary>A module that takes the control messages whose type starts with its CapabilityId.</summary>
public interface IPhoneLinkMessageHandler
{
    Task OnMessageAsync(PeerContext peer, string type, JsonElement message, CancellationToken ct);
}

/// <summary>Extra capabilities a module announces in the PC's hello.</summary>
public interface IPhoneLinkExtraCaps
{
    IReadOnlyDictionary<string, int> ExtraCaps { get; }
}

/// <summary>A connected (paired) tablet and its control link.</summary>
public sealed class PeerContext
{
    private readonly CancellationTokenSource _cts;

    internal PeerContext(string id, string name, LinkTransport transport, LinkConnection connection, CancellationTokenSource cts)
    {
        Id = id;
        Name = name;
        Transport = transport;
        Connection = connection;
        _cts = cts;
        Token = cts.Token;
    }

    /// <summary>The tablet's certificate fingerprint, the same key as in PinStore.</summary>
    public string Id { get; }
    public string Name { get; }
    public LinkTransport Transport { get; }
    public bool IsConnected => !Token.IsCancellationRequested;
    /// <summary>Cancelled when the peer disconnects.</summary>
    public CancellationToken Token { get; }
    /// <summary>Round trip of the last ping, in microseconds (0 until the first pong).</summary>
    public long RttMicros { get; internal set; }

    internal LinkConnection Connection { get; }
    /// <summary>The peer's open channels; its disconnect steps wait for them to end.</summary>
    internal readonly List<Task> Channels = [];
    /// <summary>Set once the disconnect steps have run and the channels have ended.</summary>
    internal readonly TaskCompletionSource Ended = new(TaskCreationOptions.RunContinuationsAsynchronously);

    public Task SendJsonAsync(object message) => Connection.SendJsonAsync(message);

    /// <summary>Ends the peer: its read loop then runs the disconnect steps.</summary>
    internal void Drop()
    {
        try { _cts.Cancel(); } catch (ObjectDisposedException) { }
        _ = Connection.DisposeAsync().AsTask();
    }
}

/// <summary>A data connection a tablet opened for one of a peer's modules (e.g. "display.video").</summary>
public sealed class LinkChannel
{
    private readonly LinkConnection _conn;

    internal LinkChannel(string name, string? session, LinkConnection conn)
    {
        Name = name;
        Session = session;
        _conn = conn;
    }

    public string Name { get; }
    public string? Session { get; }

    public Task<LinkFrame?> ReadAsync(CancellationToken ct = default) => _conn.ReadAsync(ct);

    public Task SendAsync(FrameType type, ReadOnlyMemory<byte> payload, CancellationToken ct = default) =>
        _conn.SendAsync(type, payload, ct);
}
