using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Text;
using PhoneLink.Core;
using Alrara.Display;

namespace Alrara.Host.Services;

/// <summary>
/// The user-mode service behind the window and the tray: profile, identity, pins, settings, the
/// display module and the link that carries it. It keeps running while the window is hidden.
/// </summary>
public sealed class AlraraService : IAsyncDisposable
{
    private const string FirewallRule = "Alrara";
    private readonly CancellationTokenSource _cts = new();

    /// <summary>--loopback: listen on 127.0.0.1 only (no mDNS).</summary>
    public bool LoopbackOnly { get; init; }
    /// <summary>--no-usb: don't run adb reverse.</summary>
    public bool NoUsb { get; init; }
    /// <summary>--usb-serial: the adb device to reverse to when several are plugged in.</summary>
    public string? UsbSerial { get; init; }
    /// <summary>--profile: folder for identity, pins, settings and log instead of %LOCALAPPDATA%\Alrara.</summary>
    public string? ProfileDir { get; init; }
    /// <summary>--no-inject: log tablet input instead of moving the real mouse.</summary>
    public bool NoInject { get; init; }
    /// <summary>--sw-encoder: force the software H.264 encoder.</summary>
    public bool SoftwareEncoder { get; init; }

    public Settings Settings { get; private set; } = null!;
    public PinStore Pins { get; private set; } = null!;
    public PhoneLinkHost Link { get; private set; } = null!;
    public DisplayModule Display { get; private set; } = null!;

    public bool FirewallOk { get; private set; }
    public event Action? FirewallChanged;

    public async Task StartAsync()
    {
        var folder = ProfileDir ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Alrara");
        Directory.CreateDirectory(folder);
        PhoneLinkLog.FilePath = Path.Combine(folder, "alrara.log");
        PhoneLinkLog.Info($"Alrara {Version} starting, profile {folder}");

        var identity = DeviceIdentity.LoadOrCreate(Path.Combine(folder, "identity.pfx"), Environment.MachineName);
        Pins = new PinStore(Path.Combine(folder, "pins.json"));
        Settings = Settings.Load(Path.Combine(folder, "settings.json"));
        Display = new DisplayModule(options: new DisplayModuleOptions
        {
            InjectInput = !NoInject,
            ForceSoftwareEncoder = SoftwareEncoder,
        });
        Link = new PhoneLinkHost(new PhoneLinkHostOptions
        {
            Identity = identity,
            Pins = Pins,
            Modules = [Display],
            LoopbackOnly = LoopbackOnly,
        });
        await Link.StartAsync(_cts.Token);

        FirewallOk = await CheckFirewallAsync();
        if (!NoUsb) _ = Task.Run(() => UsbReverseLoopAsync(_cts.Token));
    }

    private static string Version =>
        typeof(AlraraService).Assembly.GetName().Version?.ToString() ?? "?";

    // ---- firewall -------------------------------------------------------------------------

    private async Task<bool> CheckFirewallAsync()
    {
        // A loopback-only link never crosses the firewall.
        if (LoopbackOnly) return true;
        try
        {
            // netsh exits 0 when a rule by that name exists, 1 when none matches.
            var (code, _) = await RunAsync("netsh", $"advfirewall firewall show rule name=\"{FirewallRule}\"");
            return code == 0;
        }
        catch (Win32Exception e)
        {
            PhoneLinkLog.Warn("firewall check: " + e.Message);
            return false;
        }
    }

    /// <summary>Adds an inbound allow rule for this program (link port and mDNS alike) through an elevated netsh.</summary>
    public async Task AllowFirewallAsync()
    {
        var psi = new ProcessStartInfo("netsh",
            $"advfirewall firewall add rule name=\"{FirewallRule}\" dir=in action=allow program=\"{Environment.ProcessPath}\" enable=yes profile=any")
        {
            UseShellExecute = true,
            Verb = "runas",
            WindowStyle = ProcessWindowStyle.Hidden,
        };
        try
        {
            using var p = Process.Start(psi);
            if (p != null) await p.WaitForExitAsync();
        }
        catch (Win32Exception)
        {
            // Declined prompt.
        }
        FirewallOk = await CheckFirewallAsync();
        PhoneLinkLog.Info("firewall rule " + (FirewallOk ? "present" : "still missing"));
        FirewallChanged?.Invoke();
    }

