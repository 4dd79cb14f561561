using System.Windows.Forms;
using Alrara.Host.Resources;

namespace Alrara.Host.Services;

/// <summary>The notification-area icon: the app lives here while the window is closed.</summary>
public sealed class TrayIcon : IDisposable
{
    private readonly NotifyIcon _icon;
    private readonly AlraraService _svc;

    public TrayIcon(AlraraService svc, MainWindow window)
    {
        _svc = svc;
        var menu = new ContextMenuStrip();
        menu.Items.Add(Localizer.Get("Tray_Open"), null, (_, _) => window.ShowAndActivate());
        menu.Items.Add(Localizer.Get("Tray_Quit"), null, async (_, _) => await App.Current.QuitAsync());
        _icon = new NotifyIcon
        {
            Icon = System.Drawing.Icon.ExtractAssociatedIcon(Environment.ProcessPath!) ?? System.Drawing.SystemIcons.Application,
            Text = "Alrara",
            ContextMenuStrip = menu,
            Visible = true,
        };
        _icon.DoubleClick += (_, _) => window.ShowAndActivate();
        // The tooltip names the tablet in use; Changed comes off the UI thread.
        svc.Display.Changed += () => window.Dispatcher.BeginInvoke(UpdateText);
    }

    private void UpdateText()
    {
        // A late Changed after Quit finds the icon already gone.
        if (!_icon.Visible) return;
        var text = _svc.Display.Snapshot is { } s ? Localizer.Format("Tray_Live", s.PeerName) : "Alrara";
        // NotifyIcon refuses tooltips of 128 characters or more.
        _icon.Text = text.Length > 127 ? text[..127] : text;
    }

    /// <summary>Told once, the first time the window is closed: closing only hides it.</summary>
    public void ShowRunningHint() =>
        _icon.ShowBalloonTip(5000, "Alrara", Localizer.Get("Tray_RunningHint"), ToolTipIcon.Info);

    public void Dispose()
    {
        // Hidden first, or the icon lingers in the tray until the mouse passes over it.
        _icon.Visible = false;
        _icon.Dispose();
    }
}
