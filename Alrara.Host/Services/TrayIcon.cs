using System.Windows.Forms;
using Alrara.Host.Resources;

namespace Alrara.Host.Services;

/// <summary>The notification-area icon: the app lives here while the window is closed.</summary>
public sealed class TrayIcon : IDisposable
{
    private readonly NotifyIcon _icon;

    public TrayIcon(AlraraService svc, MainWindow window)
    {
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