    // ---- USB ------------------------------------------------------------------------------

    /// <summary>
    /// Keeps `adb reverse tcp:PORT tcp:PORT` in place so a tablet on USB reaches the link at its own
    /// 127.0.0.1. Redone every few seconds because a replugged or rebooted tablet loses it.
    /// </summary>
    private async Task UsbReverseLoopAsync(CancellationToken ct)
    {
        var args = (UsbSerial is { } serial ? $"-s {serial} " : "") + $"reverse tcp:{Link.Port} tcp:{Link.Port}";
        bool? lastOk = null;
        while (!ct.IsCancellationRequested)
        {
            bool ok;
            string output;
            try { (int code, output) = await RunAsync("adb", args); ok = code == 0; }
            catch (Win32Exception)
            {
                PhoneLinkLog.Info("adb not found: USB tablets need adb on PATH; Wi-Fi goes on");
                return;
            }
            // Only changes are logged: no tablet on USB is the usual state.
            if (ok != lastOk) PhoneLinkLog.Info(ok ? $"USB: adb reverse tcp:{Link.Port} in place" : "USB: adb reverse failed: " + output.Trim());
            lastOk = ok;
            try { await Task.Delay(TimeSpan.FromSeconds(3), ct); } catch (OperationCanceledException) { return; }
        }
    }

    private static async Task<(int Code, string Output)> RunAsync(string file, string args)
    {
        var psi = new ProcessStartInfo(file, args)
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        using var p = Process.Start(psi)!;
        var stdout = p.StandardOutput.ReadToEndAsync();
        var stderr = p.StandardError.ReadToEndAsync();
        await p.WaitForExitAsync();
        return (p.ExitCode, await stdout + await stderr);
    }

    // ---- support --------------------------------------------------------------------------

    /// <summary>Plain text for the clipboard: enough to tell what state the PC side was in.</summary>
    public string BuildSupportReport()
    {
        var vd = Display.VirtualDisplay;
        var sb = new StringBuilder();
        sb.AppendLine($"Alrara {Version} on {Environment.OSVersion} ({System.Runtime.InteropServices.RuntimeInformation.OSArchitecture})");
        sb.AppendLine($"PC: {Link.PcName}  port {Link.Port}" + (LoopbackOnly ? " loopback" : "") + (NoUsb ? " no-usb" : ""));
        sb.AppendLine($"Driver: {vd.Driver}  control: {vd.ControlName ?? "-"}  monitor: {vd.CurrentMonitor ?? "-"}");
        sb.AppendLine($"Display: {Display.Snapshot?.ToString() ?? "idle"}");
        sb.AppendLine($"Firewall: {(FirewallOk ? "ok" : "missing")}");
        sb.AppendLine("Peers:");
        foreach (var p in Link.Peers)
            sb.AppendLine($"  {p.Name} {p.Id[..Math.Min(16, p.Id.Length)]} {p.Transport} rtt {p.RttMicros / 1000.0:F1} ms");
        sb.AppendLine("Pins:");
        foreach (var p in Pins.All)
            sb.AppendLine($"  {p.Name} {p.Fingerprint[..Math.Min(16, p.Fingerprint.Length)]} since {p.Added:yyyy-MM-dd}");
        sb.AppendLine("Log:");
        foreach (var line in PhoneLinkLog.Recent().TakeLast(200)) sb.AppendLine("  " + line);
        return sb.ToString();
    }

    public async ValueTask DisposeAsync()
    {
        // Quit and OnExit both call this; the second call finds the work done. A second instance never started.
        if (_cts.IsCancellationRequested || Display == null) return;
        _cts.Cancel();
        // The USB loop ends at its next pause. ConfigureAwait(false): App.OnExit waits on this from the UI thread.
        await Link.DisposeAsync().ConfigureAwait(false);
        // Detaches a virtual monitor still showing, so none is left behind.
        Display.Dispose();
        PhoneLinkLog.Info("Alrara stopped");
    }
}
