/*
 * Integration tests that run a PhoneLinkHost and a PhoneLinkClient over loopback, with a stub
 * module for the "display" capability. Each test starts a host on a random port block and hooks
 * TaskCompletionSource values to host events or module callbacks. It then drives the client
 * through pairing, reconnection, refusals, messages, channels and invite reissue. Every wait is
 * bounded by one 20-second token, so a hang fails the test instead of blocking. xUnit builds a
 * fresh instance per test, so pins, identities and the host are never shared between tests. The
 * last test reads frames from memory streams with no network.
 */
using System.Buffers.Binary;
using System.Text.Json;
using PhoneLink.Core;
using Xunit;

namespace Alrara.Tests;

/// <summary>PhoneLinkHost and PhoneLinkClient over 127.0.0.1, with a tiny "display" module.</summary>
public sealed class LinkTests : IAsyncLifetime
{
    /// <summary>
    /// Stub module. It records the first message type, the first channel as name/session/peer, and
    /// the first disconnected peer id. It answers any message with display.state "live" and echoes
    /// one channel frame back.
    /// </summary>
    private sealed class Module : IPhoneLinkModule, IPhoneLinkMessageHandler
    {
        /// <summary>
        /// TrySetResult keeps only the first event, and later callbacks do nothing instead of
        /// throwing.
        /// </summary>
        public readonly TaskCompletionSource<string> Message = New<string>(), Channel = New<string>(), Gone = New<string>();
        public string CapabilityId => "display";
        /// <summary>
        /// This version is what the PC hello advertises under caps.display (checked in Job1).
        /// </summary>
        public int ProtocolVersion => 1;
        public Task OnPeerConnectedAsync(PeerContext peer, CancellationToken ct) => Task.CompletedTask;
        public void OnPeerDisconnected(PeerContext peer) => Gone.TrySetResult(peer.Id);

        public async Task OnMessageAsync(PeerContext peer, string type, JsonElement message, CancellationToken ct)
        {
            Message.TrySetResult(type);
            await peer.SendJsonAsync(new { type = "display.state", status = "live" });
        }

        public async Task OnChannelAsync(PeerContext peer, LinkChannel channel, CancellationToken ct)
        {
            Channel.TrySetResult($"{channel.Name}/{channel.Session}/{peer.Id}");
            // Echo one frame back as video.
            var f = await channel.ReadAsync(ct);
            // Assumes the client sends a frame before closing. The payload goes back unchanged but
            // typed H264, which Job4 checks.
            await channel.SendAsync(FrameType.H264, f!.Value.Payload, ct);
        }
    }

    private readonly Module _module = new();
    private readonly PinStore _pins = new(null);
    private readonly DeviceIdentity _pc = DeviceIdentity.CreateEphemeral("PC-TEST");
    private readonly DeviceIdentity _tablet = DeviceIdentity.CreateEphemeral("Tab");
    /// <summary>
    /// Shared deadline for every await in a test. It starts when the test instance is built.
    /// </summary>
    private readonly CancellationTokenSource _cts = new(TimeSpan.FromSeconds(20));
    private PhoneLinkHost? _host;

    public Task InitializeAsync() => Task.CompletedTask;
    /// <summary>
    /// Disposing the host releases its listening ports before the next test picks a new block.
    /// </summary>
    public async Task DisposeAsync() { if (_host != null) await _host.DisposeAsync(); }

    /// <summary>
    /// With asynchronous continuations, test code awaiting these tasks does not run inline inside
    /// the host's event or module callback.
    /// </summary>
    private static TaskCompletionSource<T> New<T>() => new(TaskCreationOptions.RunContinuationsAsynchronously);

