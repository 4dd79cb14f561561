namespace PhoneLink.Core;

/// <summary>The PC side of the link.</summary>
public sealed class PhoneLinkHost : IAsyncDisposable
{
    private readonly PhoneLinkHostOptions _o;
    private bool _windowOpen;
    private PairingInvite? _invite;

    public PhoneLinkHost(PhoneLinkHostOptions o) { _o = o; }

    public event Action<PeerContext>? PeerConnected;
    public event Action<PeerContext>? PeerDisconnected;
    public event Action<PairingRequest>? PairingRequested;
    public event Action<PairingRequest>? PairingFinished;
    public event Action<PairingInvite>? InviteChanged;

    public int Port { get; private set; }
    public string PcName => _o.PcName;
    public IReadOnlyList<PeerContext> Peers => Array.Empty<PeerContext>();
    public bool PairingWindowOpen { get => _windowOpen; set => _windowOpen = value; }
    public PairingInvite CurrentInvite => _invite ??= new PairingInvite("", DateTimeOffset.UtcNow);

    public Task StartAsync(CancellationToken ct = default) => throw new NotImplementedException();
    public void Unpair(string id) => _o.Pins.Remove(id);
    public ValueTask DisposeAsync() => ValueTask.CompletedTask;
}
