/*
 * Checks the display feature's rules without a link: request parsing and merging, bitrate choice,
 * enum wire names, monitor placement and scaling, driver settings and service message limits, the
 * video frame header, the encoder watchdog and the controller's failure results. Each test builds
 * its own inputs. Only ControllerFailureBranches creates VirtualDisplayStandIn objects, each of
 * which lists its virtual monitor when built.
 */
using System.Text.Json;
using Alrara.Display.Capture;
using Alrara.Display.Input;
using Alrara.Display.Protocol;
using Alrara.Display.VirtualDisplay;
using Xunit;

namespace Alrara.Tests;

/// <summary>
/// xUnit runs the classes of one collection one after another, so this class never changes the
/// listed monitor while DisplayJobs runs.
/// </summary>
[Collection("desktop")]   // the user32 stand-in lists one desktop for the whole process
public class DisplayRules
{
    private static JsonElement J(string json) => JsonDocument.Parse(json).RootElement;

    [Fact]
    public void RequestParseDefaultsFullAndPartial()
    {
        // An empty object yields every default: extend, 1920x1080 at 60 Hz, right side, balanced,
        // 96 dpi, no audio and 10 contacts.
        var d = DisplayRequest.Parse(J("{}"));
        Assert.Equal((DisplayMode.Extend, 1920, 1080, 60, DisplaySide.Right, DisplayQuality.Balanced, 96, false, 10),
            (d.Mode, d.Width, d.Height, d.Hz, d.Side, d.Quality, d.Dpi, d.Audio, d.MaxContacts));

        var r = DisplayRequest.Parse(J("""
            {"session":"s1","mode":"mirror","size":[2048,1536],"hz":120,"quality":"sharp",
             "side":"above","dpi":264,"audio":true,"maxContacts":5,"bitrateKbps":12000}
            """));
        Assert.Equal(("s1", DisplayMode.Mirror, 2048, 1536, 120, DisplayQuality.Sharp, DisplaySide.Above, 264, true, 5),
            (r.Session, r.Mode, r.Width, r.Height, r.Hz, r.Quality, r.Side, r.Dpi, r.Audio, r.MaxContacts));
        // The explicit bitrateKbps of 12000 is what BitrateKbps(false) returns.
        Assert.Equal(("mirror", "above", 12000), (r.ModeName, r.SideName, r.BitrateKbps(false)));

        // display.set: only what is sent changes; bad values keep the current ones.
        var s = DisplayRequest.Parse(J("""{"side":"left","mode":"sideways","size":[800,"x"],"hz":"fast","audio":1,"dpi":-3}"""), r);
        // Every field but side is rejected here: an unknown mode, a size holding a string, a
        // string hz, audio given as 1 and a negative dpi. Record equality then checks that all the
        // rest are still r's.
        Assert.Equal(r with { Side = DisplaySide.Left }, s);
    }

    [Fact]
    public void RequestBitrateFollowsPictureAndTransport()
    {
        // Derived from the picture, sharp above balanced; a requested rate is capped by the transport.
        var hd = DisplayRequest.Parse(J("""{"size":[1920,1080],"hz":60}"""));
        // 1920x1080 at 60 Hz and balanced lands between 5 and 15 Mbit/s.
        Assert.InRange(hd.BitrateKbps(false), 5_000, 15_000);
        Assert.True((hd with { Quality = DisplayQuality.Sharp }).BitrateKbps(false) > hd.BitrateKbps(false));
        var big = hd with { RequestedKbps = 90_000 };
        // With 90 000 requested, the cap for false is lower than the cap for true.
        Assert.True(big.BitrateKbps(true) > big.BitrateKbps(false));
    }

    [Fact]
    public void WireNamesAreTheFirstDeclared()
    {
        // Running has the same value as Live, and ToString gives the wire name "live"; the four
        // driver states alias missing, unsupported, disabled and enabled in the same way.
        Assert.Equal("live", DisplayStatus.Running.ToString().ToLowerInvariant());
        Assert.Equal(["missing", "unsupported", "disabled", "enabled"],
            new[] { DriverState.NotInstalled, DriverState.ToolMissing, DriverState.Installed, DriverState.Ready }
                .Select(d => d.ToString().ToLowerInvariant()));
        // Above and Below share one value.
        Assert.Equal(DisplaySide.Above, DisplaySide.Below);
    }

