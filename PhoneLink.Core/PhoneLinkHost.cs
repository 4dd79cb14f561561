/*
 * Accepts tablets over TLS and sorts each connection by its first control frame: a "hello" becomes
 * a control link, and an "open" becomes a data channel. A control link from an unpinned
 * fingerprint must pass one code-based pairing attempt while the window is open. After that it
 * runs as a peer whose messages are routed to modules by capability prefix. Peers are keyed by
 * certificate fingerprint, and a channel attaches to the connected peer with the same fingerprint.
 * StartAsync must run first, because it binds the port that invites, mDNS and the accept loop
 * depend on.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using Makaretu.Dns;

namespace PhoneLink.Core;

/// <summary>
/// The PC side of the link: accepts tablets over TLS, pairs them with a 6-digit code, keeps the
/// paired ones as peers and hands their messages and channels to the modules.
/// </summary>
public sealed class PhoneLinkHost : IAsyncDisposable
{
    /// <summary>
    /// Covers only the TLS handshake and the first frame; after the connection is classified, only
    /// the host token (and later the peer token) can end it.
    /// </summary>
    private static readonly TimeSpan HandshakeTimeout = TimeSpan.FromSeconds(10);
    /// <summary>
    /// Each ping carries a monotonic timestamp that the tablet echoes in its pong, and
    /// OnControlAsync turns that into RttMicros.
    /// </summary>
    private static readonly TimeSpan PingInterval = TimeSpan.FromSeconds(3);

    private readonly PhoneLinkHostOptions _o;
    private readonly CancellationTokenSource _stop = new();
    /// <summary>
    /// At most one peer per certificate fingerprint; RunPeerAsync removes only its own entry, so a
    /// replacement registered under the same key survives the old link's cleanup.
    /// </summary>
    private readonly ConcurrentDictionary<string, PeerContext> _peers = new();
    /// <summary>
    /// Guards _invite, which is written by the timer thread, the PairingWindowOpen setter and
    /// StartAsync, and read by CurrentInvite.
    /// </summary>
    private readonly object _inviteGate = new();
    private TcpListener? _listener;
    private Task? _acceptLoop;
    private Timer? _inviteTimer;
    private MulticastService? _mdns;
    private ServiceDiscovery? _sd;
    /// <summary>
    /// Volatile because connection tasks read it during the hello and again after the pairing
    /// proof, while the UI thread may change it at any time.
    /// </summary>
    private volatile bool _windowOpen;
    private PairingInvite? _invite;

    public PhoneLinkHost(PhoneLinkHostOptions o) { _o = o; }

    public event Action<PeerContext>? PeerConnected;
    public event Action<PeerContext>? PeerDisconnected;
    public event Action<PairingRequest>? PairingRequested;
    public event Action<PairingRequest>? PairingFinished;
    public event Action<PairingInvite>? InviteChanged;

    /// <summary>The port listened on (valid after StartAsync).</summary>
    public int Port { get; private set; }
    public string PcName => _o.PcName;
    /// <summary>
    /// A snapshot array, so callers may enumerate it while peers come and go.
    /// </summary>
    public IReadOnlyList<PeerContext> Peers => _peers.Values.ToArray();

    /// <summary>While open, unpaired tablets may ask to pair; opening it issues a fresh invite.</summary>
    public bool PairingWindowOpen
    {
        get => _windowOpen;
        set
        {
            // Only a closed-to-open transition issues a new invite; setting true again keeps the
            // current one, and closing does not replace it.
            bool opened = value && !_windowOpen;
            _windowOpen = value;
            if (opened) ReissueInvite();
        }
    }

    public PairingInvite CurrentInvite
    {
        // Created lazily on first read; before StartAsync, Port is still 0, so an early invite
        // names port 0 until StartAsync reissues it.
        get { lock (_inviteGate) return _invite ??= NewInvite(); }
    }

    public Task StartAsync(CancellationToken ct = default)
    {
        // Tries ports from BasePort through BasePort + PortCount - 1 and stops at the first that
        // starts; e.g. 5000 and 3 tries 5000, 5001 and 5002. With PortCount of 0 or less, no port
        // is tried and the IOException below is thrown.
        for (int port = _o.BasePort; port < _o.BasePort + _o.PortCount && _listener == null; port++)
        {
            ct.ThrowIfCancellationRequested();
            // Both IPv4 and IPv6 where the machine has IPv6: the mDNS advert names the addresses of both.
            var l = _o.LoopbackOnly ? new TcpListener(IPAddress.Loopback, port) : TcpListener.Create(port);
            try { l.Start(); }
            catch (SocketException) { l.Dispose(); continue; }   // taken: try the next one
            _listener = l;
            Port = port;
        }
        if (_listener == null)
            throw new IOException($"No free port in {_o.BasePort}..{_o.BasePort + _o.PortCount - 1}");
        PhoneLinkLog.Info($"PhoneLink listening on {_listener.LocalEndpoint} as {PcName} ({_o.Identity.Fingerprint})");

        // The invite names the port, so it is issued again now that the port is known.
        ReissueInvite();
        // First fires one InviteLifetime after start, then every InviteLifetime, so a fresh invite
        // replaces each one as it expires.
        _inviteTimer = new Timer(_ => ReissueInvite(), null, _o.InviteLifetime, _o.InviteLifetime);
        if (_o.AdvertiseMdns && !_o.LoopbackOnly) StartMdns();
        // Not awaited here, so StartAsync returns at once; DisposeAsync awaits the loop instead.
        _acceptLoop = AcceptLoopAsync(_stop.Token);
        return Task.CompletedTask;
    }

    /// <summary>Forgets the tablet and drops its connection; it must pair again.</summary>
    public void Unpair(string id)
    {
        // The pin is removed before the link is dropped, so a tablet that reconnects right away is
        // treated as unpaired.
        _o.Pins.Remove(id);
        if (_peers.TryGetValue(id, out var peer)) peer.Drop();
    }

    public async ValueTask DisposeAsync()
    {
        // Cancelling first lets the accept loop and connection handlers treat the errors caused by
        // stopping the listener as shutdown rather than logging them.
        _stop.Cancel();
        _listener?.Stop();
        _inviteTimer?.Dispose();
        if (_sd != null)
        {
            try { _sd.Unadvertise(); } catch (Exception e) { PhoneLinkLog.Error("mDNS goodbye", e); }
            _sd.Dispose();
        }
        _mdns?.Stop();
        _mdns?.Dispose();
        // Each drop ends that peer's RunPeerAsync, whose finally runs the module disconnect steps.
        foreach (var p in _peers.Values) p.Drop();
        if (_acceptLoop != null) await _acceptLoop.ConfigureAwait(false);
    }

    // ---- invites --------------------------------------------------------------------------

    private PairingInvite NewInvite()
    {
        // Everything a tablet needs to reach the PC (name for mDNS, port) and to trust it (fingerprint).
        var exp = DateTimeOffset.UtcNow + _o.InviteLifetime;
        // The escaped PC name serves as both the host (the mDNS name) and the display name; exp is
        // the expiry in Unix seconds.
        var name = Uri.EscapeDataString(PcName);
        return new PairingInvite(
            $"phonelink://pair?host={name}&port={Port}&fp={_o.Identity.Fingerprint}&name={name}&exp={exp.ToUnixTimeSeconds()}",
            exp);
    }

    private void ReissueInvite()
    {
        PairingInvite inv;
        // InviteChanged is raised outside the lock, so a handler may read CurrentInvite, which
        // takes the lock itself.
        lock (_inviteGate) _invite = inv = NewInvite();
        InviteChanged?.Invoke(inv);
    }

    private void StartMdns()
    {
        try
        {
            _mdns = new MulticastService();
            _sd = new ServiceDiscovery(_mdns);
            // The TXT properties carry the fingerprint and name, so a tablet that finds the
            // service can know which certificate to expect before it connects.
            var profile = new ServiceProfile(_o.MdnsInstanceName ?? PcName, "_phonelink._tcp", (ushort)Port);
            profile.AddProperty("fp", _o.Identity.Fingerprint);
            profile.AddProperty("name", PcName);
            _sd.Advertise(profile);
            _mdns.Start();
            // Announce blocks for its one-second repeat; start must not wait for it.
            _ = Task.Run(() =>
            {
                // Runs on a pool thread, so its exceptions are caught and logged here rather than
                // surfacing anywhere.
                try { _sd.Announce(profile); } catch (Exception e) { PhoneLinkLog.Error("mDNS announce", e); }
            });
        }
        // No multicast-capable interface: tablets can still come by invite or USB.
        catch (Exception e) { PhoneLinkLog.Error("mDNS advert", e); }
    }

    // ---- connections ----------------------------------------------------------------------

    private async Task AcceptLoopAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            TcpClient tcp;
            // _listener is set, because StartAsync starts this loop only after a port was bound.
            try { tcp = await _listener!.AcceptTcpClientAsync(ct).ConfigureAwait(false); }
            catch (OperationCanceledException) { break; }
            catch (ObjectDisposedException) { break; }
            catch (SocketException e)
            {
                // A socket error after stop is part of shutdown; any other one is logged and
                // accepting continues.
                if (ct.IsCancellationRequested) break;
                PhoneLinkLog.Warn("accept: " + e.Message);
                continue;
            }
            tcp.NoDelay = true;
            // Each connection runs unawaited; HandleAsync catches its own exceptions, so none go
            // unobserved.
            _ = HandleAsync(tcp, ct);
        }
    }

    /// <summary>The first frame decides what a connection is: a control link (hello) or a channel (open).</summary>
    private async Task HandleAsync(TcpClient tcp, CancellationToken ct)
    {
        LinkConnection? conn = null;
        // Set once RunControlAsync or RunChannelAsync owns the connection (each disposes it with
        // await using); until then the finally below disposes it.
        bool handedOver = false;
        try
        {
            JsonElement first;
            // The linked source applies the handshake timeout on top of host shutdown and is
            // disposed before the connection is handed on.
            using (var hs = CancellationTokenSource.CreateLinkedTokenSource(ct))
            {
                hs.CancelAfter(HandshakeTimeout);
                conn = await Tls.AcceptAsync(tcp.GetStream(), _o.Identity, hs.Token).ConfigureAwait(false);
                var f = await conn.ReadAsync(hs.Token).ConfigureAwait(false);
                // A closed connection (null) or a non-control first frame ends the connection
                // without any reply.
                if (f is not { Type: FrameType.Control } frame) return;
                first = LinkConnection.ParseJson(frame.Payload);
            }
            switch (LinkConnection.TypeOf(first))
            {
                // Set before the await, so the finally below does not dispose a connection the
                // callee already disposed, even when the callee throws.
                case "hello": handedOver = true; await RunControlAsync(conn, first, ct).ConfigureAwait(false); break;
                case "open": handedOver = true; await RunChannelAsync(conn, first).ConfigureAwait(false); break;
                default: PhoneLinkLog.Warn("link: unexpected first message " + LinkConnection.TypeOf(first)); break;
            }
        }
        catch (Exception e)
        {
            // A handshake timeout arrives here as a cancellation while ct is still live, so it is
            // logged; errors during shutdown are not.
            if (!ct.IsCancellationRequested) PhoneLinkLog.Info("link: connection ended: " + e.Message);
        }
        finally
        {
            // Once TLS has produced a connection, that connection is disposed; otherwise the bare
            // TcpClient is.
            if (conn != null && !handedOver) await conn.DisposeAsync().ConfigureAwait(false);
            else if (conn == null) tcp.Dispose();
        }
    }

    private async Task RunControlAsync(LinkConnection conn, JsonElement hello, CancellationToken ct)
    {
        // Disposes the connection on every path out of the control link, including pairing failure
        // and the closed-window reply.
        await using var owned = conn.ConfigureAwait(false);
        // The certificate fingerprint from TLS is the device identity; the hello's name is only a
        // label.
        var fp = conn.RemoteFingerprint;
        // Falls back to "Tablet" when device is not an object or its name is not a string.
        var name = hello.TryGetProperty("device", out var d) && d.ValueKind == JsonValueKind.Object
                   && d.TryGetProperty("name", out var n) && n.ValueKind == JsonValueKind.String ? n.GetString()! : "Tablet";
        // Only the exact string "usb" selects USB; a missing or other value means Wi-Fi.
        var transport = hello.TryGetProperty("transport", out var tr) && tr.ValueKind == JsonValueKind.String
                        && tr.GetString() == "usb" ? LinkTransport.Usb : LinkTransport.Wifi;
        // A missing nonce or bad Base64Url throws; HandleAsync logs it and the connection ends
        // before any reply.
        var tabletNonce = Base64Url.Decode(hello.GetProperty("nonce").GetString()!);
        var pcNonce = PhoneLinkCrypto.NewNonce();
        // Checked before the hello is sent, because the hello tells the tablet whether it must
        // pair.
        bool paired = _o.Pins.Contains(fp);
        // A reconnecting tablet replaces its stale link. The old link's disconnect steps run and its
        // channels end before the hello, so neither the modules nor a channel opened on the hello
        // meet the old link in the new one's place.
        if (_peers.TryGetValue(fp, out var stale)) { stale.Drop(); await stale.Ended.Task.WaitAsync(ct).ConfigureAwait(false); }

        // Capability id to protocol version; a later module or extra capability with the same key
        // overwrites an earlier one.
        var caps = new Dictionary<string, int>();
        foreach (var m in _o.Modules)
        {
            caps[m.CapabilityId] = m.ProtocolVersion;
            if (m is IPhoneLinkExtraCaps x) foreach (var kv in x.ExtraCaps) caps[kv.Key] = kv.Value;
        }
        await conn.SendJsonAsync(new
        {
            t = "hello", proto = 1, pc = PcName, nonce = Base64Url.Encode(pcNonce), caps, paired,
        }, ct).ConfigureAwait(false);

        if (!paired)
        {
            // An unpinned tablet with the window closed gets pair.failed "closed"; returning
            // disposes the connection.
            if (!_windowOpen)
            {
                PhoneLinkLog.Info($"link: {name} is not paired and pairing is closed");
                await conn.SendJsonAsync(new { t = "pair.failed", reason = "closed" }, ct).ConfigureAwait(false);
                return;
            }
            // A failed attempt ends the connection; on success, the same connection carries
            // straight on as a peer.
            if (!await PairAsync(conn, fp, name, tabletNonce, pcNonce, ct).ConfigureAwait(false)) return;
        }
        await RunPeerAsync(conn, fp, name, transport, ct).ConfigureAwait(false);
    }

    /// <summary>One pairing attempt; true when the tablet is now pinned.</summary>
    private async Task<bool> PairAsync(LinkConnection conn, string fp, string name, byte[] tabletNonce, byte[] pcNonce, CancellationToken ct)
    {
        // A fresh random code that only the PC shows: the proof then shows that the tablet's user read it.
        var code = PhoneLinkCrypto.NewCode();
        // The UI receives this through PairingRequested, shows Code, and may call Cancel to deny.
        var req = new PairingRequest(fp, name, code);
        PhoneLinkLog.Info($"link: pairing request from {name}");
        PairingRequested?.Invoke(req);

        // Any of host shutdown, Deny or PairingTimeout ends the wait for pair.confirm.
        using var limit = CancellationTokenSource.CreateLinkedTokenSource(ct, req.Denied);
        limit.CancelAfter(_o.PairingTimeout);
        // Stays Disconnected when the tablet closes the link (a null read) before confirming.
        var outcome = PairingOutcome.Disconnected;
        try
        {
            while (true)
            {
                var f = await conn.ReadAsync(limit.Token).ConfigureAwait(false);
                if (f is null) break;
                // Non-control frames, unparsable JSON and other message types are skipped; only
                // the first pair.confirm decides, so a wrong code ends this attempt.
                if (f.Value.Type != FrameType.Control) continue;
                JsonElement o;
                try { o = LinkConnection.ParseJson(f.Value.Payload); } catch (JsonException) { continue; }
                if (LinkConnection.TypeOf(o) != "pair.confirm") continue;
                var proof = o.TryGetProperty("proof", out var p) && p.ValueKind == JsonValueKind.String ? p.GetString() : null;
                // The expected proof is recomputed from the code and both nonces; a missing or
                // non-string proof becomes null and counts as WrongCode.
                outcome = !PhoneLinkCrypto.ProofMatches(PhoneLinkCrypto.Proof(code, tabletNonce, pcNonce), proof) ? PairingOutcome.WrongCode
                    // The window may have closed while the user was typing.
                    : !_windowOpen ? PairingOutcome.Closed
                    : PairingOutcome.Completed;
                break;
            }
        }
        catch (OperationCanceledException)
        {
            // Deny is checked first, so it wins even if the timeout fired too; host shutdown
            // counts as Closed; anything else is a timeout.
            outcome = req.Denied.IsCancellationRequested ? PairingOutcome.Denied
                : ct.IsCancellationRequested ? PairingOutcome.Closed
                : PairingOutcome.TimedOut;
        }
        catch (IOException) { outcome = PairingOutcome.Disconnected; }

        try
        {
            if (outcome == PairingOutcome.Completed)
            {
                // The pin is stored before pair.ok is sent; if that send fails, the pin stays but
                // the outcome becomes Disconnected and false is returned.
                _o.Pins.Add(fp, name);
                await conn.SendJsonAsync(new { t = "pair.ok" }, ct).ConfigureAwait(false);
            }
            else if (outcome != PairingOutcome.Disconnected)
            {
                var reason = outcome switch
                {
                    PairingOutcome.WrongCode => "wrong_code",
                    PairingOutcome.Denied => "denied",
                    PairingOutcome.TimedOut => "timeout",
                    _ => "closed",
                };
                // Sent with no token, so the reason still goes out when ct is already cancelled,
                // as in the Closed outcome caused by shutdown.
                await conn.SendJsonAsync(new { t = "pair.failed", reason }, CancellationToken.None).ConfigureAwait(false);
            }
        }
        catch (IOException) { if (outcome == PairingOutcome.Completed) outcome = PairingOutcome.Disconnected; }
        finally
        {
            // Every attempt sets Outcome and raises PairingFinished, whether the sends succeeded
            // or not.
            req.Outcome = outcome;
            PhoneLinkLog.Info($"link: pairing with {name}: {outcome}");
            PairingFinished?.Invoke(req);
        }
        return outcome == PairingOutcome.Completed;
    }

    private async Task RunPeerAsync(LinkConnection conn, string fp, string name, LinkTransport transport, CancellationToken ct)
    {
        // Linked to the host token, so shutdown cancels every peer; it is disposed only after all
        // the peer's channels have ended.
        var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        var peer = new PeerContext(fp, name, transport, conn, cts);
        // If another link registered this fingerprint after the stale check, that link is dropped
        // and this one replaces it.
        _peers.AddOrUpdate(fp, peer, (_, old) => { old.Drop(); return peer; });
        PhoneLinkLog.Info($"link: {name} connected over {transport}");
        try
        {
            foreach (var m in _o.Modules)
            {
                // Modules are notified one at a time in list order; a failing module is logged and
                // the rest are still notified.
                try { await m.OnPeerConnectedAsync(peer, peer.Token).ConfigureAwait(false); }
                catch (Exception e) { PhoneLinkLog.Error($"{m.CapabilityId}: peer connected", e); }
            }
            PeerConnected?.Invoke(peer);
            // Unawaited; it stops when the peer token is cancelled or a send fails.
            _ = PingLoopAsync(peer);

            while (await conn.ReadAsync(peer.Token).ConfigureAwait(false) is { } f)
            {
                if (f.Type != FrameType.Control) continue;
                JsonElement o;
                try { o = LinkConnection.ParseJson(f.Payload); } catch (JsonException) { continue; }
                var type = LinkConnection.TypeOf(o);
                if (type is null) continue;
                // Messages are handled one after another, so a slow handler delays reading the
                // next frame, pongs included.
                await OnControlAsync(peer, type, o).ConfigureAwait(false);
            }
        }
        catch (Exception e) when (e is IOException or OperationCanceledException)
        {
            // After Drop or shutdown has cancelled the peer token, the resulting error is expected
            // and not logged.
            if (!peer.Token.IsCancellationRequested) PhoneLinkLog.Info($"link: {name}: {e.Message}");
        }
        finally
        {
            // Cancelling first stops the ping loop and, through each channel's registration,
            // disposes the channel connections.
            cts.Cancel();
            // Removes the entry only if it still holds this peer, so a newer link for the same
            // fingerprint is kept.
            _peers.TryRemove(new KeyValuePair<string, PeerContext>(fp, peer));
            PhoneLinkLog.Info($"link: {name} disconnected");
            foreach (var m in _o.Modules)
            {
                try { m.OnPeerDisconnected(peer); }
                catch (Exception e) { PhoneLinkLog.Error($"{m.CapabilityId}: peer disconnected", e); }
            }
            PeerDisconnected?.Invoke(peer);
            Task[] channels;
            // Copied under the lock because RunChannelAsync may still be adding to the list.
            lock (peer.Channels) channels = [.. peer.Channels];
            // Ended is signalled only after every channel task finishes; RunControlAsync relies on
            // this when it replaces a stale link.
            try { await Task.WhenAll(channels).ConfigureAwait(false); } catch (Exception) { /* each channel logs its own end */ }
            cts.Dispose();
            peer.Ended.TrySetResult();
        }
    }

    private async Task OnControlAsync(PeerContext peer, string type, JsonElement o)
    {
        if (type == "pong")
        {
            if (o.TryGetProperty("ts", out var ts) && ts.TryGetInt64(out var sent))
                peer.RttMicros = Math.Max(1, NowMicros() - sent);
            return;
        }
        // The first message-handling module in list order wins, matching either its exact id or
        // that id followed by a dot: "display.start" goes to "display", but "displayx" does not.
        var handler = _o.Modules.FirstOrDefault(m => m is IPhoneLinkMessageHandler
                                                     && (type == m.CapabilityId || type.StartsWith(m.CapabilityId + ".", StringComparison.Ordinal)));
        if (handler is null) { PhoneLinkLog.Debug($"link: no module for {type}"); return; }
        // A module's fault ends that message, not the link.
        try { await ((IPhoneLinkMessageHandler)handler).OnMessageAsync(peer, type, o, peer.Token).ConfigureAwait(false); }
        catch (OperationCanceledException) when (peer.Token.IsCancellationRequested) { throw; }
        catch (Exception e) { PhoneLinkLog.Error($"{type} from {peer.Name}", e); }
    }

    private async Task PingLoopAsync(PeerContext peer)
    {
        try
        {
            while (!peer.Token.IsCancellationRequested)
            {
                await peer.Connection.SendJsonAsync(new { t = "ping", ts = NowMicros() }, peer.Token).ConfigureAwait(false);
                await Task.Delay(PingInterval, peer.Token).ConfigureAwait(false);
            }
        }
        catch (Exception e) when (e is IOException or OperationCanceledException) { /* the read loop sees the link end */ }
    }

    /// <summary>
    /// A monotonic clock converted to microseconds; e.g. Frequency 10_000_000 and timestamp
    /// 25_000_000 give 2_500_000.
    /// </summary>
    private static long NowMicros() => (long)(Stopwatch.GetTimestamp() * 1_000_000.0 / Stopwatch.Frequency);

    /// <summary>A data connection: it belongs to the connected peer with the same certificate.</summary>
    private async Task RunChannelAsync(LinkConnection conn, JsonElement open)
    {
        await using var owned = conn.ConfigureAwait(false);
        // An empty string when "ch" is missing or not a string; it then matches no module.
        var ch = open.TryGetProperty("ch", out var c) && c.ValueKind == JsonValueKind.String ? c.GetString()! : "";
        // A tablet may open a channel as soon as it reads the hello or pair.ok, a moment before the PC
        // has registered it as a peer: give that a short while.
        PeerContext? peer = null;
        // Up to 20 polls 100 ms apart (about two seconds); the delay uses the host stop token, so
        // shutdown ends the wait with a cancellation caught in HandleAsync.
        for (int wait = 0; wait < 20 && !(_peers.TryGetValue(conn.RemoteFingerprint, out peer) && peer.IsConnected); wait++)
            await Task.Delay(100, _stop.Token).ConfigureAwait(false);
        if (peer is not { IsConnected: true })
        {
            PhoneLinkLog.Warn($"link: channel {ch} from a device that is not a connected peer");
            return;
        }
        // The capability is the text before the first dot: "display.video" routes to the module
        // whose id is exactly "display", whether or not it handles messages.
        var cap = ch.Split('.')[0];
        var module = _o.Modules.FirstOrDefault(m => m.CapabilityId == cap);
        if (module is null) { PhoneLinkLog.Warn($"link: no module for channel {ch}"); return; }
        var session = open.TryGetProperty("session", out var s) && s.ValueKind == JsonValueKind.String ? s.GetString() : null;
        // A module reading with its own token still sees the channel end when the peer goes.
        using var reg = peer.Token.Register(() => _ = conn.DisposeAsync().AsTask());
        try
        {
            var run = module.OnChannelAsync(peer, new LinkChannel(ch, session, conn), peer.Token);
            // Recorded so RunPeerAsync waits for this channel before signalling Ended.
            lock (peer.Channels) peer.Channels.Add(run);
            await run.ConfigureAwait(false);
        }
        catch (Exception e) when (e is IOException or OperationCanceledException) { /* channel or peer gone */ }
        catch (Exception e) { PhoneLinkLog.Error($"channel {ch}", e); }
    }
}
