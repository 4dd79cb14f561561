using System.Diagnostics;
using System.Text;
using System.Text.Json;
using System.Threading.Channels;
using PhoneLink.Core;
using Alrara.Display.Audio;
using Alrara.Display.Capture;
using Alrara.Display.Input;
using Alrara.Display.Protocol;
using Alrara.Display.VirtualDisplay;

namespace Alrara.Display;

/// <summary>
/// The `display` capability. One active session at a time. The PC decides what happens
/// and the phone renders it:
///
/// display.start  {session, mode, size, hz, bitrateKbps, quality, side, dpi, audio, maxContacts}
///   -> attaches the virtual display for extend, opens display.video (Annex-B H.264 +
///      `kf` controls), display.input if input is enabled, display.audio on demand;
///      replies with display.state.
/// display.set    {mode | size | hz | bitrateKbps | quality | side | dpi | audio | maxContacts}
/// display.stop   {}             <- detaches
/// display.windows {count}       <- sent after the display is detached
///
/// Mode resolution is final: the driver is checked once when the session starts. If the peer
/// asks for extend and the driver isn't there, it gets mirror with reason "driver" and there
/// is no second chance.
/// </summary>
public sealed partial class DisplayModule : IPhoneLinkModule, IPhoneLinkMessageHandler, IPhoneLinkExtraCaps, IDisposable
{
    private sealed class Session
    {
        public required PeerContext Peer;
        public required DisplayRequest Request;
        public DisplayMode Mode;                       // what's actually running (can differ from Request after a refusal)
        public DisplayStatus Status;
        public string? Reason;                         // "driver" when the peer asked for extend and lost
        public MonitorDesc? Monitor;                   // the monitor we're captured from
        public bool TargetReady;                       // monitor + layout decided; EnsurePipelineAsync waits for it
        public CoordinateMapper? Mapper;               // null until the target is prepared
        public CaptureSession? Capture;
        public LinkChannel? Video;
        public LinkChannel? Audio;
        public Channel<EncodedFrame>? Queue;
        public Task? Sender;
        public CancellationTokenSource Cts = new();
        public readonly SemaphoreSlim PipelineGate = new(1, 1);  // EnsurePipeline/StopPipeline never overlap
        public AudioLoopback? Loopback;
        public bool ConfigSent;
        public bool PcLocked;
        public bool SoftwareFallback;                  // sticky for the session once the hardware encoder falls behind
        public string Driver = "ok";                   // "ok" | "missing" | "unsupported" for display.state
        public int ScalePercent = 100;

        // per-second telemetry
        public double LastDecodeMs;
        public long FramesQueued, FramesDroppedNet;
        public CaptureStats LastStats;
        public readonly List<double> AckDelays = new();
        public int DelayMs;
    }

    private readonly VirtualDisplayController _vdc;
    private readonly IInputSink _input;
    private readonly DisplayModuleOptions _o;
    private Session? _active;
    private CancellationTokenSource? _pendingDetach;    // cancelled by a new session during the grace window
    private readonly bool _audioAvailable;
    private readonly object _gate = new();

    public DisplayModule(VirtualDisplayController? vdc = null, IInputSink? input = null,
        DisplayModuleOptions? options = null)
    {
        _o = options ?? new DisplayModuleOptions();
        _vdc = vdc ?? new VirtualDisplayController();
        _input = input ?? (_o.InjectInput ? new InputInjector(true) : new RecordingInputSink());
        if (_input is RecordingInputSink r)
            r.Logged += line => PhoneLinkLog.Debug($"input (not injected): {line}");
        _audioAvailable = AudioLoopback.IsAvailable();
    }

    public string CapabilityId => DisplayWire.Capability;
    public int ProtocolVersion => 1;
    public IReadOnlyDictionary<string, int> ExtraCaps =>
        _audioAvailable ? new Dictionary<string, int> { ["audio"] = 1 } : new Dictionary<string, int>();

    public VirtualDisplayController VirtualDisplay => _vdc;
    public IInputSink Input => _input;
    public event Action? Changed;

