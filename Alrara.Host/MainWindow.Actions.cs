/*
 * Handles the window's button and link clicks by updating view flags or the service, then calling
 * Refresh so the visible panel is rebuilt. The Add panel and a pending pair request each keep the
 * link's pairing window open. It closes only when neither needs it and App.PairingAlwaysOpen is
 * false. Mode, disconnect and firewall clicks are awaited on the service and do not call Refresh
 * here. Driver install runs the bundled tool elevated, waits for it to exit, then probes the
 * driver state again.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Windows.Controls;
using System.Windows.Input;
using PhoneLink.Core;
using Alrara.Display.Protocol;
using Alrara.Display.VirtualDisplay;
using Alrara.Host.Resources;

namespace Alrara.Host;

public partial class MainWindow
{
    private void OnAddTablet(object sender, MouseButtonEventArgs e)
    {
        _showAdd = true;
        _svc.Link.PairingWindowOpen = true;
        Refresh();
    }

    private void OnAddDone(object sender, RoutedEventArgs e)
    {
        _showAdd = false;
        // Pairing stays open while a request is still pending, because closing it here would cut
        // that request off.
        if (!App.PairingAlwaysOpen && _pair == null) _svc.Link.PairingWindowOpen = false;
        Refresh();
    }

    private void OnAllowPair(object sender, RoutedEventArgs e)
    {
        _svc.Link.PairingWindowOpen = true;
        _pairAllowed = true;
        Refresh();
    }

    private void OnDenyPair(object sender, RoutedEventArgs e)
    {
        _pair?.Cancel();
        _pair = null;
        // Same rule as OnAddDone with the roles swapped: pairing stays open while the Add panel is
        // still showing.
        if (!_showAdd && !App.PairingAlwaysOpen) _svc.Link.PairingWindowOpen = false;
        Refresh();
    }

    private async void OnModeExtend(object sender, RoutedEventArgs e)
        => await _svc.Display.SetModeFromPcAsync(DisplayMode.Extend);

    private async void OnModeMirror(object sender, RoutedEventArgs e)
        => await _svc.Display.SetModeFromPcAsync(DisplayMode.Mirror);

    /// <summary>
    /// Each scale radio button carries its percent as text in Tag, so a Tag of "150" sends 150.
    /// </summary>
    private void OnScale(object sender, RoutedEventArgs e)
        => _svc.Display.SetScaleFromPc(int.Parse((string)((RadioButton)sender).Tag));

    private async void OnDisconnect(object sender, RoutedEventArgs e)
        => await _svc.Display.StopFromPcAsync();

    private async void OnAllowFirewall(object sender, RoutedEventArgs e)
        => await _svc.AllowFirewallAsync();

    private void OnDismissDriver(object sender, RoutedEventArgs e)
    {
        _driverDismissed = true;
        Refresh();
    }

    private async void OnInstallDriver(object sender, RoutedEventArgs e)
    {
        var dir = AppContext.BaseDirectory;
        var inf = Path.Combine(dir, "driver", "MttVDD.inf");
        var tool = Path.Combine(dir, "Alrara.DisplayService.exe");
        // Both the driver package and the tool must sit under the app folder; otherwise only the
        // message is shown and nothing runs.
        if (!File.Exists(inf) || !File.Exists(tool))
        {
            _driverMessage = Localizer.Get("Driver_NotBundled");
            Refresh();
            return;
        }

        _driverMessage = Localizer.Get("Driver_Installing");
        // The button is disabled for the whole run so a second click can't start another elevated
        // install.
        DriverInstall.IsEnabled = false;
        Refresh();
        try
        {
            // The "runas" verb needs UseShellExecute and requests elevation; the tool gets the
            // package path in quotes so spaces survive.
            var psi = new ProcessStartInfo(tool, "install-driver \"" + inf + "\"")
            {
                UseShellExecute = true,
                Verb = "runas",
                WindowStyle = ProcessWindowStyle.Hidden,
            };
            using var p = Process.Start(psi);
            if (p != null) await p.WaitForExitAsync();
        }
        catch (Win32Exception)
        {
            // Declined prompt.
        }

        // The driver is probed again whatever happened; only NotInstalled counts as failure, and a
        // null message lets RenderDriver fall back to its default text.
        _driver = DeviceSetup.Probe();
        _driverMessage = _driver == DriverState.NotInstalled ? Localizer.Get("Driver_Failed") : null;
        DriverInstall.IsEnabled = true;
        Refresh();
    }
}
