/*
 * Runs a helper that controls a virtual display device, started by the Service Control Manager, as
 * a console pipe server, or as a one-shot device command. Both the service and the "run" command
 * drive PipeServer.RunAsync. It accepts clients on a named pipe, reads one request line from each,
 * runs it against DeviceSetup under a single-entry gate and writes back one encoded response. On
 * stop or shutdown the service cancels that loop and then disables an enabled screen. Installing
 * the driver writes default settings first, and disables the new device at once if the service is
 * already installed.
 */
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text;
using Alrara.Display.VirtualDisplay;

namespace Alrara.DisplayService;

public static class Program
{
    public static int Main(string[] args)
    {
        // Only the first argument picks the command, compared case-insensitively; with no argument
        // the empty string selects the service path.
        var cmd = args.Length > 0 ? args[0].ToLowerInvariant() : "";
        try
        {
            switch (cmd)
            {
                case "": // SCM launch
                    ServiceBase.Run(new DisplayHelperService());
                    return 0;
                case "run":
                {
                    using var cts = new CancellationTokenSource();
                    // Setting e.Cancel keeps Ctrl+C from killing the process, so the token ends
                    // the accept loop and Main returns 0.
                    Console.CancelKeyPress += (_, e) => { e.Cancel = true; cts.Cancel(); };
                    Console.WriteLine(@"Listening on \\.\pipe\Alrara.DisplayService (Ctrl+C stops)");
                    // Main is synchronous, so it blocks here; logging to Console.WriteLine prints
                    // one line per request.
                    PipeServer.RunAsync(cts.Token, Console.WriteLine).GetAwaiter().GetResult();
                    return 0;
                }
                case "install-driver":
                    if (args.Length < 2) { Console.Error.WriteLine("install-driver needs the path of MttVDD.inf"); return 2; }
                    var inf = Path.GetFullPath(args[1]);
                    if (!File.Exists(inf) || !inf.EndsWith(".inf", StringComparison.OrdinalIgnoreCase))
                    {
                        Console.Error.WriteLine("Not an .inf file: " + inf); return 2;
                    }
                    // Whether the service exists decides the last value given to
                    // VddSettings.Build: 1 if it does, 0 if not.
                    bool serviceInstalled = ServiceController.GetServices()
                        .Any(s => s.ServiceName.Equals(ServiceProtocol.ServiceName, StringComparison.OrdinalIgnoreCase));
                    VddSettings.Write(VddSettings.SettingsDirectory(),
                        VddSettings.Build(1920, 1080, 60, serviceInstalled ? 1 : 0));
                    bool reboot = DeviceSetup.InstallDevice(inf);
                    // A failure to disable is only reported, so the install still counts as done.
                    if (serviceInstalled)
                    {
                        try { DeviceSetup.Disable(); }
                        catch (Exception e) { Console.Error.WriteLine("disable after install: " + e.Message); }
                    }
                    Console.WriteLine($"Driver device installed ({DeviceSetup.Probe()})"
                        + (reboot ? ", Windows wants a restart" : ""));
                    // Returns 3010 when InstallDevice reports a restart is wanted; bad arguments
                    // return 2 and any exception returns 1.
                    return reboot ? 3010 : 0;
                case "remove-device":
                    Console.WriteLine($"Removed {DeviceSetup.RemoveDevices()} device(s)");
                    return 0;
                case "disable-device":
                    DeviceSetup.Disable();
                    return 0;
                default:
                    Console.Error.WriteLine("Commands: (none) | run | install-driver INF | remove-device | disable-device");
                    return 2;
            }
        }
        catch (Exception e) { Console.Error.WriteLine(e.Message); return 1; }
    }
}

// Hosted as a service: the virtual screen is turned off when the service stops,
// so it is never left on.
internal sealed class DisplayHelperService : ServiceBase
{
    /// <summary>
    /// These are set only in OnStart; StopLoop uses ?. so a stop before any start does not throw.
    /// </summary>
    private CancellationTokenSource _cts = null!;
    private Task _loop = null!;

    public DisplayHelperService()
    {
        ServiceName = ServiceProtocol.ServiceName;
        CanStop = true;
        CanShutdown = true;
    }

    protected override void OnStart(string[] args)
    {
        _cts = new CancellationTokenSource();
        // The log delegate drops every message because a service has no console.
        _loop = Task.Run(() => PipeServer.RunAsync(_cts.Token, _ => { }));
    }

    protected override void OnStop() => StopLoop();
    protected override void OnShutdown() => StopLoop();

    private void StopLoop()
    {
        _cts?.Cancel();
        // Waits at most 5 seconds for the accept loop to end, and swallows a faulted loop's
        // exception so the screen still gets disabled below.
        try { _loop?.Wait(TimeSpan.FromSeconds(5)); } catch (AggregateException) { }
        // An enabled virtual screen is disabled; any failure here is ignored.
        try
        {
            if (DeviceSetup.Probe() == DriverState.Enabled)
                DeviceSetup.Disable();
        }
        catch (Exception) { }
    }
}

internal static class PipeServer
{
    /// <summary>
    /// Gate lets one Execute run at a time across all connections, so show, hide and settings never
    /// touch the device at the same time.
    /// </summary>
    private static readonly SemaphoreSlim Gate = new SemaphoreSlim(1, 1);