    /// <summary>Immutable view for the UI. Null when idle.</summary>
    public DisplaySnapshot? Snapshot
    {
        get
        {
            var s = _active;
            if (s == null) return null;
            var r = s.Request;
            return new DisplaySnapshot(s.Peer.Id, s.Peer.Name, s.Peer.Transport, s.Status, s.Mode, r.Mode, r.Width, r.Height,
                r.Hz, s.Driver, s.Reason, s.Monitor?.DeviceName, s.ScalePercent, r.Side,
                s.LastStats.EncodeFps, s.LastStats.EncodeMsAvg + s.LastStats.ConvertMsAvg, s.LastStats.Kbps,
                s.DelayMs, s.LastStats.EncoderName ?? "");
        }
    }

    // ---- control channel ----------------------------------------------------------------

    public Task OnPeerConnectedAsync(PeerContext peer, CancellationToken ct)
    {
        Changed?.Invoke();
        return Task.CompletedTask;
    }

    public void OnPeerDisconnected(PeerContext peer)
    {
        Session? s;
        // Only the peer owning the active session stops it; other disconnects only refresh the UI.
        lock (_gate) s = _active?.Peer == peer ? _active : null;
        if (s != null)
        {
            PhoneLinkLog.Info($"display: link lost with {peer.Name}; stopping");
            // Not awaited: detach after the grace window lets a quick reconnect resume on the same
            // display.
            _ = StopSessionAsync(s, notifyPeer: false, detachAfter: _o.DetachGrace);
        }
        Changed?.Invoke();
    }

    public async Task OnMessageAsync(PeerContext peer, string type, JsonElement message, CancellationToken ct)
    {
        switch (type)
        {
            case "display.start":
                await StartAsync(peer, DisplayRequest.Parse(message), ct).ConfigureAwait(false);
                break;
            case "display.set":
                Session? cur;
                lock (_gate) cur = _active?.Peer == peer ? _active : null;
                if (cur != null) await ApplySetAsync(cur, DisplayRequest.Parse(message, cur.Request), ct).ConfigureAwait(false);
                break;
            case "display.stop":
                Session? st;
                lock (_gate) st = _active?.Peer == peer ? _active : null;
                if (st != null) await StopSessionAsync(st, notifyPeer: true, detachAfter: TimeSpan.Zero).ConfigureAwait(false);
                break;
        }
    }

    private async Task StartAsync(PeerContext peer, DisplayRequest req, CancellationToken ct)
    {
        Session? old;
        lock (_gate)
        {
            old = _active;
            // Only a live, connected session of another peer blocks; a stopped or disconnected one
            // is replaced.
            if (old != null && old.Peer.Id != peer.Id && old.Peer.IsConnected && old.Status != DisplayStatus.Stopped)
            {
                // One session per PC; the second one is refused rather than hijacking the display.
                _ = SendStateAsync(peer, req, DisplayStatus.Error, req.Mode, "ok", "busy", null);
                return;
            }
        }
        // Cancelling here makes the pending StopSessionAsync return without detaching, so the same
        // virtual display can be reused.
        _pendingDetach?.Cancel();   // reconnect (or another peer) inside the grace window cancels the detach

        // The old monitor is kept only when both old and new sessions extend; anything else
        // detaches it.
        if (old != null) await StopPipelineAsync(old, keepMonitor: old.Request.Mode == DisplayMode.Extend && req.Mode == DisplayMode.Extend).ConfigureAwait(false);
        var s = new Session { Peer = peer, Request = req, Mode = req.Mode, Driver = DriverWire(_vdc.Driver) };
        // The same peer keeps its open channels and monitor; a different peer's channels and
        // monitor are not inherited.
        if (old != null && old.Peer.Id == peer.Id) { s.Video = old.Video; s.Audio = old.Audio; s.Monitor = old.Monitor; }
        lock (_gate) _active = s;
        PhoneLinkLog.Info($"display.start from {peer.Name}: {req.ModeName} {req.Width}x{req.Height}@{req.Hz} side {req.SideName} dpi {req.Dpi} {req.Quality} contacts {req.MaxContacts} audio {req.Audio}");

        await SendStateAsync(s).ConfigureAwait(false);   // "starting"
        await PrepareTargetAsync(s, ct).ConfigureAwait(false);
        await EnsurePipelineAsync(s).ConfigureAwait(false);
        Changed?.Invoke();
    }

