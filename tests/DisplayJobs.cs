/*
 * Runs the display feature end to end. Each test gets a fresh host with a DisplayModule, backed by
 * one VirtualDisplayStandIn, and connects as a pinned tablet over loopback. It then checks the
 * JSON control messages, the video, input and audio channels and the monitor list. xUnit builds a
 * new instance per test, so the constructor, InitializeAsync and DisposeAsync wrap each test with
 * its own host, sink and pin store. The helpers keep one order: connect a control link, send
 * display.start, wait for "starting", open a channel on session s1, then wait for "live".
 */
using System.Buffers.Binary;
using System.Text;
using System.Text.Json;
using Alrara.Display;
using Alrara.Display.Audio;
using Alrara.Display.Capture;
using Alrara.Display.Input;
using Alrara.Display.Protocol;
using Alrara.Display.VirtualDisplay;
using PhoneLink.Core;
using Xunit;

namespace Alrara.Tests;

/// <summary>The display jobs through the link: PhoneLinkHost + DisplayModule on the PC side (driver and
/// desktop from the stand-in), PhoneLinkClient as the tablet, over 127.0.0.1.</summary>
[Collection("desktop")]   // the user32 stand-in lists one desktop for the whole process
public sealed class DisplayJobs : IAsyncLifetime
{
    /// <summary>
    /// The DetachGrace handed to the module: after a link drops, the virtual monitor is kept this
    /// long before it is detached.
    /// </summary>
    private static readonly TimeSpan Grace = TimeSpan.FromMilliseconds(400);
    /// <summary>
    /// Created with the driver enabled; a test may set Driver before it starts a session.
    /// </summary>
    private readonly VirtualDisplayStandIn _vd = new();
    private readonly RecordingInputSink _sink = new();
    private readonly PinStore _pins = new(null);
    private readonly DeviceIdentity _tab = DeviceIdentity.CreateEphemeral("Tab");
    /// <summary>
    /// One budget for the whole test: every await below passes Ct, so a message that never comes
    /// cancels after 10 s instead of hanging.
    /// </summary>
    private readonly CancellationTokenSource _cts = new(TimeSpan.FromSeconds(10));
    /// <summary>
    /// Every link opened by a helper, all disposed in DisposeAsync before the host.
    /// </summary>
    private readonly List<LinkConnection> _conns = [];
    private readonly DisplayModule _display;
    private readonly PhoneLinkHost _host;

    // The test host blocks two pool threads; on a two-core machine the link's continuations would then
    // wait up to a second for a new one, and the audio test would read that as the packets stopping.
    static DisplayJobs() => ThreadPool.SetMinThreads(8, 8);

    public DisplayJobs()
    {
        // The same object serves as environment and as the only device control, so ShowAsync on it
        // adds the monitor that Monitors() then lists. The 1 s appear timeout, polled every 10 ms,
        // keeps a failed attach short. InjectInput is off, and the tests read what arrived from
        // _sink.
        _display = new DisplayModule(new VirtualDisplayController(_vd, [_vd])
            { AppearTimeout = TimeSpan.FromSeconds(1), PollInterval = TimeSpan.FromMilliseconds(10) },
            _sink, new DisplayModuleOptions { InjectInput = false, DetachGrace = Grace });
        // Loopback only and without mDNS, on ports from 48100 over a range of 20; Tablet and Open
        // connect to whichever _host.Port it bound.
        _host = new PhoneLinkHost(new PhoneLinkHostOptions
        {
            Identity = DeviceIdentity.CreateEphemeral("PC"), Pins = _pins, Modules = [_display], PcName = "PC",
            BasePort = 48100, PortCount = 20, LoopbackOnly = true, AdvertiseMdns = false,
        });
    }

    private CancellationToken Ct => _cts.Token;
    public Task InitializeAsync() => _host.StartAsync();

    public async Task DisposeAsync()
    {
        foreach (var c in _conns) await c.DisposeAsync();
        await _host.DisposeAsync();
        _display.Dispose();
    }

    /// <summary>A paired tablet's control link (pinned beforehand, so no pairing).</summary>
    private async Task<LinkConnection> Tablet(DeviceIdentity? id = null)
    {
        id ??= _tab;
        // Pinning the fingerprint before connecting is what lets the host accept without pairing;
        // a second identity such as Tab2 is pinned the same way.
        _pins.Add(id.Fingerprint, id.Name);
        var s = await PhoneLinkClient.ConnectAsync("127.0.0.1", _host.Port, id, id.Name, "T", app: "alrara", ct: Ct);
        _conns.Add(s.Connection);
        return s.Connection;
    }