    /// <summary>
    /// Defaults are a 10-second pairing wait and a 10-minute invite. Tests shorten these to reach
    /// timeout and reissue quickly.
    /// </summary>
    private async Task<PhoneLinkHost> StartHost(TimeSpan? pairingTimeout = null, TimeSpan? inviteLifetime = null)
    {
        // _host is assigned before StartAsync, so DisposeAsync still cleans up if start throws.
        _host = new PhoneLinkHost(new PhoneLinkHostOptions
        {
            Identity = _pc, Pins = _pins, Modules = [_module], PcName = "PC-TEST",
            BasePort = Random.Shared.Next(20000, 60000), PortCount = 20, LoopbackOnly = true, AdvertiseMdns = false,
            PairingTimeout = pairingTimeout ?? TimeSpan.FromSeconds(10), InviteLifetime = inviteLifetime ?? TimeSpan.FromMinutes(10),
        });
        await _host.StartAsync();
        return _host;
    }

    /// <summary>
    /// Only valid after StartHost has set _host.
    /// </summary>
    private Task<PhoneLinkClientSession> Connect() =>
        PhoneLinkClient.ConnectAsync("127.0.0.1", _host!.Port, _tablet, "Tab", "T1", ct: _cts.Token);

    /// <summary>
    /// Also returns on pair.failed, so a refusal surfaces at once instead of running out the token.
    /// Callers then check the type or the reason.
    /// </summary>
    private Task<JsonElement> WaitFor(PhoneLinkClientSession s, string type) =>
        PhoneLinkClient.WaitForAsync(s.Connection, t => t == type || t == "pair.failed", _cts.Token);

    /// <summary>Pairs the tablet with the code the PC shows and returns its live session.</summary>
    private async Task<PhoneLinkClientSession> Pair()
    {
        // The handler is subscribed before connecting so the code event cannot be missed. The
        // caller must have opened the pairing window.
        var code = New<string>();
        _host!.PairingRequested += r => code.TrySetResult(r.Code);
        var s = await Connect();
        // The proof combines the code the PC showed with the client nonce and the PC nonce from
        // the hello.
        await s.Connection.SendJsonAsync(new { t = "pair.confirm", proof = PhoneLinkCrypto.Proof(await code.Task.WaitAsync(_cts.Token), s.Nonce, s.PcNonce) });
        Assert.Equal("pair.ok", LinkConnection.TypeOf(await WaitFor(s, "pair.ok")));
        return s;
    }

    [Fact]
    public async Task Job1_code_from_request_pairs_tablet()
    {
        var host = await StartHost();
        host.PairingWindowOpen = true;
        var asked = New<PairingRequest>();
        var finished = New<PairingRequest>();
        var connected = New<PeerContext>();
        host.PairingRequested += r => asked.TrySetResult(r);
        host.PairingFinished += r => finished.TrySetResult(r);
        host.PeerConnected += p => connected.TrySetResult(p);

        var s = await Pair();
        // Before pairing, the hello reports the tablet as not paired.
        Assert.False(s.PcHello.GetProperty("paired").GetBoolean());
        Assert.Equal(1, s.PcHello.GetProperty("caps").GetProperty("display").GetInt32());
        Assert.Matches("^[0-9]{6}$", (await asked.Task.WaitAsync(_cts.Token)).Code);
        Assert.Equal(PairingOutcome.Completed, (await finished.Task.WaitAsync(_cts.Token)).Outcome);
        Assert.Equal(_tablet.Fingerprint, (await connected.Task.WaitAsync(_cts.Token)).Id);
        // A completed pairing stores the tablet's fingerprint as a pin.
        Assert.True(_pins.Contains(_tablet.Fingerprint));
        Assert.Equal(_pc.Fingerprint, s.Connection.RemoteFingerprint);
        await s.Connection.DisposeAsync();
    }

