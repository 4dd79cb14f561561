/*
 * Shows the main window over AlraraService and keeps it in step with link, pin, display, firewall
 * and theme events. The handlers subscribed in the constructor queue their work through
 * Dispatcher.BeginInvoke and mostly end in Refresh. Refresh rebuilds the tablet list and firewall
 * row, then shows one panel chosen by priority: pending pair, Add, driver setup, idle, live. The
 * live panel draws the PC and tablet to scale on a canvas. Dragging the tablet box there sends a
 * new side to the service and redraws.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using PhoneLink.Core;
using QRCoder;
using Alrara.Display;
using Alrara.Display.Protocol;
using Alrara.Display.VirtualDisplay;
using Alrara.Host.Resources;
using Alrara.Host.Services;

namespace Alrara.Host;

public partial class MainWindow : Window
{
    /// <summary>
    /// The main window is a view over AlraraService: every event funnels into Refresh, which
    /// rebuilds the visible panel from current state rather than patching it.
    /// </summary>
    private readonly AlraraService _svc;
    /// <summary>
    /// Ten LED segments for the delay meter, created once in the constructor and recolored by
    /// RenderLive.
    /// </summary>
    private readonly Border[] _leds = new Border[10];
    /// <summary>
    /// The pairing request on screen; while it is non-null the pair panel wins over every other
    /// panel.
    /// </summary>
    private PairingRequest? _pair;
    private bool _showAdd;
    private bool _driverDismissed;
    /// <summary>
    /// Set when the user allows the pending request, or on arrival when pairing is always open;
    /// RenderPair then disables Allow and swaps the hint.
    /// </summary>
    private bool _pairAllowed;
    private DriverState _driver;
    /// <summary>
    /// Overrides the driver panel's default text after an install attempt; null means the default
    /// is used.
    /// </summary>
    private string? _driverMessage;
    private bool _closingForReal;
    /// <summary>
    /// The tablet box from the latest DrawArrangement, which the drag handlers move.
    /// </summary>
    private Border? _tabletBox;
    private Point _dragStart;
    private bool _dragging;
    /// <summary>
    /// The PC box's rect in canvas coordinates from the last draw, used when a drag ends to pick a
    /// side.
    /// </summary>
    private Rect _pcRect;

    public MainWindow(AlraraService svc)
    {
        _svc = svc;
        InitializeComponent();
        for (var i = 0; i < 10; i++)
        {
            _leds[i] = new Border
            {
                CornerRadius = new CornerRadius(3),
                Margin = new Thickness(i == 0 ? 0 : 3, 0, i == 9 ? 0 : 3, 0),
            };
            LedMeter.Children.Add(_leds[i]);
        }

        _driver = DeviceSetup.Probe();

        var link = svc.Link;
        // Each handler queues its UI work on the dispatcher rather than touching controls from the
        // raising thread.
        link.PeerConnected += _ => Dispatcher.BeginInvoke(Refresh);
        link.PeerDisconnected += _ => Dispatcher.BeginInvoke(Refresh);
        link.PairingRequested += req => Dispatcher.BeginInvoke(() =>
        {
            _pair = req;
            // A new request starts as allowed only when pairing is always open; Activate brings
            // the window forward so the code is seen.
            _pairAllowed = App.PairingAlwaysOpen;
            Refresh();
            Activate();
        });
        link.PairingFinished += req => Dispatcher.BeginInvoke(() =>
        {
            // The field is cleared only if the finished request is the one shown, so a late finish
            // for an older request leaves a newer one in place.
            if (ReferenceEquals(_pair, req)) _pair = null;
            if (req.Outcome == PairingOutcome.Completed) _showAdd = false;
            // Same closing rule as the buttons: pairing stays open while Add is showing or pairing
            // is always open.
            if (!_showAdd && !App.PairingAlwaysOpen) link.PairingWindowOpen = false;
            Refresh();
        });
        // A new invite only needs the QR redrawn; RenderQr does nothing unless the Add panel is
        // showing.
        link.InviteChanged += _ => Dispatcher.BeginInvoke(RenderQr);
        svc.Pins.Changed += () => Dispatcher.BeginInvoke(Refresh);
        svc.Display.Changed += () => Dispatcher.BeginInvoke(Refresh);
        svc.FirewallChanged += () => Dispatcher.BeginInvoke(Refresh);
        App.Current.ThemeChanged += _ => Dispatcher.BeginInvoke(Refresh);
        SourceInitialized += (_, _) => ApplyDarkTitleBar(App.Current.IsDark);
        // Theme changes rerun Refresh to pick up brushes and also reset the title bar flag
        // directly.
        App.Current.ThemeChanged += ApplyDarkTitleBar;

        // "add" opens the Add panel; "driver" forces the state that makes the driver panel
        // eligible, still subject to the dismiss and session checks in Refresh.
        switch (App.StartScreen)
        {
            case "add":
                _showAdd = true;
                break;
            case "driver":
                _driver = DriverState.NotInstalled;
                break;
            case "pair":
                _pair = null;
                break;
        }

        Refresh();
    }

    /// <summary>Lets the next close actually close the window instead of hiding it.</summary>
    public void AllowClose() => _closingForReal = true;

    private void Refresh()
    {
        // The snapshot is read once, so the list and the panel choice work from the same state.
        var snap = _svc.Display.Snapshot;
        BuildTabletList(snap);

        FirewallLed.Fill = (Brush)FindResource(_svc.FirewallOk ? "SignalBrush" : "WarnBrush");
        FirewallText.Text = Localizer.Get(_svc.FirewallOk ? "Firewall_Ok" : "Firewall_Missing");
        FirewallAllow.Visibility = _svc.FirewallOk ? Visibility.Collapsed : Visibility.Visible;

        // The driver panel needs a missing driver or tool, no dismissal, and either no session or
        // one asking for Extend whose driver status isn't "ok".
        var showDriver = (_driver is DriverState.ToolMissing or DriverState.NotInstalled)
                         && !_driverDismissed
                         && (snap == null || (snap.RequestedMode == DisplayMode.Extend && snap.Driver != "ok"));

        // Priority order: a pending request beats Add, Add beats driver setup, and the live panel
        // shows only when a snapshot exists and nothing above applies.
        UIElement panel = _pair != null ? PairPanel
            : _showAdd ? AddPanel
            : showDriver ? DriverPanel
            : snap == null ? IdlePanel
            : LivePanel;
        foreach (UIElement p in new UIElement[] { IdlePanel, DriverPanel, PairPanel, AddPanel, LivePanel })
            p.Visibility = ReferenceEquals(p, panel) ? Visibility.Visible : Visibility.Collapsed;

        // Only the visible panel is rendered, so hidden panels keep stale content until they are
        // chosen again.
        if (ReferenceEquals(panel, PairPanel)) RenderPair();
        if (ReferenceEquals(panel, AddPanel)) RenderQr();
        if (ReferenceEquals(panel, DriverPanel)) RenderDriver();
        if (ReferenceEquals(panel, LivePanel) && snap != null) RenderLive(snap);
    }

    private void BuildTabletList(DisplaySnapshot? snap)
    {
        TabletList.Children.Clear();
        var peers = _svc.Link.Peers.ToDictionary(p => p.Id);
        // Rows start from the pins in their given order; connected peers that aren't pinned are
        // appended, and a pending request not yet listed goes to the front.
        var rows = _svc.Pins.All.Select(p => (Id: p.Fingerprint, Name: p.Name)).ToList();

        foreach (var p in peers.Values)
            if (rows.All(r => r.Id != p.Id)) rows.Add((p.Id, p.Name));
        if (_pair != null && rows.All(r => r.Id != _pair.Fingerprint))
            rows.Insert(0, (_pair.Fingerprint, _pair.DeviceName));

        // OrderByDescending is stable, so connected rows come first and each group keeps its
        // order; a pending request that isn't connected falls below the connected rows.
        foreach (var row in rows.OrderByDescending(r => peers.ContainsKey(r.Id)))
        {
            string status;
            string ledKey;
            var active = false;
            // Status precedence: a pending request, then the session's device, then connected,
            // then not connected. For example, a pinned tablet that is connected but not in a
            // session shows Status_Connected with the signal LED.
            if (_pair != null && _pair.Fingerprint == row.Id) { status = Localizer.Get("Status_Waiting"); ledKey = "WarnBrush"; active = true; }
            else if (snap != null && snap.PeerId == row.Id)
            {
                active = true;
                var via = Localizer.Get(snap.Transport == LinkTransport.Usb ? "Transport_Usb" : "Transport_Wifi");
                if (snap.Status == DisplayStatus.Starting) { status = Localizer.Get("Status_Starting"); ledKey = "WarnBrush"; }
                else if (snap.Mode == DisplayMode.Extend) { status = Localizer.Format("Status_Extending", via); ledKey = "SignalBrush"; }
                else if (snap.RequestedMode == DisplayMode.Extend && snap.Driver != "ok")
                { status = Localizer.Get("Status_MirrorUntilSetUp"); ledKey = "WarnBrush"; }
                else { status = Localizer.Format("Status_Mirroring", via); ledKey = "SignalBrush"; }
            }
            else if (peers.ContainsKey(row.Id)) { status = Localizer.Get("Status_Connected"); ledKey = "SignalBrush"; }
            else { status = Localizer.Get("Status_NotConnected"); ledKey = "LedOffBrush"; }

            var b = new Border { Style = (Style)FindResource("TabletRow") };
            if (active) b.BorderBrush = (Brush)FindResource("SignalBrush");

            var dock = new StackPanel { Orientation = Orientation.Horizontal };
            dock.Children.Add(new Ellipse
            {
                Width = 9, Height = 9, Fill = (Brush)FindResource(ledKey),
                VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(4, 0, 14, 0),
            });
            var text = new StackPanel();
            text.Children.Add(new TextBlock { Text = row.Name, Style = (Style)FindResource("Strong"), TextTrimming = TextTrimming.CharacterEllipsis });
            text.Children.Add(new TextBlock { Text = status, Style = (Style)FindResource("Muted") });
            dock.Children.Add(text);
            b.Child = dock;

            // Copied into a local so each menu's handler keeps its own row's id.
            var id = row.Id;
            var cm = new ContextMenu();
            var unpair = new MenuItem { Header = Localizer.Get("Menu_Unpair") };
            unpair.Click += (_, _) => _svc.Link.Unpair(id);
            var dump = new MenuItem { Header = Localizer.Get("Menu_CopyReport") };
            dump.Click += (_, _) =>
            {
                // Any failure while building or copying the report is ignored.
                try { Clipboard.SetText(_svc.BuildSupportReport()); } catch { }
            };
            cm.Items.Add(unpair);
            cm.Items.Add(dump);
            b.ContextMenu = cm;

            TabletList.Children.Add(b);
        }
    }

    private void RenderPair()
    {
        if (_pair == null) return;
        PairDevice.Text = _pair.DeviceName.ToUpperInvariant();
        PairBody.Text = Localizer.Get(_pairAllowed ? "Pair_AllowedHint" : "Pair_Body");
        PairAllow.IsEnabled = !_pairAllowed;
        PairDigits.Children.Clear();
        // Each code character gets its own cell; the fourth gets a wide left margin, so a
        // six-character code reads as two groups of three.
        for (var i = 0; i < _pair.Code.Length; i++)
        {
            var cell = new Border
            {
                Style = (Style)FindResource("Well"), Width = 44, Height = 58,
                Margin = new Thickness(i == 3 ? 22 : 3, 0, 3, 0),
                Child = new TextBlock
                {
                    Text = _pair.Code[i].ToString(), Style = (Style)FindResource("Readout"),
                    FontSize = 28, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
                },
            };
            PairDigits.Children.Add(cell);
        }
    }

    private void RenderQr()
    {
        // This guard matters because InviteChanged calls here even while the Add panel is hidden.
        if (!_showAdd) return;
        var invite = _svc.Link.CurrentInvite;
        using var gen = new QRCodeGenerator();
        // Error-correction level M, rendered at 8 pixels per module with fixed foreground and
        // background byte colors.
        using var data = gen.CreateQrCode(invite.Uri, QRCodeGenerator.ECCLevel.M);
        var png = new PngByteQRCode(data).GetGraphic(8, new byte[] { 16, 18, 20 }, new byte[] { 255, 255, 255 });
        var bmp = new System.Windows.Media.Imaging.BitmapImage();
        bmp.BeginInit();
        bmp.StreamSource = new MemoryStream(png);
        // OnLoad decodes the image during EndInit, so the bitmap doesn't depend on the stream
        // afterwards.
        bmp.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
        bmp.EndInit();
        QrImage.Source = bmp;
        AddPcName.Text = Localizer.Format("Add_PcName", _svc.Link.PcName);
    }

    private void RenderDriver()
    {
        // ToolMissing gets its own text and no install button; a message from an install attempt
        // overrides either default.
        DriverBody.Text = _driverMessage ?? Localizer.Get(_driver == DriverState.ToolMissing ? "Driver_Arm" : "Driver_Body");
        DriverInstall.Visibility = _driver == DriverState.ToolMissing ? Visibility.Collapsed : Visibility.Visible;
    }

    private void RenderLive(DisplaySnapshot s)
    {
        LiveName.Text = s.PeerName;
        var via = Localizer.Get(s.Transport == LinkTransport.Usb ? "Transport_Usb" : "Transport_Wifi");
        LiveStatus.Text = s.Status == DisplayStatus.Starting
            ? Localizer.Get("Status_Starting")
            : s.Mode == DisplayMode.Extend ? Localizer.Format("Status_Extending", via) : Localizer.Format("Status_Mirroring", via);
        LiveLed.Fill = (Brush)FindResource(s.Status == DisplayStatus.Running ? "SignalBrush" : "WarnBrush");

        // A zero or negative delay means no reading yet and shows a dash.
        DelayValue.Text = s.DelayMs > 0 ? s.DelayMs.ToString() : "–";
        // Lit segments drop by one per 10 ms of delay: 34 ms rounds to 3 and lights 7, and 120 ms
        // gives −2, which clamps to 1. A running session with no reading lights all 10; a session
        // that isn't running lights none.
        var n = s.Status != DisplayStatus.Running ? 0 : s.DelayMs <= 0 ? 10 : Math.Clamp(10 - (int)Math.Round(s.DelayMs / 10.0), 1, 10);
        var signal = (Brush)FindResource("SignalBrush");
        var off = (Brush)FindResource("LedOffBrush");
        var dark = App.Current.IsDark;
        for (var i = 0; i < 10; i++)
        {
            _leds[i].Background = i < n ? signal : off;
            // The glow appears only in the dark theme and only on lit segments; the others get
            // null, which drops any earlier glow.
            _leds[i].Effect = dark && i < n
                ? new System.Windows.Media.Effects.DropShadowEffect { Color = (Color)FindResource("SignalColor"), BlurRadius = 8, ShadowDepth = 0, Opacity = .55 }
                : null;
        }

        ModeExtend.IsChecked = s.Mode == DisplayMode.Extend;
        ModeMirror.IsChecked = s.Mode == DisplayMode.Mirror;
        // Extend can be chosen only once the driver is Ready or Installed.
        ModeExtend.IsEnabled = _driver is DriverState.Ready or DriverState.Installed;
        ResolutionText.Text = Localizer.Format("Live_ResolutionValue", s.Width, s.Height, s.Hz);
        foreach (RadioButton rb in ScaleGroup.Children)
        {
            // Tag holds the percent as text; scale can only be changed while extending.
            rb.IsChecked = int.Parse((string)rb.Tag) == s.ScalePercent;
            rb.IsEnabled = s.Mode == DisplayMode.Extend;
        }
        // The hint's precedence matches the status text: extending, then mirroring while waiting
        // for the driver, then plain mirroring.
        ArrangeHint.Text = Localizer.Get(
            s.Mode == DisplayMode.Extend ? "Live_ArrangementHint"
            : s.RequestedMode == DisplayMode.Extend && s.Driver != "ok" ? "Live_DriverNote"
            : "Live_ArrangementMirror");
        DrawArrangement(s);
    }

    private void OnArrangeSize(object sender, SizeChangedEventArgs e)
    {
        // The drawing is scaled to the canvas, so it is redone on every resize.
        if (_svc.Display.Snapshot is { } s) DrawArrangement(s);
    }

    private void DrawArrangement(DisplaySnapshot s)
    {
        ArrangeCanvas.Children.Clear();
        var cw = ArrangeCanvas.ActualWidth;
        var ch = ArrangeCanvas.ActualHeight;
        // Before layout the canvas is under 10 pixels; it stays empty until OnArrangeSize draws it
        // at its real size.
        if (cw < 10 || ch < 10) return;

        var prim = Monitors.Primary();
        // Falls back to 1920 by 1080 when no primary monitor is reported.
        double pcw = prim?.Bounds.Width ?? 1920;
        double pch = prim?.Bounds.Height ?? 1080;

        var extend = s.Mode == DisplayMode.Extend;
        double tw = s.Width, th = s.Height;
        // Side-by-side extend adds the widths and Below adds the heights; mirroring overlaps, so
        // only the larger size counts.
        double totalW = extend && s.Side != DisplaySide.Below ? pcw + tw : Math.Max(pcw, tw);
        double totalH = extend && s.Side == DisplaySide.Below ? pch + th : Math.Max(pch, th);
        // The scale leaves at least 40 and 30 pixels of margin. With a 440 by 330 canvas, PC 1920
        // by 1080 and tablet 1200 by 800 extended right, the total is 3120 by 1080. Scale is
        // min(400/3120, 300/1080) ≈ 0.128, so the PC box is about 246 by 138 and the tablet about
        // 154 by 103.
        var scale = Math.Min((cw - 40) / totalW, (ch - 30) / totalH);
        var scPw = pcw * scale;
        var scPh = pch * scale;
        var scTw = tw * scale;
        var scTh = th * scale;

        // The group is centered with a 6-pixel gap between the boxes; in the example, left = (440
        // − 406) / 2 = 17 and pcTop = (330 − 138) / 2 ≈ 96.
        double left = (cw - (extend && s.Side != DisplaySide.Below ? scPw + scTw + 6 : Math.Max(scPw, scTw))) / 2;
        double top = (ch - (extend && s.Side == DisplaySide.Below ? scPh + scTh + 6 : Math.Max(scPh, scTh))) / 2;
        var pcLeft = left + (extend && s.Side == DisplaySide.LeftOf ? scTw + 6 : 0);
        var pcTop = top + (extend && s.Side == DisplaySide.Below ? scTh + 6 : (Math.Max(scPh, scTh) - scPh) / 2);
        // For Below, the PC box is recentered horizontally, and pcTop sits under the tablet's
        // height plus the gap.
        if (extend && s.Side == DisplaySide.Below) pcLeft = (cw - scPw) / 2;

        // The drag works in canvas coordinates, so remember where the PC lands.
        _pcRect = new Rect(pcLeft, pcTop, scPw, scPh);

        var pcBox = new Border
        {
            Width = scPw, Height = scPh, CornerRadius = new CornerRadius(6),
            BorderThickness = new Thickness(2),
            BorderBrush = (Brush)FindResource("InkBrush"),
            Background = (Brush)FindResource("WellBrush"),
            Child = new TextBlock
            {
                Text = Localizer.Format("Live_PcLabel", Environment.MachineName),
                Style = (Style)FindResource("Strong"), FontSize = 12.5,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                TextAlignment = TextAlignment.Center,
            },
        };
        Canvas.SetLeft(pcBox, pcLeft);
        Canvas.SetTop(pcBox, pcTop);
        ArrangeCanvas.Children.Add(pcBox);

        // Mirroring draws only the PC box, so there is nothing to drag.
        if (!extend) return;

        // The tablet sits 6 pixels from the PC box: left of it, right of it (example tx ≈ 17 + 246
        // + 6 = 269), or centered above it for Below. Outside Below it is centered vertically on
        // the PC box.
        double tx = s.Side switch
        {
            DisplaySide.LeftOf => pcLeft - scTw - 6,
            DisplaySide.Below => (cw - scTw) / 2,
            _ => pcLeft + scPw + 6,
        };
        double ty = s.Side == DisplaySide.Below ? pcTop - scTh - 6 : pcTop + (scPh - scTh) / 2;

        var tabBox = new Border
        {
            Width = scTw, Height = scTh, CornerRadius = new CornerRadius(6),
            Background = (Brush)FindResource("SignalBrush"),
            Cursor = Cursors.SizeAll,
            Child = new TextBlock
            {
                Text = Localizer.Format("Live_TabletLabel", s.PeerName),
                Foreground = (Brush)FindResource("OnSignalBrush"),
                FontWeight = FontWeights.SemiBold,
                FontSize = 12, TextWrapping = TextWrapping.Wrap,
                TextAlignment = TextAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(4),
            },
        };
        _tabletBox = tabBox;
        Canvas.SetLeft(tabBox, tx);
        Canvas.SetTop(tabBox, ty);

        tabBox.MouseLeftButtonDown += (o, e) =>
        {
            _dragging = true;
            _dragStart = e.GetPosition(ArrangeCanvas);
            ((UIElement)o).CaptureMouse();
        };
        tabBox.MouseMove += (o, e) =>
        {
            if (!_dragging) return;
            var p = e.GetPosition(ArrangeCanvas);
            // The box follows the pointer from this draw's tx and ty plus the drag offset.
            Canvas.SetLeft(_tabletBox, tx + p.X - _dragStart.X);
            Canvas.SetTop(_tabletBox, ty + p.Y - _dragStart.Y);
        };
        tabBox.MouseLeftButtonUp += async (o, e) =>
        {
            if (!_dragging) return;
            _dragging = false;
            ((UIElement)o).ReleaseMouseCapture();
            var c = new Point(Canvas.GetLeft(_tabletBox) + scTw / 2, Canvas.GetTop(_tabletBox) + scTh / 2);
            var dx = c.X - (_pcRect.X + _pcRect.Width / 2);
            var dy = c.Y - (_pcRect.Y + _pcRect.Height / 2);
            // The side comes from the tablet center's offset to the PC center: upward and steep
            // enough (|dy| over 0.6 × |dx|) gives Below, otherwise the sign of dx picks left or
            // right. For example, dx 50 and dy −40 give Below, while dx −100 and dy −40 give
            // LeftOf.
            DisplaySide side = dy < 0 && Math.Abs(dy) > Math.Abs(dx) * 0.6 ? DisplaySide.Below
                : dx < 0 ? DisplaySide.LeftOf : DisplaySide.RightOf;
            await _svc.Display.SetSideFromPcAsync(side);
            // Refresh redraws, so the box snaps to the layout for the chosen side.
            Refresh();
        };
        ArrangeCanvas.Children.Add(tabBox);
    }
}
