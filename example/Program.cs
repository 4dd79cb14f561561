// Plays a whole display session on one machine: the PC side is the real PhoneLinkHost and DisplayModule
// (with the stand-ins for the driver and the desktop, and a RecordingInputSink), the tablet side is
// PhoneLinkClient over 127.0.0.1. Usage: dotnet run --project example -- extend|mirror WIDTHxHEIGHT
using System.Buffers.Binary;
using System.Text;
using System.Text.Json;
using Alrara.Display;
using Alrara.Display.Input;
using Alrara.Display.Protocol;
using Alrara.Display.VirtualDisplay;
using PhoneLink.Core;

if (args.Length != 2 || args[0] is not ("extend" or "mirror") || ParseSize(args[1]) is not var (width, height))
{
    Console.Error.WriteLine("usage: example extend|mirror WIDTHxHEIGHT   (e.g. extend 2048x1536)");
    return 2;
}

var standIn = new VirtualDisplayStandIn();
var sink = new RecordingInputSink();
using var display = new DisplayModule(new VirtualDisplayController(standIn, [standIn]), sink,
    new DisplayModuleOptions { InjectInput = false });
var pc = DeviceIdentity.CreateEphemeral("Example PC");
await using var host = new PhoneLinkHost(new PhoneLinkHostOptions
{
    Identity = pc, Pins = new PinStore(null), Modules = [display], PcName = "Example PC",
    LoopbackOnly = true, AdvertiseMdns = false,
});
var code = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
host.PairingRequested += r => { Console.WriteLine($"pairing request from {r.DeviceName}: code {r.Code}"); code.TrySetResult(r.Code); };
host.PairingWindowOpen = true;
await host.StartAsync();
Console.WriteLine($"PC listening on 127.0.0.1:{host.Port}");

using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
var ct = timeout.Token;
var tablet = DeviceIdentity.CreateEphemeral("Example Tablet");
var s = await PhoneLinkClient.ConnectAsync("127.0.0.1", host.Port, tablet, "Example Tablet", "example",
    app: "alrara", caps: new Dictionary<string, int> { ["display"] = 1 }, ct: ct);
var conn = s.Connection;

// The user reads the code on the PC and types it on the tablet.
var proof = PhoneLinkCrypto.Proof(await code.Task.WaitAsync(ct), s.Nonce, s.PcNonce);
await conn.SendJsonAsync(new { t = "pair.confirm", proof }, ct);
var paired = await PhoneLinkClient.WaitForAsync(conn, t => t.StartsWith("pair."), ct);
Console.WriteLine($"pairing: {LinkConnection.TypeOf(paired)}");

await conn.SendJsonAsync(new { t = "display.start", session = "s1", mode = args[0], size = new[] { width, height }, hz = 60, dpi = 264 }, ct);
var video = await PhoneLinkClient.OpenChannelAsync("127.0.0.1", host.Port, tablet, DisplayWire.VideoChannel, "s1", ct);
var input = await PhoneLinkClient.OpenChannelAsync("127.0.0.1", host.Port, tablet, DisplayWire.InputChannel, "s1", ct);

// States arrive on the control link until the session is live.
JsonElement state;
do
{
    state = await PhoneLinkClient.WaitForAsync(conn, t => t == "display.state", ct);
    Console.WriteLine($"display.state: {state}");
} while (state.GetProperty("status").GetString() is "starting");

var config = await video.ReadAsync(ct);
Console.WriteLine($"video config: {Encoding.UTF8.GetString(config!.Value.Payload.Span)}");
var frame = await video.ReadAsync(ct);
var (_, flags, au) = DisplayWire.ParseVideoFrame(frame!.Value.Payload);
Console.WriteLine($"first frame: {((flags & DisplayWire.FlagKeyframe) != 0 ? "keyframe" : "delta")}, {au.Length} bytes");

// A touch in the middle of the picture.
var touch = PointerPacket(width / 2, height / 2);
await input.SendAsync(FrameType.PhonePointer, touch, ct);
for (int i = 0; i < 50 && sink.Pointers == 0; i++) await Task.Delay(20, ct);
Console.WriteLine($"touch at ({width / 2},{height / 2}) landed on desktop ({sink.LastDesktop.x},{sink.LastDesktop.y})");

await conn.SendJsonAsync(new { t = "display.stop" }, ct);
var stopped = await PhoneLinkClient.WaitForAsync(conn, t => t == "display.state", ct);
Console.WriteLine($"display.state: {stopped}");
if (args[0] == "extend")
    Console.WriteLine($"display.windows: {await PhoneLinkClient.WaitForAsync(conn, t => t == "display.windows", ct)}");

await video.DisposeAsync();
await input.DisposeAsync();
await conn.DisposeAsync();
return 0;

static (int, int)? ParseSize(string v)
{
    var p = v.Split('x');
    return p.Length == 2 && int.TryParse(p[0], out var w) && int.TryParse(p[1], out var h)
        && w is >= 320 and <= 7680 && h is >= 240 and <= 4320 ? (w, h) : null;
}

// A touch down of contact 1 in the layout PointerEvent documents: kind, action, id, buttons, x, y, pressure.
static byte[] PointerPacket(int x, int y)
{
    var p = new byte[DisplayWire.PointerPacketSize];
    p[0] = (byte)PointerKind.Touch; p[1] = (byte)PointerAction.Down; p[2] = 1;
    BinaryPrimitives.WriteUInt16BigEndian(p.AsSpan(4), (ushort)x);
    BinaryPrimitives.WriteUInt16BigEndian(p.AsSpan(6), (ushort)y);
    BinaryPrimitives.WriteUInt16BigEndian(p.AsSpan(8), 512);
    return p;
}