    [Fact]
    public async Task Job2_paired_tablet_reconnects_until_unpaired()
    {
        var host = await StartHost();
        // Pinning first lets the connection skip pairing entirely, so no window or code is needed.
        _pins.Add(_tablet.Fingerprint, "Tab");

        var connected = New<PeerContext>();
        var dropped = New<PeerContext>();
        host.PeerConnected += p => connected.TrySetResult(p);
        host.PeerDisconnected += p => dropped.TrySetResult(p);
        // The transport string "usb" surfaces on the peer as LinkTransport.Usb.
        var s = await PhoneLinkClient.ConnectAsync("127.0.0.1", host.Port, _tablet, "Tab", "T1", transport: "usb", ct: _cts.Token);
        Assert.True(s.PcHello.GetProperty("paired").GetBoolean());
        var peer = await connected.Task.WaitAsync(_cts.Token);
        Assert.Equal(LinkTransport.Usb, peer.Transport);
        Assert.Contains(host.Peers, p => p.Id == _tablet.Fingerprint);

        // Unpairing a live peer disconnects it, cancels its token, notifies the module and removes
        // the pin.
        host.Unpair(_tablet.Fingerprint);
        Assert.Same(peer, await dropped.Task.WaitAsync(_cts.Token));
        Assert.Equal(_tablet.Fingerprint, await _module.Gone.Task.WaitAsync(_cts.Token));
        Assert.True(peer.Token.IsCancellationRequested);
        Assert.False(peer.IsConnected || _pins.Contains(_tablet.Fingerprint));
        Assert.Empty(host.Peers);

        // Unpinned now, and the window is closed: refused.
        var again = await Connect();
        Assert.False(again.PcHello.GetProperty("paired").GetBoolean());
        // The pairing window was never opened in this test, so the reason is "closed".
        Assert.Equal("closed", (await WaitFor(again, "pair.failed")).GetProperty("reason").GetString());
    }

    [Fact]
    public async Task Job3_wrong_code_deny_and_timeout_end_the_request()
    {
        // A 400 ms pairing timeout makes the third attempt expire quickly.
        var host = await StartHost(pairingTimeout: TimeSpan.FromMilliseconds(400));
        host.PairingWindowOpen = true;
        var finished = new List<PairingOutcome>();
        var allThree = New<bool>();
        bool deny = false;
        // When deny is set, the handler cancels the request the moment it is raised, which yields
        // "denied".
        host.PairingRequested += r => { if (deny) r.Cancel(); };
        // Finished events may arrive on host threads, so the list is locked. The signal fires once
        // the third outcome arrives.
        host.PairingFinished += r => { lock (finished) { finished.Add(r.Outcome); if (finished.Count == 3) allThree.TrySetResult(true); } };

        var s = await Connect();
        await s.Connection.SendJsonAsync(new { t = "pair.confirm", proof = PhoneLinkCrypto.Proof("000000", s.Nonce, s.PcNonce) });
        Assert.Equal("wrong_code", (await WaitFor(s, "pair.failed")).GetProperty("reason").GetString());
        // The PC ends the link after a refusal.
        Assert.Null(await s.Connection.ReadAsync(_cts.Token));

        deny = true;
        s = await Connect();
        Assert.Equal("denied", (await WaitFor(s, "pair.failed")).GetProperty("reason").GetString());

        deny = false;
        // This attempt sends no proof, so only the 400 ms timeout can end it.
        s = await Connect();
        Assert.Equal("timeout", (await WaitFor(s, "pair.failed")).GetProperty("reason").GetString());

        await allThree.Task.WaitAsync(_cts.Token);
        lock (finished) Assert.Equal([PairingOutcome.WrongCode, PairingOutcome.Denied, PairingOutcome.TimedOut], finished);
        Assert.False(_pins.Contains(_tablet.Fingerprint));
    }