    /// <summary>Resolve `s.Monitor`, the mode and the coordinate mapper. TargetReady is false meanwhile,
    /// so EnsurePipelineAsync doesn't start on a half-decided target.</summary>
    private async Task PrepareTargetAsync(Session s, CancellationToken ct)
    {
        // Cleared around the whole preparation so a video channel arriving meanwhile finds
        // TargetReady false and waits for the next EnsurePipelineAsync call.
        s.TargetReady = false;
        await PrepareTargetCoreAsync(s, ct).ConfigureAwait(false);
        s.TargetReady = true;
    }

    private async Task PrepareTargetCoreAsync(Session s, CancellationToken ct)
    {
        var r = s.Request;
        if (r.Mode == DisplayMode.Extend)
        {
            AttachResult att;
            // Reusing the attached monitor only when the driver still reports it current and the
            // size matches; otherwise a fresh attach.
            if (s.Monitor != null && _vdc.CurrentMonitor == s.Monitor.DeviceName && SameSize(s.Monitor, r))
                att = new AttachResult(DriverState.Enabled, s.Monitor);   // back at the same size: nothing to restart
            else
                att = await _vdc.AttachAsync(r, ct).ConfigureAwait(false);
            s.Driver = att.DriverWire;

            if (att.Ok)
            {
                // An already attached display only gets rearranged.
                if (s.Monitor != null) _vdc.Rearrange(r);
                // The monitor is looked up again by device name to get current bounds; the attach
                // result is the fallback if lookup fails.
                s.Monitor = Monitors.ByDevice(att.Monitor!.DeviceName) ?? att.Monitor;
                s.Mode = DisplayMode.Extend;
                s.Reason = null;
                s.ScalePercent = Arrangement.ScaleFromDpi(r.Dpi);
                s.Mapper = new CoordinateMapper(r.Width, r.Height, s.Monitor.Bounds, letterbox: false);
                return;
            }
            // Decide once, clearly: no second chance for extend, the user picks again from the PC.
            PhoneLinkLog.Warn($"display: extend unavailable ({att.Error}); mirroring");
            s.Reason = "driver";
        }
        else
        {
            // Asking for mirror detaches any virtual display left over from an earlier extend.
            if (_vdc.CurrentMonitor != null) await _vdc.DetachAsync(ct).ConfigureAwait(false);
        }

        // Mirror the primary monitor. When the peer itself asked for mirror the driver is reported
        // as it is; on a fallback the attach result stands.
        s.Mode = DisplayMode.Mirror;
        s.Monitor = Monitors.Primary();
        // On an extend fallback Driver keeps the attach result, which explains reason "driver" to
        // the peer.
        if (r.Mode == DisplayMode.Mirror) s.Driver = DriverWire(_vdc.Driver);
        // With no primary monitor found the mapper assumes a 1920x1080 desktop at the origin.
        s.Mapper = new CoordinateMapper(r.Width, r.Height, s.Monitor?.Bounds ?? new PixelRect(0, 0, 1920, 1080), letterbox: true);
    }

    /// <summary>Same geometry up to the scale: re-attaching a display that is already at this size would
    /// tear it down and back up to end up where it already is.</summary>
    private static bool SameSize(MonitorDesc m, DisplayRequest r) =>
        m.Bounds.Width == r.Width && m.Bounds.Height == r.Height;

    private static string DriverWire(DriverState d) => d switch
    {
        DriverState.Missing => "missing",
        DriverState.Unsupported => "unsupported",
        _ => "ok",
    };

