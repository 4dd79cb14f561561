/*
 * Controls a Windows virtual display device through one of two pipe channels, or directly through
 * SetupAPI device operations. ServiceProtocol defines one-line JSON request and response records
 * and accepts only a closed set of commands with bounded geometry. ServiceDeviceControl sends each
 * command as one request on a fresh pipe connection and turns a non-Ok answer into an exception.
 * MttPipeDeviceControl sends UTF-16 text commands to the driver's own pipe and writes settings to
 * a file instead. DeviceSetup enumerates present devices of one class, matches them by hardware
 * ID, and reads their status, changes their state, installs or removes them; every call opens and
 * frees its own pipe or device list.
 */
using System.ComponentModel;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Text;
using PhoneLink.Core;

namespace Alrara.Display.VirtualDisplay;

/// <summary>
/// The control-service JSON protocol (Session↔Service over Alrara.DisplayService).
/// No tokens / app-identification fields — not needed.
/// </summary>
public static class ServiceProtocol
{
    /// <summary>
    /// Both ends of the control channel must use this exact pipe name; CallAsync connects to it on
    /// the local machine.
    /// </summary>
    public const string PipeName = "Alrara.DisplayService";
    public const string ServiceName = "AlraraDisplay";

    /// <summary>
    /// W, H and Hz default to 0, so status, show and hide requests carry zero geometry, which
    /// ParseRequest ignores for those commands.
    /// </summary>
    public sealed record Request(string Cmd, int W = 0, int H = 0, int Hz = 0);
    public sealed record Response(bool Ok, string State, string? Error = null);

    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive matching, so "cmd" and "Cmd"
    /// bind the same way.
    /// </summary>
    private static readonly System.Text.Json.JsonSerializerOptions Json =
        new(System.Text.Json.JsonSerializerDefaults.Web);

    /// <summary>
    /// The encoded JSON has no trailing newline; CallAsync sends it with WriteLineAsync because the
    /// peer reads exactly one line.
    /// </summary>
    public static string Encode(Request r) => System.Text.Json.JsonSerializer.Serialize(r, Json);
    public static string Encode(Response r) => System.Text.Json.JsonSerializer.Serialize(r, Json);

    public static Request? ParseRequest(string line)
    {
        // The 512-character cap is checked before any parsing, so an oversized line is rejected as
        // null, just like malformed JSON.
        if (line.Length > 512) return null;
        try
        {
            var r = System.Text.Json.JsonSerializer.Deserialize<Request>(line, Json);
            // A JSON literal null gives null here, and a missing cmd falls to the default arm.
            // Example: {"cmd":"settings","w":1920,"h":1080,"hz":60} passes, while hz 300 or w 100
            // returns null.
            if (r is null) return null;
            // The service must accept exactly these commands and nothing else,
            // with sane geometry — no arbitrary paths/actions/exec survive
            // deserialization because the request is this closed record.
            return r.Cmd switch
            {
                "status" or "show" or "hide" => r,
                "settings" when r.W is >= 320 and <= 7680 && r.H is >= 240 and <= 4320
                    && r.Hz is >= 24 and <= 240 => r,
                _ => null,
            };
        }
        catch (System.Text.Json.JsonException) { return null; }
    }

    /// <summary>
    /// No field checks are done on a response; malformed JSON gives null, which CallAsync turns
    /// into a failed response.
    /// </summary>
    public static Response? ParseResponse(string line)
    { try { return System.Text.Json.JsonSerializer.Deserialize<Response>(line, Json); }
      catch (System.Text.Json.JsonException) { return null; } }
}

/// <summary>Control through the elevated DisplayService (the product path).</summary>
public sealed class ServiceDeviceControl : IDeviceControl
{
    public string Name => "service";

    /// <summary>
    /// Sends a status probe with a 500 ms connect limit; any exception, including a timeout or
    /// cancellation, reports unavailable instead of propagating.
    /// </summary>
    public async Task<bool> IsAvailableAsync(CancellationToken ct)
    {
        try
        {
            var r = await CallAsync(new ServiceProtocol.Request("status"), ct, connectMs: 500)
                .ConfigureAwait(false);
            // The service must answer Ok; a successful connection alone does not count as
            // available.
            return r.Ok;
        }
        catch (Exception) { return false; }
    }

