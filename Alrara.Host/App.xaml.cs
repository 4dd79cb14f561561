/*
 * Turns command-line switches into static flags and service options, then keeps one running
 * instance per profile with a named mutex whose name carries a hash of the profile path. A later
 * launch with the same name only sets a named event and exits, and the first instance's background
 * loop answers that event by bringing the window forward. Once the service has started, the saved
 * language, theme, autostart and pairing settings are applied, and the main window and tray are
 * created unless running headless. Quitting disposes the tray, lets main windows close and awaits
 * service disposal before shutdown.
 */
using System.Windows;
using PhoneLink.Core;
using Alrara.Host.Resources;
using Alrara.Host.Services;

namespace Alrara.Host;

/// <summary>Application lifetime: single instance, service wiring, tray handling.</summary>
public partial class App : Application
{
    private Mutex? _single;
    private EventWaitHandle? _showSignal;

    public static bool StartHidden;
    /// <summary>No UI at all: service only (--exit-after for smoke tests).</summary>
    public static bool Headless;
    /// <summary>--pairing-open keeps the pairing window open.</summary>
    public static bool PairingAlwaysOpen;
    /// <summary>--screen: the screen to open on.</summary>
    public static string? StartScreen;
    /// <summary>--theme dark|light overrides the theme setting.</summary>
    public static bool? ThemeOverride;

    /// <summary>The user-mode service object.</summary>
    public AlraraService Service { get; private set; } = null!;
    public TrayIcon? Tray { get; private set; }

    public new static App Current => (App)Application.Current;

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        StartHidden = e.Args.Contains("--tray");
        Headless = e.Args.Contains("--headless");
        PairingAlwaysOpen = e.Args.Contains("--pairing-open");
        StartScreen = GetArgValue("--screen");
        ThemeOverride = GetArgValue("--theme") switch { "dark" => true, "light" => false, _ => null };

        Service = new AlraraService
        {
            LoopbackOnly = e.Args.Contains("--loopback"),
            NoUsb = e.Args.Contains("--no-usb"),
            UsbSerial = GetArgValue("--usb-serial"),
            ProfileDir = GetArgValue("--profile"),
            NoInject = e.Args.Contains("--no-inject"),
            SoftwareEncoder = e.Args.Contains("--sw-encoder"),
        };

        // single instance per profile: the mutex name is salted with --profile
        string salt = Service.ProfileDir is null ? "" : "." + Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(Service.ProfileDir.ToLowerInvariant())))[..16];
        // first is false when this session already holds a mutex with the same name. The salt is
        // empty without --profile; otherwise the lower-cased path is hashed with SHA-256 and the
        // first 16 of its 64 hex characters follow a dot.
        _single = new Mutex(true, @"Local\SecondScreen.Host.Single" + salt, out bool first);
        // Auto-reset, so each Set wakes the waiting loop below exactly once.
        _showSignal = new EventWaitHandle(false, EventResetMode.AutoReset, @"Local\SecondScreen.Host.Show" + salt);
        if (!first)
        {
            _showSignal.Set();
            Shutdown();
            return;
        }

        // If startup fails, the error is logged, shown only when a UI is allowed, and the process
        // exits with code 1.
        try { await Service.StartAsync(); }
        catch (Exception ex)
        {
            PhoneLinkLog.Error("start", ex);
            if (!Headless)
                MessageBox.Show(ex.Message, "Alrara", MessageBoxButton.OK, MessageBoxImage.Error);
            Shutdown(1);
            return;
        }

        if (!string.IsNullOrEmpty(Service.Settings.Language))
            Localizer.Culture = new System.Globalization.CultureInfo(Service.Settings.Language);
        // A --theme switch takes precedence over the saved theme setting.
        ApplyTheme(ThemeOverride ?? Service.Settings.IsDark());
        if (PairingAlwaysOpen) Service.Link.PairingWindowOpen = true;
        try { Service.Settings.ApplyStartWithWindows(); }
        catch (Exception ex) { PhoneLinkLog.Error("autostart", ex); }
        Alrara.Display.Capture.SessionLock.FakeLockFile = GetArgValue("--qa-lock-file");
        // With --exit-after N, QuitAsync runs on the dispatcher after N seconds; a value that is
        // not an integer is ignored.
        if (GetArgValue("--exit-after") is { } exitSec && int.TryParse(exitSec, out int secs))
            Task.Delay(TimeSpan.FromSeconds(secs)).ContinueWith(_ => Dispatcher.BeginInvoke(async () => await QuitAsync()));
        if (Headless)
        {
            PhoneLinkLog.Info("Headless mode");
            return;
        }

        var window = new MainWindow(Service);
        MainWindow = window;
        Tray = new TrayIcon(Service, window);
        if (!StartHidden) window.Show();
        if (GetArgValue("--snapshot") is { } snap) window.SnapshotLoopAsync(snap);

        // a second launch signals us to surface the window
        _ = Task.Run(() =>
        {
            // WaitOne blocks a thread-pool thread; each signal marshals ShowAndActivate onto the
            // UI thread.
            while (_showSignal.WaitOne())
                Dispatcher.BeginInvoke(() => window.ShowAndActivate());
        });

        string? GetArgValue(string name)
        {
            int i = Array.IndexOf(e.Args, name);
            // The value is the token after the switch, so a switch given last or not given yields
            // null.
            return i >= 0 && i + 1 < e.Args.Length ? e.Args[i + 1] : null;
        }
    }

    public bool IsDark { get; private set; }
    /// <summary>Raised after the theme tokens have been swapped.</summary>
    public event Action<bool>? ThemeChanged;

    public void ApplyTheme(bool dark)
    {
        // Replaces the first merged dictionary, so the theme tokens must sit at index 0.
        Resources.MergedDictionaries[0] = new ResourceDictionary
        { Source = new Uri(dark ? "Themes/Tokens.Dark.xaml" : "Themes/Tokens.Light.xaml", UriKind.Relative) };
        // Set before raising the event so handlers read the new value.
        IsDark = dark;
        ThemeChanged?.Invoke(dark);
    }

    /// <summary>Quit = stop the service and shut the application down.</summary>
    public async Task QuitAsync()
    {
        Tray?.Dispose();
        foreach (var w in Windows.OfType<MainWindow>()) w.AllowClose();
        await Service.DisposeAsync();
        Shutdown();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // The wait is capped at five seconds, and any exception is swallowed so the mutex below is
        // still released.
        try { Service?.DisposeAsync().AsTask().Wait(5000); } catch { }
        _single?.Dispose();
        base.OnExit(e);
    }
}