    /// <summary>display.set with several fields at once: geometry/hz go through the driver,
    /// everything else applies in place and the encoder is restarted only when it has to.</summary>
    private async Task ApplySetAsync(Session s, DisplayRequest next, CancellationToken ct)
    {
        var prev = s.Request;
        s.Request = next;
        // Mode, size or refresh rate need a new target; quality only needs a new encoder.
        bool geometry = next.Mode != prev.Mode || next.Width != prev.Width || next.Height != prev.Height || next.Hz != prev.Hz;
        bool enc = geometry || next.Quality != prev.Quality;
        PhoneLinkLog.Info($"display.set: {next.ModeName} {next.Width}x{next.Height}@{next.Hz} side {next.SideName} {next.Quality} audio {next.Audio}");

        if (geometry)
        {
            await StopPipelineAsync(s, keepMonitor: prev.Mode == DisplayMode.Extend && next.Mode == DisplayMode.Extend).ConfigureAwait(false);
            // Any geometry change away from the current extend settings clears Monitor so
            // PrepareTargetAsync attaches anew instead of reusing it.
            if (prev.Mode == DisplayMode.Extend && (next.Mode != DisplayMode.Extend || next.Width != prev.Width || next.Height != prev.Height || next.Hz != prev.Hz))
                s.Monitor = null;   // Monitor is unknown for the new display; PrepareTargetAsync re-resolves it
            s.Status = DisplayStatus.Starting;
            await SendStateAsync(s).ConfigureAwait(false);
            await PrepareTargetAsync(s, ct).ConfigureAwait(false);
            await EnsurePipelineAsync(s).ConfigureAwait(false);
        }
        else
        {
            // Side and dpi don't need the encoder: rearrange the monitor and keep streaming.
            if (s.Mode == DisplayMode.Extend && (next.Side != prev.Side || next.Dpi != prev.Dpi))
            {
                _vdc.Rearrange(next);
                s.ScalePercent = Arrangement.ScaleFromDpi(next.Dpi);
                // The layout can move Windows to a different hMonitor even though the settable
                // DisplayConfig path stayed the same. Re-resolve it so capture, mapper and scale
                // stay aligned (and so detach tears down the right one).
                if (s.Monitor != null && Monitors.ByDevice(s.Monitor.DeviceName) is { } nm)
                {
                    s.Monitor = nm;
                    s.Mapper = new CoordinateMapper(next.Width, next.Height, nm.Bounds, letterbox: false);
                }
            }
            if (enc)
            {
                await StopPipelineAsync(s, keepMonitor: true).ConfigureAwait(false);
                await EnsurePipelineAsync(s).ConfigureAwait(false);
            }
            // Audio only toggles the loopback; video keeps running.
            if (next.Audio != prev.Audio) UpdateAudio(s);
        }
        Changed?.Invoke();
    }

    // ---- PC UI actions --------------------------------------------------------------------

    public Task SetModeFromPcAsync(DisplayMode mode)
    {
        var s = _active;
        if (s == null || s.Request.Mode == mode) return Task.CompletedTask;
        return ApplySetAsync(s, s.Request with { Mode = mode }, s.Peer.Token);
    }

    public Task SetSideFromPcAsync(DisplaySide side)
    {
        var s = _active;
        if (s == null || s.Request.Side == side) return Task.CompletedTask;
        return ApplySetAsync(s, s.Request with { Side = side }, s.Peer.Token);
    }

    public void SetScaleFromPc(int percent)
    {
        var s = _active;
        if (s?.Monitor == null || s.Mode != DisplayMode.Extend) return;
        if (DisplayConfigApi.SetScale(s.Monitor.DeviceName, percent)) s.ScalePercent = percent;
        Changed?.Invoke();
    }

    public Task StopFromPcAsync()
    {
        var s = _active;
        return s == null ? Task.CompletedTask : StopSessionAsync(s, notifyPeer: true, detachAfter: TimeSpan.Zero);
    }

    // ---- channels -------------------------------------------------------------------------