    /// <summary>
    /// Settings, show and hide all go through Must, so a reply with Ok false surfaces to the caller
    /// as an exception.
    /// </summary>
    public Task WriteSettingsAsync(int w, int h, int hz, CancellationToken ct)
        => Must(new ServiceProtocol.Request("settings", w, h, hz), ct);
    public Task ShowAsync(CancellationToken ct) => Must(new ServiceProtocol.Request("show"), ct);
    public Task HideAsync(CancellationToken ct) => Must(new ServiceProtocol.Request("hide"), ct);

    /// <summary>
    /// Must allows a longer 2000 ms connect; the service's Error text goes into the message and may
    /// be "no answer".
    /// </summary>
    private static async Task Must(ServiceProtocol.Request r, CancellationToken ct)
    {
        var resp = await CallAsync(r, ct, connectMs: 2000).ConfigureAwait(false);
        if (!resp.Ok) throw new InvalidOperationException($"DisplayService {r.Cmd}: {resp.Error}");
    }

    /// <summary>Connect to Alrara.DisplayService, send one request,
    /// read one answer.</summary>
    public static async Task<ServiceProtocol.Response> CallAsync(
        ServiceProtocol.Request r, CancellationToken ct, int connectMs)
    {
        // Each call uses its own connection for exactly one request and one reply; nothing is kept
        // between calls.
        using var pipe = new NamedPipeClientStream(
            ".", ServiceProtocol.PipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
        await pipe.ConnectAsync(connectMs, ct).ConfigureAwait(false);
        // UTF8Encoding(false) writes no BOM, so the peer's line starts with '{'. AutoFlush pushes
        // the line out before the read below; without it both sides would wait.
        using var w = new StreamWriter(pipe, new UTF8Encoding(false), leaveOpen: true)
        { AutoFlush = true };
        // leaveOpen keeps the writer and reader from closing the pipe when they are disposed; the
        // pipe's own using declaration closes it last.
        using var rd = new StreamReader(pipe, Encoding.UTF8, true, leaveOpen: true);
        await w.WriteLineAsync(ServiceProtocol.Encode(r)).ConfigureAwait(false);
        // A linked token adds a 20-second reply limit on top of the caller's token; hitting either
        // one throws OperationCanceledException from the read.
        using var to = CancellationTokenSource.CreateLinkedTokenSource(ct);
        to.CancelAfter(TimeSpan.FromSeconds(20));
        var line = await rd.ReadLineAsync(to.Token).ConfigureAwait(false);
        // A closed pipe (null line) and an unparsable reply both become Ok false with state
        // "unknown" and error "no answer".
        return (line is null ? null : ServiceProtocol.ParseResponse(line))
            ?? new ServiceProtocol.Response(false, "unknown", "no answer");
    }
}

/// <summary>
/// Control through the production VDD's own pipe: PING / SETDISPLAYCOUNT n.
///
/// Settings are NOT set over the pipe — they come from vdd_settings.xml and
/// are picked up at the driver's next (re)init.
/// </summary>
public sealed class MttPipeDeviceControl : IDeviceControl
{
    public string Name => "mttvdd-pipe";

    /// <summary>
    /// Reports available only if the driver pipe answers PING with text containing PONG under
    /// either decoding; any failure reports false.
    /// </summary>
    public async Task<bool> IsAvailableAsync(CancellationToken ct)
    {
        try
        {
            var r = await SendAsync("PING", ct, expectReply: true).ConfigureAwait(false);
            return r?.Contains("PONG") == true;
        }
        catch (Exception) { return false; }
    }

    /// <summary>
    /// Rewrites vdd_settings.xml in the driver's settings directory.
    /// </summary>
    public Task WriteSettingsAsync(int w, int h, int hz, CancellationToken ct)
    {
        // Runs synchronously and ignores ct, so a file error is thrown directly from this call
        // rather than through the returned task.
        VddSettings.Write(VddSettings.SettingsDirectory(), VddSettings.Build(w, h, hz, 1));
        return Task.CompletedTask;
    }
    /// <summary>
    /// Show and hide read no reply, so success means only that the command bytes were written and
    /// flushed.
    /// </summary>
    public async Task ShowAsync(CancellationToken ct)
        => await SendAsync("SETDISPLAYCOUNT 1", ct).ConfigureAwait(false);
    public async Task HideAsync(CancellationToken ct)
        => await SendAsync("SETDISPLAYCOUNT 0", ct).ConfigureAwait(false);