    /// <summary>
    /// Local system gets full control and interactively logged-on users get read/write; no other
    /// account is granted access.
    /// </summary>
    public static PipeSecurity Security()
    {
        var sec = new PipeSecurity();
        sec.AddAccessRule(new PipeAccessRule(
            new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
            PipeAccessRights.FullControl, AccessControlType.Allow));
        sec.AddAccessRule(new PipeAccessRule(
            new SecurityIdentifier(WellKnownSidType.InteractiveSid, null),
            PipeAccessRights.ReadWrite, AccessControlType.Allow));
        return sec;
    }

    public static async Task RunAsync(CancellationToken ct, Action<string> log)
    {
        while (!ct.IsCancellationRequested)
        {
            NamedPipeServerStream pipe;
            try
            {
                // A fresh instance is made for each client, with at most 4 alive at once and
                // 1024-byte buffers.
                pipe = NamedPipeServerStreamAcl.Create(ServiceProtocol.PipeName, PipeDirection.InOut, 4,
                    PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 1024, 1024, Security());
            }
            catch (IOException)
            {
                // All 4 instances are in use: one frees when its client is done or dropped after
                // 30 seconds, so the loop waits and tries again rather than ending.
                try { await Task.Delay(TimeSpan.FromSeconds(1), ct).ConfigureAwait(false); }
                catch (OperationCanceledException) { break; }
                continue;
            }
            // Cancellation during the wait disposes the unconnected instance and ends the loop.
            try { await pipe.WaitForConnectionAsync(ct).ConfigureAwait(false); }
            catch (OperationCanceledException) { await pipe.DisposeAsync(); break; }
            // The handler runs unawaited so the loop can create the next instance at once; the
            // handler owns the pipe and disposes it.
            _ = Task.Run(() => HandleAsync(pipe, ct, log));
        }
    }

    private static async Task HandleAsync(NamedPipeServerStream pipe, CancellationToken ct, Action<string> log)
    {
        await using var _ = pipe;
        try
        {
            // The linked token fires on service cancellation or after 30 seconds, whichever comes
            // first, and bounds the read and the gate wait alike.
            using var to = CancellationTokenSource.CreateLinkedTokenSource(ct);
            to.CancelAfter(TimeSpan.FromSeconds(30)); // slow/idle client can't pin a thread

            using var rd = new StreamReader(pipe, Encoding.UTF8, false, 1024, leaveOpen: true);
            using var w = new StreamWriter(pipe, new UTF8Encoding(false), 1024, leaveOpen: true) { AutoFlush = true };

            var line = await ReadLineCappedAsync(rd, 512, to.Token).ConfigureAwait(false); // bad or silent client gets dropped
            // Trimming '\r' lets clients end lines with CRLF; a null result gets a "bad request"
            // reply without taking the gate.
            var req = ServiceProtocol.ParseRequest(line.TrimEnd('\r'));

            ServiceProtocol.Response resp;
            if (req is null) { resp = new ServiceProtocol.Response(false, State(), "bad request"); }
            else
            {
                // A client queued behind a slow device command is dropped once its 30 seconds run
                // out.
                await Gate.WaitAsync(to.Token).ConfigureAwait(false);
                try { resp = Execute(req); } finally { Gate.Release(); }
            }

            log($"{req?.Cmd ?? "?"} -> {resp.Ok} {resp.State} {resp.Error}");
            // Exactly one response line is written per connection, after which the pipe is
            // disposed.
            await w.WriteLineAsync(ServiceProtocol.Encode(resp)).ConfigureAwait(false);
        }
        catch (Exception e) when (e is IOException or OperationCanceledException) { }
    }

    // Bounded-memory line read: at most max+1 characters come off the pipe.
    private static async Task<string> ReadLineCappedAsync(StreamReader rd, int max, CancellationToken ct)
    {
        var sb = new StringBuilder();
        var one = new char[1];
        // With max 512 the loop appends while the length is at most 512, so a 600-character line
        // without a newline returns its first 513 characters; end of stream returns whatever was
        // read.
        while (sb.Length <= max)
        {
            if (await rd.ReadAsync(one.AsMemory(), ct).ConfigureAwait(false) == 0) break;
            // The newline itself is not kept.
            if (one[0] == '\n') return sb.ToString();
            sb.Append(one[0]);
        }
        return sb.ToString();
    }

    private static string State() => DeviceSetup.Probe().ToString().ToLowerInvariant();

    private static ServiceProtocol.Response Execute(ServiceProtocol.Request r)
    {
        try
        {
            var st = DeviceSetup.Probe();
            // Every command but status fails early while the device is missing or broken, e.g.
            // "driver notinstalled".
            if (r.Cmd != "status" && (st == DriverState.NotInstalled || st == DriverState.Broken))
                return new ServiceProtocol.Response(false, State(), "driver " + st.ToString().ToLowerInvariant());
            switch (r.Cmd)
            {
                case "settings":
                    // Only the settings file changes here; they take effect on the next show,
                    // which restarts an enabled device.
                    VddSettings.Write(VddSettings.SettingsDirectory(), VddSettings.Build(r.W, r.H, r.Hz, 1));
                    break;
                case "show":
                    if (st == DriverState.Enabled) DeviceSetup.Restart(); // stale enabled device: rebuild with new settings
                    else DeviceSetup.Enable();
                    break;
                case "hide":
                    // Hide on a device that is not enabled does nothing and still replies ok.
                    if (st == DriverState.Enabled) DeviceSetup.Disable();
                    break;
                case "status":
                    break;
            }
            // The state is probed again after the action, so the reply shows the device as it now
            // is.
            return new ServiceProtocol.Response(true, State(), null);
        }
        catch (Exception e) { return new ServiceProtocol.Response(false, State(), e.Message); }
    }
}