    [Fact]
    public async Task Job4_messages_channels_and_ping_reach_the_module()
    {
        var host = await StartHost();
        host.PairingWindowOpen = true;
        var s = await Pair();

        // The PC pings right away; the pong gives RttMicros.
        var ping = await WaitFor(s, "ping");
        await s.Connection.SendJsonAsync(new { t = "pong", ts = ping.GetProperty("ts").GetInt64() });

        await s.Connection.SendJsonAsync(new { t = "display.start", session = "s1" });
        Assert.Equal("display.start", await _module.Message.Task.WaitAsync(_cts.Token));
        Assert.Equal("live", (await WaitFor(s, "display.state")).GetProperty("status").GetString());

        // The channel is a separate connection, bound to the peer by identity and to the session
        // by "s1".
        await using var ch = await PhoneLinkClient.OpenChannelAsync("127.0.0.1", host.Port, _tablet, "display.video", "s1", _cts.Token);
        // A Control frame goes out, and the module echoes its bytes back as H264.
        await ch.SendAsync(FrameType.Control, "{\"t\":\"kf\"}"u8.ToArray(), _cts.Token);
        var echo = await ch.ReadAsync(_cts.Token);
        Assert.Equal(FrameType.H264, echo!.Value.Type);
        Assert.Equal("{\"t\":\"kf\"}"u8.ToArray(), echo.Value.Payload.ToArray());
        Assert.Equal($"display.video/s1/{_tablet.Fingerprint}", await _module.Channel.Task.WaitAsync(_cts.Token));

        // The pong answered earlier has produced a positive round-trip time.
        Assert.True(host.Peers.Single().RttMicros > 0);

        // A channel from a device that is not a connected peer is closed at once.
        var stranger = DeviceIdentity.CreateEphemeral("Stranger");
        await using var bad = await PhoneLinkClient.OpenChannelAsync("127.0.0.1", host.Port, stranger, "display.video", "s1", _cts.Token);
        Assert.Null(await bad.ReadAsync(_cts.Token));
        await s.Connection.DisposeAsync();
    }

    [Fact]
    public async Task Job5_invite_carries_address_and_fingerprint_and_is_reissued()
    {
        // A one-second lifetime makes the host reissue the invite well within the test deadline.
        var host = await StartHost(inviteLifetime: TimeSpan.FromSeconds(1));
        var first = host.CurrentInvite;
        Assert.Equal($"phonelink://pair?host=PC-TEST&port={host.Port}&fp={_pc.Fingerprint}&name=PC-TEST&exp={first.Expires.ToUnixTimeSeconds()}", first.Uri);

        var changed = New<PairingInvite>();
        host.InviteChanged += i => changed.TrySetResult(i);
        // The handler is attached after the first invite is read, so it sees the reissue and not
        // the initial one.
        var next = await changed.Task.WaitAsync(_cts.Token);
        Assert.True(next.Expires > first.Expires);
        Assert.NotEqual(first.Uri, next.Uri);
        Assert.Same(next, host.CurrentInvite);
    }

    [Fact]
    public async Task Framing_rejects_oversize_and_truncated_frames()
    {
        // Frame header: a type byte, then a big-endian int32 payload length, five bytes in all.
        static byte[] Header(int len) { var h = new byte[5]; h[0] = 1; BinaryPrimitives.WriteInt32BigEndian(h.AsSpan(1), len); return h; }
        static LinkConnection Over(byte[] bytes) => new(new MemoryStream(bytes), "x");

        // A declared length one over MaxPayload must throw.
        await Assert.ThrowsAnyAsync<IOException>(() => Over(Header(LinkConnection.MaxPayload + 1)).ReadAsync());
        // The header promises 10 payload bytes but only 3 follow.
        await Assert.ThrowsAnyAsync<IOException>(() => Over([.. Header(10), 1, 2, 3]).ReadAsync());
        // The stream ends inside a header.
        await Assert.ThrowsAnyAsync<IOException>(() => Over([1, 0, 0]).ReadAsync());

        // A whole frame reads back; the end right after it is a clean close.
        var ok = Over([.. Header(2), (byte)'{', (byte)'}']);
        Assert.Equal(2, (await ok.ReadAsync())!.Value.Payload.Length);
        Assert.Null(await ok.ReadAsync());
    }
}