    private async Task<LinkConnection> Open(string ch)
    {
        // Always opened with the first tablet's identity and on session s1, the session Start
        // names, even when another control link sent the start.
        var c = await PhoneLinkClient.OpenChannelAsync("127.0.0.1", _host.Port, _tab, ch, "s1", Ct);
        _conns.Add(c);
        return c;
    }

    /// <summary>
    /// Serializes to {"t":"display.start","session":"s1","mode":...,"size":[w,h]}.
    /// </summary>
    private static object Start(string mode, int w, int h) => new { t = "display.start", session = "s1", mode, size = new[] { w, h } };

    private async Task<JsonElement> Wait(LinkConnection c, string type, Func<JsonElement, bool>? ok = null)
    {
        while (true)
        {
            // Messages of other types are passed over, and one of the right type that fails ok is
            // dropped too, so this returns only on a match or throws when Ct cancels.
            var o = await PhoneLinkClient.WaitForAsync(c, t => t == type, Ct);
            if (ok == null || ok(o)) return o;
        }
    }

    private Task<JsonElement> State(LinkConnection c, string status) =>
        Wait(c, "display.state", o => o.GetProperty("status").GetString() == status);

    /// <summary>display.start, then display.video once the session exists; returns at "live".</summary>
    private async Task<(LinkConnection C, LinkConnection V, JsonElement Live)> Live(string mode, int w, int h, LinkConnection? c = null)
    {
        c ??= await Tablet();
        await c.SendJsonAsync(Start(mode, w, h), Ct);
        await State(c, "starting");
        var v = await Open(DisplayWire.VideoChannel);
        return (c, v, await State(c, "live"));
    }

    private async Task<LinkFrame> Frame(LinkConnection v, FrameType type)
    {
        while (true)
        {
            // A null read means the channel closed, which fails the test at once instead of
            // spinning; frames of other types, such as a VideoConfig ahead of the H264 wanted, are
            // skipped.
            var f = await v.ReadAsync(Ct) ?? throw new IOException("video closed");
            if (f.Type == type) return f;
        }
    }

    private static byte[] Touch(ushort x, ushort y)
    {
        // Byte 0 is the pointer kind and byte 1 the action; x and y go big-endian at offsets 4 and
        // 6, in the virtual monitor's own pixels.
        var p = new byte[DisplayWire.PointerPacketSize];
        p[0] = (byte)PointerKind.Touch; p[1] = (byte)PointerAction.Down; p[2] = 1;
        BinaryPrimitives.WriteUInt16BigEndian(p.AsSpan(4), x);
        BinaryPrimitives.WriteUInt16BigEndian(p.AsSpan(6), y);
        return p;
    }

    /// <summary>
    /// Reads the keyframe flag from the header DisplayWire.VideoFramePayload put in front of the
    /// access unit.
    /// </summary>
    private static bool Key(LinkFrame f) => (DisplayWire.ParseVideoFrame(f.Payload).Flags & DisplayWire.FlagKeyframe) != 0;
    /// <summary>
    /// The virtual monitor is the one not marked primary; null while it is hidden.
    /// </summary>
    private MonitorDesc? Virtual() => _vd.Monitors().FirstOrDefault(m => !m.Primary);
    /// <summary>
    /// Polls every 10 ms, bounded only by Ct.
    /// </summary>
    private async Task Until(Func<bool> ok) { while (!ok()) await Task.Delay(10, Ct); }

    [Fact]
    public async Task Start_extend_attaches_then_streams_config_and_keyframe()
    {
        var (_, v, live) = await Live("extend", 2048, 1536);
        Assert.Equal(("extend", "ok", VirtualDisplayStandIn.VirtualName),
            (live.GetProperty("mode").GetString(), live.GetProperty("driver").GetString(), live.GetProperty("monitor").GetString()));
        // The monitor takes the requested size, not the 1920x1080 the settings hold before any
        // write.
        Assert.Equal((2048, 1536), (Virtual()!.Bounds.Width, Virtual()!.Bounds.Height));
        Assert.Equal(VirtualDisplayStandIn.VirtualName, _display.VirtualDisplay.CurrentMonitor);
        Assert.Equal(DisplayStatus.Live, _display.Snapshot!.Status);

        // Video opens with the VideoConfig, then an H264 keyframe, because a new capture session
        // starts out wanting one.
        var cfg = await v.ReadAsync(Ct);
        Assert.Equal(FrameType.VideoConfig, cfg!.Value.Type);
        Assert.Equal(2048, LinkConnection.ParseJson(cfg.Value.Payload).GetProperty("width").GetInt32());
        var first = await v.ReadAsync(Ct);
        Assert.True(first!.Value.Type == FrameType.H264 && Key(first.Value));
    }