    public async Task OnChannelAsync(PeerContext peer, LinkChannel channel, CancellationToken ct)
    {
        switch (channel.Name)
        {
            case DisplayWire.VideoChannel: await RunVideoChannelAsync(peer, channel, ct).ConfigureAwait(false); break;
            case DisplayWire.InputChannel: await RunInputChannelAsync(peer, channel, ct).ConfigureAwait(false); break;
            case DisplayWire.AudioChannel: await RunAudioChannelAsync(peer, channel, ct).ConfigureAwait(false); break;
            default: PhoneLinkLog.Warn("display: unknown channel " + channel.Name); break;
        }
    }

    private Session? SessionFor(PeerContext peer, LinkChannel ch)
    {
        var s = _active;
        if (s == null || s.Peer.Id != peer.Id) return null;
        if (ch.Session != null && s.Request.Session != null && ch.Session != s.Request.Session)
            PhoneLinkLog.Warn($"display: channel {ch.Name} session {ch.Session} != {s.Request.Session}; accepting (same peer)");
        return s;
    }

    /// <summary>The phone receives; this end sends frames and reads the control JSON it sends back.</summary>
    private async Task RunVideoChannelAsync(PeerContext peer, LinkChannel ch, CancellationToken ct)
    {
        Session? s = null;
        // Waits up to 50 × 100 ms = 5 s for display.start, since the phone may open the channel
        // before the start message is handled.
        for (int i = 0; i < 50 && (s = SessionFor(peer, ch)) == null; i++) await Task.Delay(100, ct).ConfigureAwait(false);
        if (s == null) { PhoneLinkLog.Warn("display.video without display.start"); return; }

        s.Video = ch;
        // A new video channel needs its own config frame before any H.264.
        s.ConfigSent = false;
        await EnsurePipelineAsync(s).ConfigureAwait(false);

        try
        {
        while (await ch.ReadAsync(ct).ConfigureAwait(false) is { } f)
        {
            if (f.Type != FrameType.Control) continue;
            JsonElement o;
            try { o = LinkConnection.ParseJson(f.Payload); } catch (JsonException) { continue; }
            var cur = _active;
            if (cur == null || cur.Peer.Id != peer.Id) continue;
            switch (LinkConnection.TypeOf(o))
            {
                case "kf": cur.Capture?.RequestKeyframe(); break;
                case "ack":
                    if (o.TryGetProperty("decodeMs", out var dm) && dm.TryGetDouble(out var d)) cur.LastDecodeMs = d;
                    if (o.TryGetProperty("pts", out var pt) && pt.TryGetInt64(out var pts))
                    {
                        // Delay = receive time - capture time, minus half the RTT for the ack's trip back
                        // (a negative RTT counts as zero).
                        double delay = (Clock.NowMicros() - pts) / 1000.0
                                       - Math.Max(0, peer.RttMicros) / 2000.0;
                        if (delay > 0 && delay < 5000) lock (cur.AckDelays) { cur.AckDelays.Add(delay); }
                    }
                    break;
            }
        }
        }
        // Cleared only when this channel is still the one in use, so a newer channel is not
        // dropped.
        finally { var a = _active; if (a?.Video == ch) a.Video = null; }
    }

    private async Task RunInputChannelAsync(PeerContext peer, LinkChannel ch, CancellationToken ct)
    {
        try
        {
            while (await ch.ReadAsync(ct).ConfigureAwait(false) is { } f)
            {
                var s = _active;
                // Input is ignored until the mapper exists, and from any peer other than the
                // active one.
                if (s?.Peer.Id != peer.Id || s.Mapper == null) continue;
                switch (f.Type)
                {
                    case FrameType.PhonePointer:
                        if (PointerEvent.TryParse(f.Payload.Span, out var pe)) _input.Pointer(pe, s.Mapper, s.Request.MaxContacts);
                        break;
                    case FrameType.PhoneScroll:
                        if (ScrollEvent.TryParse(f.Payload.Span, out var se)) _input.Scroll(se);
                        break;
                    case FrameType.Control:
                        try { if (KeyCommand.Parse(LinkConnection.ParseJson(f.Payload)) is { } k) _input.Keys(k); } catch (JsonException) { }
                        break;
                }
            }
        }
        finally { _input.ReleaseAll(); }
    }

