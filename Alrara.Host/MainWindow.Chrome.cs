/*
 * Turns a close into a hide unless AllowClose was called first, and shows the tray hint on the
 * first hide only. It also sets the title bar's dark flag through the window manager API.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Windows.Interop;

namespace Alrara.Host;

public partial class MainWindow
{
    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(nint hwnd, int attr, ref int value, int size);

    /// <summary>Show and bring forward.</summary>
    public void ShowAndActivate()
    {
        Show();
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        Activate();
        // The driver is probed again on each show, so an install made while the window was hidden
        // is reflected.
        _driver = DeviceSetup.Probe();
        Refresh();
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        if (_closingForReal)
        {
            base.OnClosing(e);
            return;
        }

        // Closing doesn't end anything — the work lives in the service.
        e.Cancel = true;
        Hide();
        if (!_svc.Settings.TrayHintShown)
        {
            App.Current.Tray?.ShowRunningHint();
            _svc.Settings.TrayHintShown = true;
            // The flag is set in memory even if saving fails, so the hint still appears at most
            // once per run.
            try { _svc.Settings.Save(); } catch { }
        }
    }

    private void ApplyDarkTitleBar(bool dark)
    {
        var hwnd = new WindowInteropHelper(this).Handle;
        // No handle exists before SourceInitialized, which is why the constructor also calls this
        // from that event.
        if (hwnd == 0) return;
        int on = dark ? 1 : 0;
        // Passes attribute 20 with 1 or 0 from the dark flag; ThemeChanged calls this again on
        // each switch.
        DwmSetWindowAttribute(hwnd, 20, ref on, sizeof(int));
    }
}
