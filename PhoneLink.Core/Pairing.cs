using System.Text.Json;

namespace PhoneLink.Core;

public enum PairingOutcome { Pending, Completed, Denied, WrongCode, TimedOut, Closed, Disconnected }

/// <summary>An unpaired tablet asking to pair; the PC shows <see cref="Code"/> and the user types it on the tablet.</summary>
public sealed class PairingRequest
{
    private readonly CancellationTokenSource _deny = new();

    internal PairingRequest(string fingerprint, string deviceName, string code)
    {
        Fingerprint = fingerprint;
        DeviceName = deviceName;
        Code = code;
    }

    public string Fingerprint { get; }
    public string DeviceName { get; }
    public string Code { get; }
    public PairingOutcome Outcome { get; internal set; } = PairingOutcome.Pending;

    internal CancellationToken Denied => _deny.Token;

    /// <summary>Denies the request (the user pressed Deny).</summary>
    public void Cancel() => _deny.Cancel();
}

/// <summary>What the QR code carries for a new tablet.</summary>
public sealed record PairingInvite(string Uri, DateTimeOffset Expires);

/// <summary>The tablet's view of a freshly opened control link.</summary>
public sealed record PhoneLinkClientSession(LinkConnection Connection, JsonElement PcHello, byte[] Nonce, byte[] PcNonce);