    public static async Task<string?> SendAsync(
        string command, CancellationToken ct, bool expectReply = false)
    {
        using var pipe = new NamedPipeClientStream(
            ".", VddSettings.PipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
        await pipe.ConnectAsync(1000, ct).ConfigureAwait(false);
        // ReadMode can be set only on a connected pipe; message mode lets one read return one
        // whole reply.
        pipe.ReadMode = PipeTransmissionMode.Message;
        var bytes = Encoding.Unicode.GetBytes(command); // UTF-16LE, no BOM — the pipe format
        await pipe.WriteAsync(bytes, ct).ConfigureAwait(false);
        await pipe.FlushAsync(ct).ConfigureAwait(false);
        // The log entry is written after the send, so a failed connect or write leaves no log
        // line.
        PhoneLinkLog.Info($"MttVDD pipe: {command}");
        if (!expectReply) return null;
        // A single read of up to 1024 bytes is taken; a longer reply is cut off.
        var buf = new byte[1024];
        using var to = CancellationTokenSource.CreateLinkedTokenSource(ct);
        to.CancelAfter(1500);
        // Both encodings, joined — PONG readers differ by build.
        var n = await pipe.ReadAsync(buf, to.Token).ConfigureAwait(false);
        // For a UTF-16LE reply "PONG", the first half decodes to PONG, while ASCII gives
        // P\0O\0N\0G\0 and does not match. For an ASCII reply the second half matches. A zero-byte
        // read returns "|".
        return Encoding.Unicode.GetString(buf, 0, n).TrimEnd('\0') + "|" +
               Encoding.ASCII.GetString(buf, 0, n);
    }
}

/// <summary>
/// The things pipe control cannot (re)do and that the SERVICE owns —
/// PnP remove/reinstall of the root-enumerated Display-class device, and
/// enabling/disabling/restarting it. Nothing VDD-specific is hardcoded
/// beyond the root hardware ID.
/// </summary>
public static class DeviceSetup
{
    /// <summary>
    /// On Arm64, Probe returns Unsupported without enumerating any devices.
    /// </summary>
    public static bool IsArm64 => RuntimeInformation.OSArchitecture == Architecture.Arm64;