    private async Task RunAudioChannelAsync(PeerContext peer, LinkChannel ch, CancellationToken ct)
    {
        Session? s = null;
        for (int i = 0; i < 50 && (s = SessionFor(peer, ch)) == null; i++) await Task.Delay(100, ct).ConfigureAwait(false);
        if (s == null) return;

        s.Audio = ch;
        UpdateAudio(s);
        // Drain whatever the phone sends until the channel closes.
        while (await ch.ReadAsync(ct).ConfigureAwait(false) is not null) { }
        if (s.Audio == ch) { s.Audio = null; UpdateAudio(s); }
    }

    private void UpdateAudio(Session s)
    {
        // Sound needs all four: the peer asked, an audio channel is open, a loopback device
        // exists, the session isn't stopped.
        bool want = s.Request.Audio && s.Audio != null && _audioAvailable && s.Status != DisplayStatus.Stopped;
        if (want && s.Loopback == null)
        {
            var ch = s.Audio!;
            try
            {
                // The stream config is sent before the first audio packet.
                ch.SendAsync(FrameType.StreamConfig, Encoding.UTF8.GetBytes(AudioLoopback.ConfigJson), default);
                s.Loopback = new AudioLoopback(p =>
                {
                    try { ch.SendAsync(FrameType.AudioData, p, default); } catch (IOException) { /* link gone: session stop disposes us */ }
                });
                s.Loopback.Start();
            }
            catch (Exception e)
            {
                // No loopback device, driver glitch: video keeps going without sound.
                PhoneLinkLog.Error("audio loopback", e);
                // A failed start leaves Loopback null, so a later UpdateAudio may try again.
                s.Loopback?.Dispose(); s.Loopback = null;
            }
        }
        else if (!want && s.Loopback != null)
        {
            s.Loopback.Dispose(); s.Loopback = null;
        }
    }

    // ---- pipeline -------------------------------------------------------------------------