    [Fact]
    public void ArrangementPlacesEachSideAndScales()
    {
        var primary = new PixelRect(0, 0, 1920, 1080);
        // Right: x at the primary's right edge, 1920; y centred at (1080 - 768) / 2 = 156.
        Assert.Equal((1920, 156), Arrangement.Place(DisplaySide.Right, primary, [], 1024, 768));
        // Left: x = -1024. Above: x centred at (1920 - 1024) / 2 = 448, and y = -768.
        Assert.Equal((-1024, 156), Arrangement.Place(DisplaySide.Left, primary, [], 1024, 768));
        Assert.Equal((448, -768), Arrangement.Place(DisplaySide.Above, primary, [], 1024, 768));
        // Never on top of a monitor already there: past it instead.
        var tv = new PixelRect(1920, 0, 1280, 1024);
        // The 1280-wide monitor at x 1920 pushes the new one to 1920 + 1280 = 3200.
        Assert.Equal((3200, 156), Arrangement.Place(DisplaySide.Right, primary, [tv], 1024, 768));
        // A monitor at y -300 with height 300 moves the top edge to -300 - 768 = -1068.
        Assert.Equal((448, -1068), Arrangement.Place(DisplaySide.Above, primary, [new PixelRect(0, -300, 800, 300)], 1024, 768));

        // 96 dpi gives 100 %, 144 gives 150 %, 264 gives 250 and 600 gives 300.
        Assert.Equal([100, 150, 250, 300], new[] { 96, 144, 264, 600 }.Select(Arrangement.ScaleFromDpi));
        Assert.Equal(1, Arrangement.RelativeScale(150, -1, 5));
        Assert.Equal(-1, Arrangement.RelativeScale(123, -1, 5));   // unknown percent counts as 100
        // 500 returns 2, the value of the last argument.
        Assert.Equal(2, Arrangement.RelativeScale(500, -1, 2));
    }

    [Fact]
    public void VddSettingsBuildRanges()
    {
        // 7680x4320 at 240 Hz is accepted and written into the XML.
        Assert.Contains("<width>7680</width><height>4320</height><refresh_rate>240</refresh_rate>", VddSettings.Build(7680, 4320, 240));
        // A count of 0 is accepted, with 320x240 at 24 Hz.
        Assert.Contains("<count>0</count>", VddSettings.Build(320, 240, 24, 0));
        // Each tuple breaks one limit: width 319 against the 320 accepted, 23 Hz against the 24
        // accepted, and a count of 5.
        foreach (var (w, h, hz, n) in new[] { (319, 240, 60, 1), (1920, 1080, 23, 1), (1920, 1080, 60, 5) })
            Assert.Throws<ArgumentOutOfRangeException>(() => VddSettings.Build(w, h, hz, n));
    }

    [Fact]
    public void ServiceProtocolAcceptsOnlyKnownRequests()
    {
        Assert.Equal("status", ServiceProtocol.ParseRequest("""{"cmd":"status"}""")?.Cmd);
        var set = new ServiceProtocol.Request("settings", 2048, 1536, 120);
        Assert.Equal(set, ServiceProtocol.ParseRequest(ServiceProtocol.Encode(set)));
        // The same settings request with a width of 8000 is refused.
        Assert.Null(ServiceProtocol.ParseRequest(ServiceProtocol.Encode(set with { W = 8000 })));
        // An unknown command, a request grown past 520 characters by an extra field, and broken
        // JSON all parse to null.
        Assert.Null(ServiceProtocol.ParseRequest("""{"cmd":"exec"}"""));
        Assert.Null(ServiceProtocol.ParseRequest("""{"cmd":"status","x":" """ + new string('a', 520) + "\"}"));
        Assert.Null(ServiceProtocol.ParseRequest("{not json"));
        Assert.Equal("enabled", ServiceProtocol.ParseResponse(ServiceProtocol.Encode(new ServiceProtocol.Response(true, "enabled")))?.State);
    }