    /// <summary>
    /// Matching is case-insensitive, and any one ID in the device's list is enough.
    /// </summary>
    public static bool IsVddHardwareId(IEnumerable<string> ids) =>
        ids.Any(i => i.Equals(VddSettings.HardwareId, StringComparison.OrdinalIgnoreCase)
                  || i.Equals("MttVDD", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Stays Missing when no present device matches or the class list cannot be opened. Disabled
    /// requires both the has-problem flag and the disabled problem code; any other problem still
    /// counts as enabled.
    /// </summary>
    public static DriverState Probe()
    {
        if (IsArm64) return DriverState.Unsupported;
        var found = DriverState.Missing;
        ForEachVdd((_, data) =>
        {
            CM_Get_DevNode_Status(out var status, out var problem, data.DevInst, 0);
            found = (status & DN_HAS_PROBLEM) != 0 && problem == CM_PROB_DISABLED
                ? DriverState.InstalledDisabled : DriverState.InstalledEnabled;
            return false; // first matching device decides
        });
        return found;
    }

    /// <summary>
    /// Restart sends the property-change state, which restarts the device in place without changing
    /// its driver.
    /// </summary>
    public static void Enable() => ChangeState(DICS_ENABLE);
    public static void Disable() => ChangeState(DICS_DISABLE);
    public static void Restart() => ChangeState(DICS_PROPCHANGE);

    /// <summary>
    /// DIF_PROPERTYCHANGE with the given DICS_* state — the same as using
    /// Device Manager; no driver package change involved.
    /// </summary>
    private static void ChangeState(uint state)
    {
        // Counts matched devices so that finding none is an error, unlike RemoveDevices, which
        // just returns 0.
        var found = 0;
        ForEachVdd((set, data) =>
        {
            found++;
            // The header's cbSize is the header size only; the full structure size is passed
            // separately to SetupDiSetClassInstallParamsW.
            var p = new SP_PROPCHANGE_PARAMS
            {
                Header = new SP_CLASSINSTALL_HEADER
                { cbSize = (uint)Marshal.SizeOf<SP_CLASSINSTALL_HEADER>(), InstallFunction = DIF_PROPERTYCHANGE },
                StateChange = state, Scope = DICS_FLAG_GLOBAL,
            };
            // GetLastWin32Error is read right after the failing call. Throwing out of the lambda
            // exits ForEachVdd through its finally block, so the list is freed and later devices
            // stay unchanged.
            if (!SetupDiSetClassInstallParamsW(set, ref data, ref p,
                    (uint)Marshal.SizeOf<SP_PROPCHANGE_PARAMS>())
                || !SetupDiCallClassInstaller(DIF_PROPERTYCHANGE, set, ref data))
                throw new Win32Exception(Marshal.GetLastWin32Error());
            // Returning true continues the loop, so every matching device gets the state change.
            return true;
        });
        if (found == 0) throw new InvalidOperationException("Virtual Display Driver device not found");
    }

    /// <summary>
    /// Creates and registers a device node only when Probe reports none, then installs the INF's
    /// driver for the hardware ID. It returns true when a reboot is needed. On Arm64, Probe returns
    /// Unsupported, so no node is created there.
    /// </summary>
    public static bool InstallDevice(string infPath)
    {
        var guid = DisplayClass;
        var set = SetupDiCreateDeviceInfoList(ref guid, 0);
        // A returned value of -1 is INVALID_HANDLE_VALUE, meaning the list could not be created.
        if (set == new nint(-1)) throw new Win32Exception(Marshal.GetLastWin32Error());
        try
        {
            if (Probe() == DriverState.Missing)
            {
                var d = new SP_DEVINFO_DATA { cbSize = (uint)Marshal.SizeOf<SP_DEVINFO_DATA>() };
                if (!SetupDiCreateDeviceInfoW(set, "Display", ref guid, null, 0,
                        DICD_GENERATE_ID, ref d))
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                // The hardware ID is written as a multi-string: the ID's own NUL plus a final NUL
                // ending the list, all in UTF-16.
                var id = Encoding.Unicode.GetBytes(VddSettings.HardwareId + "\0\0");
                if (!SetupDiSetDeviceRegistryProperty(set, ref d, SPDRP_HARDWAREID, id, (uint)id.Length))
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                // Registering makes the new node persist; without it, the node would disappear
                // when the list is destroyed in finally.
                if (!SetupDiCallClassInstaller(DIF_REGISTERDEVICE, set, ref d))
                    throw new Win32Exception(Marshal.GetLastWin32Error());
            }
            // A required reboot is reported to the caller, never hidden.
            if (!UpdateDriverForPlugAndPlayDevicesW(0, VddSettings.HardwareId,
                    Path.GetFullPath(infPath), 1u, out var reboot))
                throw new Win32Exception(Marshal.GetLastWin32Error());
            return reboot;
        }
        finally { SetupDiDestroyDeviceInfoList(set); }
    }

    /// <summary>DIF_REMOVE for every VDD node — never broad display cleanup.</summary>
    public static int RemoveDevices()
    {
        // Counts only successful removals; a failed removal is skipped silently and enumeration
        // continues.
        var n = 0;
        ForEachVdd((set, data) =>
        {
            if (SetupDiCallClassInstaller(DIF_REMOVE, set, ref data)) n++;
            return true;
        });
        return n;
    }

    /// <summary>
    /// Visits present devices only and stops when enumeration fails or the action returns false. If
    /// the class list cannot be opened, it returns silently, so callers see no devices.
    /// </summary>
    private static void ForEachVdd(Func<nint, SP_DEVINFO_DATA, bool> action)
    {
        var guid = DisplayClass;
        var set = SetupDiGetClassDevsW(ref guid, null, 0, DIGCF_PRESENT);
        if (set == new nint(-1)) return;
        try
        {
            for (uint i = 0; ; i++)
            {
                var d = new SP_DEVINFO_DATA { cbSize = (uint)Marshal.SizeOf<SP_DEVINFO_DATA>() };
                // Enumeration returns false past the last index, and also on any other error; both
                // cases end the loop.
                if (!SetupDiEnumDeviceInfo(set, i, ref d)) return;
                if (!IsVddHardwareId(HardwareIds(set, ref d))) continue;
                if (!action(set, d)) return;
            }
        }
        finally { SetupDiDestroyDeviceInfoList(set); }
    }

    /// <summary>
    /// Uses a two-call pattern: the first call with no buffer only reports the needed size, and the
    /// second fills the buffer. If no size is reported or the read fails, the list is empty.
    /// </summary>
    private static IReadOnlyList<string> HardwareIds(nint set, ref SP_DEVINFO_DATA data)
    {
        SetupDiGetDeviceRegistryProperty(set, ref data, SPDRP_HARDWAREID, out _, null, 0, out var need);
        if (need == 0) return [];
        var buf = new byte[need];
        return SetupDiGetDeviceRegistryProperty(set, ref data, SPDRP_HARDWAREID, out _, buf, need, out _)
            ? ParseMultiSz(buf) : [];
    }

    /// <summary>
    /// For example, the UTF-16 bytes of "A\0B\0\0" give ["A","B"]; empty entries from the trailing
    /// NULs are dropped.
    /// </summary>
    public static IReadOnlyList<string> ParseMultiSz(byte[] buf) =>
        Encoding.Unicode.GetString(buf).Split('\0', StringSplitOptions.RemoveEmptyEntries);

    // ── setupapi / cfgmgr32 / newdev P/Invoke ──

    public static readonly Guid DisplayClass = new("4d36e968-e325-11ce-bfc1-08002be10318");

    private const uint DIGCF_PRESENT = 0x00000002;
    private const uint SPDRP_HARDWAREID = 1;
    private const uint DIF_PROPERTYCHANGE = 0x12, DIF_REGISTERDEVICE = 0x19, DIF_REMOVE = 0x5;
    private const uint DICS_ENABLE = 1, DICS_DISABLE = 2, DICS_PROPCHANGE = 3,
                       DICS_FLAG_GLOBAL = 1, DICD_GENERATE_ID = 1;
    private const uint CM_PROB_DISABLED = 22, DN_HAS_PROBLEM = 0x400;

    /// <summary>
    /// Reserved is pointer-sized, so SP_DEVINFO_DATA differs between 32-bit and 64-bit processes;
    /// that is why cbSize always comes from Marshal.SizeOf.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)] private struct SP_CLASSINSTALL_HEADER
    { public uint cbSize; public uint InstallFunction; }
    [StructLayout(LayoutKind.Sequential)] private struct SP_DEVINFO_DATA
    { public uint cbSize; public Guid ClassGuid; public uint DevInst; public nint Reserved; }
    [StructLayout(LayoutKind.Sequential)] private struct SP_PROPCHANGE_PARAMS
    { public SP_CLASSINSTALL_HEADER Header; public uint StateChange, Scope, HwProfile; }

    /// <summary>
    /// SetLastError = true is what lets Marshal.GetLastWin32Error return this API's error code
    /// after a failure.
    /// </summary>
    [DllImport("setupapi.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern nint SetupDiGetClassDevsW(ref Guid g, string? enumerator, nint hwnd, uint flags);
    [DllImport("setupapi.dll", SetLastError = true)]
    private static extern nint SetupDiCreateDeviceInfoList(ref Guid g, nint hwnd);
    [DllImport("setupapi.dll", SetLastError = true)]
    private static extern bool SetupDiEnumDeviceInfo(nint set, uint i, ref SP_DEVINFO_DATA d);
    [DllImport("setupapi.dll", EntryPoint = "SetupDiGetDeviceRegistryPropertyW", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool SetupDiGetDeviceRegistryProperty(nint set, ref SP_DEVINFO_DATA d,
        uint prop, out uint type, byte[]? buf, uint size, out uint required);
    [DllImport("setupapi.dll", EntryPoint = "SetupDiSetDeviceRegistryPropertyW", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool SetupDiSetDeviceRegistryProperty(nint set, ref SP_DEVINFO_DATA d,
        uint prop, byte[] buf, uint size);
    [DllImport("setupapi.dll", SetLastError = true)]
    private static extern bool SetupDiSetClassInstallParamsW(nint set, ref SP_DEVINFO_DATA d,
        ref SP_PROPCHANGE_PARAMS p, uint size);
    [DllImport("setupapi.dll", SetLastError = true)]
    private static extern bool SetupDiCallClassInstaller(uint function, nint set, ref SP_DEVINFO_DATA data);
    [DllImport("setupapi.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool SetupDiCreateDeviceInfoW(nint set, string name, ref Guid g, string? desc,
        nint hwnd, uint flags, ref SP_DEVINFO_DATA data);
    [DllImport("setupapi.dll", SetLastError = true)]
    private static extern bool SetupDiDestroyDeviceInfoList(nint set);
    /// <summary>
    /// cfgmgr32 functions return a CONFIGRET code instead of setting the last error, so no
    /// SetLastError is declared here.
    /// </summary>
    [DllImport("cfgmgr32.dll")]
    private static extern uint CM_Get_DevNode_Status(out uint status, out uint problem, uint devInst, uint flags);
    [DllImport("newdev.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool UpdateDriverForPlugAndPlayDevicesW(nint hwnd, string hardwareId,
        string infPath, uint flags, out bool reboot);
}