    /// <summary>
    /// Start capture and the encoder once the video channel is there and the target is decided.
    ///
    /// EnsurePipelineAsync and StopPipelineAsync never overlap (PipelineGate). Capture start resolves
    /// the monitor by device name and waits for the driver to report the right size; doing that while
    /// a stop is still tearing the old display down is how a new session would latch onto the wrong one.
    /// </summary>
    private async Task EnsurePipelineAsync(Session s)
    {
        await s.PipelineGate.WaitAsync().ConfigureAwait(false);
        try
        {
        // Any missing precondition makes this a no-op; it is called from start, set, and the video
        // channel's arrival, and whichever comes last actually starts the pipeline. _active != s
        // stops a replaced session from restarting.
        if (s.Capture != null || s.Video == null || !s.TargetReady || s.Status == DisplayStatus.Stopped || _active != s) return;
        var r = s.Request;
        var opt = new CaptureOptions
        {
            DeviceName = s.Monitor?.DeviceName ?? "",
            Width = r.Width, Height = r.Height, Fps = r.Hz,
            BitrateKbps = r.BitrateKbps(s.Peer.Transport == LinkTransport.Usb),
            Sharp = r.Quality == DisplayQuality.Sharp,
            Letterbox = s.Mode == DisplayMode.Mirror,
            DrawCursor = true,
            ForceSoftware = _o.ForceSoftwareEncoder || s.SoftwareFallback,
            ForceWgc = _o.ForceWgc,
        };
        // Eight frames of slack; DropWrite makes TryWrite return false when full instead of
        // blocking the capture thread.
        var queue = s.Queue = Channel.CreateBounded<EncodedFrame>(new BoundedChannelOptions(8)
        { FullMode = BoundedChannelFullMode.DropWrite, SingleReader = true });
        s.Cts = new CancellationTokenSource();

        // The watchdog only exists when a software fallback is possible and useful: not already
        // forced to software, enabled by the environment, and software able to keep up at this
        // size and rate.
        var watchdog = opt.ForceSoftware || !EncoderWatchdog.EnabledByEnvironment()
            || !EncoderWatchdog.SoftwareCanKeepUp(r.Width, r.Height, r.Hz) ? null : new EncoderWatchdog();
        try
        {
            s.Capture = CaptureSession.Start(opt, f =>
            {
                if (watchdog != null)
                {
                    var st = s.Capture;
                    // Only a hardware encoder is watched. Once it trips, SoftwareFallback stays
                    // set, so the restart below builds the pipeline with ForceSoftware and no
                    // watchdog.
                    if (st != null && st.Stats.Hardware != 0 && watchdog.Observe(f.EncodeMicros))
                    {
                        PhoneLinkLog.Warn($"hardware encoder p50 {watchdog.LastMedianMicros / 1000.0:F1} ms > " +
                            $"{watchdog.ThresholdMicros / 1000} ms: switching to the software encoder");
                        s.SoftwareFallback = true;
                        // The restart runs off the capture callback: StopPipelineAsync disposes
                        // this capture, which would block waiting for the callback that is calling
                        // it.
                        _ = Task.Run(async () =>
                        {
                            await StopPipelineAsync(s, keepMonitor: true).ConfigureAwait(false);
                            await EnsurePipelineAsync(s).ConfigureAwait(false);
                        });
                    }
                }
                // Never wedge the capture callback behind a slow link: drop and recover via keyframe.
                if (!queue.Writer.TryWrite(f))
                {
                    while (queue.Reader.TryRead(out _)) s.FramesDroppedNet++;
                    s.Capture?.RequestKeyframe();
                }
                else s.FramesQueued++;
            });
        }
        catch (Exception e)
        {
            PhoneLinkLog.Error("capture start", e);
            s.Status = DisplayStatus.Error;
            // Reason is "encoder" only when a CaptureException comes with a last error mentioning
            // the encoder; every other failure reports "capture".
            s.Reason = e is CaptureException ? (CaptureSession.LastError().Contains("encoder", StringComparison.OrdinalIgnoreCase) ? "encoder" : "capture") : "capture";
            await SendStateAsync(s).ConfigureAwait(false);
            return;
        }
        s.ConfigSent = false;
        var video = s.Video!;
        var token = s.Cts.Token;
        s.Sender = Task.Run(() => SendLoopAsync(s, video, queue.Reader, token));
        _ = Task.Run(() => StatsLoopAsync(s, token));

        s.Status = DisplayStatus.Live;
        UpdateAudio(s);
        await SendStateAsync(s).ConfigureAwait(false);
        }
        finally { s.PipelineGate.Release(); }
        Changed?.Invoke();
    }