    [Fact]
    public async Task Start_without_driver_mirrors_and_a_second_tablet_is_busy()
    {
        // With the driver missing, the module falls back to mirroring the primary and says why in
        // the live state.
        _vd.Driver = DriverState.Missing;
        var (_, _, live) = await Live("extend", 1920, 1080);
        Assert.Equal(("mirror", "driver", "missing", VirtualDisplayStandIn.PrimaryName),
            (live.GetProperty("mode").GetString(), live.GetProperty("reason").GetString(),
             live.GetProperty("driver").GetString(), live.GetProperty("monitor").GetString()));
        Assert.Null(Virtual());

        var other = await Tablet(DeviceIdentity.CreateEphemeral("Tab2"));
        await other.SendJsonAsync(Start("extend", 1920, 1080), Ct);
        // A different identity starting while the first tablet holds the session gets an error
        // with reason "busy", and the snapshot still names the first tablet.
        var busy = await Wait(other, "display.state");
        Assert.Equal(("error", "busy"), (busy.GetProperty("status").GetString(), busy.GetProperty("reason").GetString()));
        Assert.Equal(_tab.Fingerprint, _display.Snapshot!.PeerId);
    }

    [Fact]
    public async Task Set_side_rearranges_size_reattaches_quality_restarts_encoder()
    {
        var (c, v, _) = await Live("extend", 1920, 1080);
        await Frame(v, FrameType.VideoConfig);

        await c.SendJsonAsync(new { t = "display.set", side = "left" }, Ct);
        // Left of the 1920-wide primary puts the 1920x1080 monitor at x = -1920, y = (1080 - 1080)
        // / 2 = 0.
        await Until(() => Virtual()!.Bounds.Left == -1920);
        Assert.Equal(DisplayStatus.Live, _display.Snapshot!.Status);
        // Input follows the moved monitor.
        var input = await Open(DisplayWire.InputChannel);
        await input.SendAsync(FrameType.PhonePointer, Touch(960, 540), Ct);
        await Until(() => _sink.Pointers == 1);
        // Touch (960, 540) plus the moved monitor's origin (-1920, 0) gives desktop (-960, 540).
        Assert.Equal((-960, 540), _sink.LastDesktop);

        // The next config is already the new size's: the side change did not restart capture.
        await c.SendJsonAsync(new { t = "display.set", size = new[] { 1280, 800 } }, Ct);
        var cfg = await Frame(v, FrameType.VideoConfig);
        Assert.Equal(1280, LinkConnection.ParseJson(cfg.Payload).GetProperty("width").GetInt32());
        // Still on the left after the resize: x = -1280, y = (1080 - 800) / 2 = 140.
        Assert.Equal(new PixelRect(-1280, 140, 1280, 800), Virtual()!.Bounds);
        var balanced = await Frame(v, FrameType.H264);

        await c.SendJsonAsync(new { t = "display.set", quality = "sharp" }, Ct);
        await Frame(v, FrameType.VideoConfig);
        var sharp = await Frame(v, FrameType.H264);
        // Both frames compared are keyframes, so their sizes differ only by bitrate: a keyframe's
        // length is derived from the bitrate spread over the frame rate.
        Assert.True(Key(balanced) && Key(sharp));
        Assert.True(sharp.Payload.Length > balanced.Payload.Length);   // the new encoder runs at the sharp bitrate
    }

    [Fact]
    public async Task Stop_detaches_and_reports_windows_and_a_drop_detaches_after_grace()
    {
        var (c, v, _) = await Live("extend", 1920, 1080);
        await c.SendJsonAsync(new { t = "display.stop" }, Ct);
        await State(c, "stopped");
        // Stop detaches at once, without waiting out the grace; the windows count is zero because
        // VirtualDisplayStandIn has no windows.
        Assert.Equal(0, (await Wait(c, "display.windows")).GetProperty("count").GetInt32());
        Assert.Null(Virtual());
        Assert.Null(_display.Snapshot);
        // Capture stopped: the video channel falls silent.
        using (var quiet = CancellationTokenSource.CreateLinkedTokenSource(Ct))
        {
            quiet.CancelAfter(500);
            await Assert.ThrowsAnyAsync<OperationCanceledException>(async () => { while (true) await v.ReadAsync(quiet.Token); });
        }

        // Reconnected while the stale link is still registered and started again at once: video comes on
        // the new channel, and the monitor stays past the grace.
        await Live("extend", 1920, 1080);
        // Another connection of the same tablet, started again right away, takes the stream: video
        // must come on its new channel, opening with a keyframe.
        c = await Tablet();
        (_, v, _) = await Live("extend", 1920, 1080, c);
        await Frame(v, FrameType.VideoConfig);
        Assert.True(Key(await Frame(v, FrameType.H264)));
        // Twice the 400 ms grace passes while this link is live, and the monitor must still be
        // listed.
        await Task.Delay(Grace * 2, Ct);
        Assert.NotNull(Virtual());
        Assert.Equal(DisplayStatus.Live, _display.Snapshot!.Status);

        // Dropped for good: detached once the grace has passed.
        await c.DisposeAsync();
        // Dropping the link clears the session first while the monitor is still listed; only after
        // the grace does the controller let go of it and the list lose it.
        await Until(() => _display.Snapshot == null);
        Assert.NotNull(Virtual());
        await Until(() => _display.VirtualDisplay.CurrentMonitor == null);
        Assert.Null(Virtual());
    }