    [Fact]
    public void VideoFrameRoundTripsAndRejectsShort()
    {
        // A negative pts survives the round trip, and the 0x100 bit does not come back in the
        // parsed flags.
        var p = DisplayWire.VideoFramePayload(-5, DisplayWire.FlagKeyframe | 0x100, [0, 0, 0, 1, 0x65]);
        var (pts, flags, au) = DisplayWire.ParseVideoFrame(p);
        Assert.Equal((-5L, DisplayWire.FlagKeyframe), (pts, flags));
        Assert.Equal(new byte[] { 0, 0, 0, 1, 0x65 }, au.ToArray());
        // Nine bytes is the shortest payload accepted and gives an empty access unit; eight throw
        // FormatException.
        Assert.Empty(DisplayWire.ParseVideoFrame(new byte[9]).AccessUnit.ToArray());
        Assert.Throws<FormatException>(() => DisplayWire.ParseVideoFrame(new byte[8]));
    }

    [Fact]
    public void WatchdogTripsOnceOnASlowMedianOnly()
    {
        // Every tenth of 500 frames takes 90 ms and the rest take 4 ms, so the median stays fast
        // and Observe never returns true.
        var fast = new EncoderWatchdog();
        // A few slow frames in a fast window are not a slow encoder.
        for (int i = 0; i < 500; i++) Assert.False(fast.Observe(i % 10 == 0 ? 90_000 : 4_000));

        var slow = new EncoderWatchdog();
        // 300 frames, each 5 ms over the threshold, trip the watchdog just once, and the median it
        // reports is above the threshold.
        var trips = Enumerable.Range(0, 300).Count(_ => slow.Observe(slow.ThresholdMicros + 5_000));
        Assert.Equal(1, trips);
        Assert.True(slow.LastMedianMicros > slow.ThresholdMicros);

        // Software encoding is judged able to keep up at 1920x1080 and 60 Hz, but not at 2732x2048
        // and 60 Hz.
        Assert.True(EncoderWatchdog.SoftwareCanKeepUp(1920, 1080, 60));
        Assert.False(EncoderWatchdog.SoftwareCanKeepUp(2732, 2048, 60));
    }

    [Fact]
    public async Task ControllerFailureBranches()
    {
        var req = new DisplayRequest();
        // With the driver missing, the result carries that state, error "driver" and wire name
        // "missing".
        var missing = await new VirtualDisplayController(new VirtualDisplayStandIn(DriverState.Missing)).AttachAsync(req, default);
        Assert.Equal((DriverState.Missing, "driver", "missing"), (missing.Driver, missing.Error, missing.DriverWire));

        // An empty control list leaves no way to switch the device, so attach fails.
        var none = await new VirtualDisplayController(new VirtualDisplayStandIn(), []).AttachAsync(req, default);
        Assert.False(none.Ok);
        Assert.StartsWith("no way to switch", none.Error);

        // The control switches a device this desktop never shows (a second stand-in), so the wait runs out.
        // (Disabled driver with only the MTT pipe control is not reachable here: the pipe needs
        // message mode, which only Windows has.)
        var desk = new VirtualDisplayStandIn();
        // The 200 ms timeout, polled every 20 ms, gives about ten looks before the attach reports
        // "virtual monitor did not appear".
        var vdc = new VirtualDisplayController(desk, [new VirtualDisplayStandIn()])
        { AppearTimeout = TimeSpan.FromMilliseconds(200), PollInterval = TimeSpan.FromMilliseconds(20) };
        var lost = await vdc.AttachAsync(req, default);
        Assert.Equal((false, "virtual monitor did not appear"), (lost.Ok, lost.Error));
        // A failed attach leaves no current monitor.
        Assert.Null(vdc.CurrentMonitor);
    }
}