    private async Task SendLoopAsync(Session s, LinkChannel video, ChannelReader<EncodedFrame> reader, CancellationToken ct)
    {
        try
        {
            var r = s.Request;
            var cfg = new { codec = "h264", width = r.Width, height = r.Height, fps = r.Hz };
            // The config frame goes out before any H.264 so the phone can size its decoder;
            // ConfigSent records that it did.
            await video.SendAsync(FrameType.VideoConfig, Encoding.UTF8.GetBytes(JsonSerializer.Serialize(cfg)), ct).ConfigureAwait(false);
            s.ConfigSent = true;

            bool haveKey = false;
            await foreach (var f in reader.ReadAllAsync(ct).ConfigureAwait(false))
            {
                // FlagKeyframe marks a keyframe. Frames before the first one are skipped because
                // the phone's decoder cannot start from a P-frame; after a restart the capture's
                // first keyframe opens the stream.
                if (!haveKey && (f.Flags & DisplayWire.FlagKeyframe) == 0) continue;   // wait for the first keyframe
                haveKey = true;
                await video.SendAsync(FrameType.H264, f.Payload, ct).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) { }
        catch (IOException e) { PhoneLinkLog.Info("display.video send ended: " + e.Message); }
    }

    private async Task StopPipelineAsync(Session s, bool keepMonitor)
    {
        await s.PipelineGate.WaitAsync().ConfigureAwait(false);
        try
        {
        s.Cts.Cancel();
        // Capture is disposed before the queue writer is completed so no callback can write into a
        // completed channel; the field is cleared first so the callback's own RequestKeyframe sees
        // null.
        var cap = s.Capture; s.Capture = null; cap?.Dispose();      // stops the WGC callback before touching the queue
        s.Queue?.Writer.TryComplete();
        // The sender gets at most two seconds to finish; a stuck send on a dead link must not hold
        // PipelineGate forever. Its failure is ignored because the session is being torn down
        // anyway.
        try { if (s.Sender != null) await s.Sender.WaitAsync(TimeSpan.FromSeconds(2)).ConfigureAwait(false); } catch (Exception) { }
        s.Sender = null;
        s.Loopback?.Dispose(); s.Loopback = null;
        }
        finally { s.PipelineGate.Release(); }
        // Detach happens outside the gate so a slow driver call does not block a waiting
        // EnsurePipelineAsync on the same session.
        if (!keepMonitor && _vdc.CurrentMonitor != null) await _vdc.DetachAsync().ConfigureAwait(false);
    }

    // ---- shutdown -----------------------------------------------------------------------

    private async Task StopSessionAsync(Session s, bool notifyPeer, TimeSpan detachAfter)
    {
        // A new display.start inside the grace window cancels the detach.
        var grace = new CancellationTokenSource();
        _pendingDetach = grace;
        // The monitor is kept here; detaching is decided below, after the grace window.
        await StopPipelineAsync(s, keepMonitor: true).ConfigureAwait(false);
        s.Status = DisplayStatus.Stopped;
        _input.ReleaseAll();
        if (notifyPeer) await SendStateAsync(s).ConfigureAwait(false);
        // Only cleared when still active; a new session may already have replaced this one.
        lock (_gate) { if (_active == s) _active = null; }
        Changed?.Invoke();

        // In mirror mode there is nothing to detach and no display.windows message.
        if (_vdc.CurrentMonitor == null) return;
        int windows;
        if (detachAfter > TimeSpan.Zero)
        {
            try { await Task.Delay(detachAfter, grace.Token).ConfigureAwait(false); }
            catch (OperationCanceledException) { return; }   // a new display.start arrived
        }
        windows = await _vdc.DetachAsync().ConfigureAwait(false);
        if (notifyPeer && s.Peer.IsConnected)
            try { await s.Peer.SendJsonAsync(new { type = "display.windows", count = windows }).ConfigureAwait(false); } catch (IOException) { }
        Changed?.Invoke();
    }

    private Task SendStateAsync(Session s) =>
        SendStateAsync(s.Peer, s.Request, s.Status, s.Mode, s.Driver, s.Reason, s.Monitor?.DeviceName, s.PcLocked);

    private static async Task SendStateAsync(PeerContext peer, DisplayRequest r, DisplayStatus status, DisplayMode mode,
        string driver, string? reason, string? monitor, bool locked = false)
    {
        if (!peer.IsConnected) return;
        try
        {
            await peer.SendJsonAsync(new
            {
                type = "display.state", session = r.Session, status = status.ToString().ToLowerInvariant(),
                mode = mode == DisplayMode.Extend ? "extend" : "mirror",
                width = r.Width, height = r.Height, hz = r.Hz, driver, reason, monitor, pcLocked = locked,
            }).ConfigureAwait(false);
        }
        catch (IOException) { }
    }

    public void Dispose()
    {
        var s = _active;
        // Blocking with a 3 s limit because Dispose is synchronous; failure is ignored so the
        // display is still detached below.
        if (s != null) { try { StopPipelineAsync(s, keepMonitor: true).Wait(3000); } catch (Exception) { } }
        _pendingDetach?.Cancel();
        _vdc.DetachOnExit();
        _input.Dispose();
    }
}