    [Fact]
    public async Task Input_reaches_the_sink_at_the_mapped_point()
    {
        // The y offset is (1080 - 1536) / 2 = -228, centring the taller monitor on the primary.
        await Live("extend", 2048, 1536);   // placed right of the primary at (1920, -228)
        var input = await Open(DisplayWire.InputChannel);
        await input.SendAsync(FrameType.PhonePointer, Touch(1024, 768), Ct);
        await input.SendAsync(FrameType.PhoneScroll, new byte[] { 0, 0, 0, 120 }, Ct);
        await input.SendJsonAsync(new { t = "key", keys = new[] { "ctrl", "z" } }, Ct);
        // The key command is sent last, so once it is counted the test takes the pointer and
        // scroll sent before it as handled.
        await Until(() => _sink.KeyCommands == 1);
        Assert.Equal((1, 1), (_sink.Pointers, _sink.Scrolls));
        // Touch (1024, 768) plus the monitor's origin (1920, -228) gives desktop (2944, 540).
        Assert.Equal((2944, 540), _sink.LastDesktop);
    }

    [Fact]
    public async Task Audio_streams_config_then_tone_packets_until_set_off()
    {
        var c = await Tablet();
        // Audio is asked for in the start message itself; the audio channel is then opened like
        // video, after "starting".
        await c.SendJsonAsync(new { t = "display.start", session = "s1", mode = "extend", size = new[] { 1600, 1000 }, audio = true }, Ct);
        await State(c, "starting");
        var a = await Open(DisplayWire.AudioChannel);
        var cfg = (await a.ReadAsync(Ct))!.Value;
        Assert.Equal(FrameType.StreamConfig, cfg.Type);
        // The channel opens with the config JSON byte for byte.
        Assert.Equal(AudioLoopback.ConfigJson, Encoding.UTF8.GetString(cfg.Payload.Span));
        var p = await Frame(a, FrameType.AudioData);
        // Each stereo 16-bit frame is 4 bytes, and a packet holding the tone is not all zeros.
        Assert.True(p.Payload.Length % 4 == 0 && p.Payload.Span.ContainsAnyExcept((byte)0));

        // Off: the channel falls quiet once the packets in flight are read.
        await c.SendJsonAsync(new { t = "display.set", audio = false }, Ct);
        while (true)
        {
            using var quiet = CancellationTokenSource.CreateLinkedTokenSource(Ct);
            quiet.CancelAfter(300);
            // Each round allows 300 ms: a packet starts a new round, a timeout ends the loop, and
            // the when filter lets a cancel of Ct itself escape as a failure.
            try { await a.ReadAsync(quiet.Token); }
            catch (OperationCanceledException) when (!Ct.IsCancellationRequested) { break; }
        }
    }

    [Fact]
    public async Task Kf_yields_keyframe_ack_sets_delay_and_lock_shows_in_state()
    {
        var (c, v, _) = await Live("extend", 1920, 1080);
        LinkFrame f;
        do f = await Frame(v, FrameType.H264); while (Key(f));   // past the opening keyframe
        // The loop above stopped on a non-keyframe, so the keyframe awaited next is the one this
        // kf message asked for, not the opening one.
        await v.SendJsonAsync(new { t = "kf" }, Ct);
        do f = await Frame(v, FrameType.H264); while (!Key(f));

        // The ack names a pts 30 000 µs old, so the reported delay must be at least 30 ms; 1000 ms
        // is only a loose upper bound.
        await v.SendJsonAsync(new { t = "ack", pts = Clock.NowMicros() - 30_000 }, Ct);
        await Until(() => _display.Snapshot!.DelayMs > 0);
        Assert.InRange(_display.Snapshot!.DelayMs, 30, 1000);

        var lockFile = Path.GetTempFileName();
        try
        {
            // The static lock path is pointed at an existing temp file, and a state with pcLocked
            // true must follow; finally clears it so later tests do not see a locked PC.
            SessionLock.FakeLockFile = lockFile;
            await Wait(c, "display.state", o => o.GetProperty("pcLocked").GetBoolean());
        }
        finally { SessionLock.FakeLockFile = null; File.Delete(lockFile); }
    }
}
