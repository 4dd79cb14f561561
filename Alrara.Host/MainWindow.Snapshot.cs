/*
 * Writes a PNG of the window's content to the given file every two seconds, with no exit from the
 * loop. Each pass waits while the content isn't laid out yet, then renders the window background
 * and the content at device pixels. It overwrites the file each time; errors opening or writing
 * the file are logged and the loop carries on.
 */
using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Alrara.Host;

public partial class MainWindow
{
    public async Task SnapshotLoopAsync(string file)
    {
        await Task.Delay(2000);
        for (;;)
        {
            if (Content is not FrameworkElement root || root.ActualWidth < 1)
            {
                await Task.Delay(2000);
                continue;
            }

            var dpi = VisualTreeHelper.GetDpi(root);
            // Pixel size is layout size times the DPI scale, so content of 800 by 600 at a scale
            // of 1.5 gives a 1200 by 900 bitmap.
            var bmp = new RenderTargetBitmap((int)(root.ActualWidth * dpi.DpiScaleX), (int)(root.ActualHeight * dpi.DpiScaleY),
                dpi.PixelsPerInchX, dpi.PixelsPerInchY, PixelFormats.Pbgra32);
            var vis = new DrawingVisual();
            using (var dc = vis.RenderOpen())
            {
                // The background is drawn first so areas the content leaves transparent keep the
                // window's color in the image.
                dc.DrawRectangle(Background, null, new Rect(0, 0, root.ActualWidth, root.ActualHeight));
                dc.DrawRectangle(new VisualBrush(root) { Stretch = Stretch.None, AlignmentX = AlignmentX.Left, AlignmentY = AlignmentY.Top },
                    null, new Rect(0, 0, root.ActualWidth, root.ActualHeight));
            }
            bmp.Render(vis);
            var enc = new PngBitmapEncoder();
            enc.Frames.Add(BitmapFrame.Create(bmp));
            try
            {
                using var fs = File.Create(file);
                enc.Save(fs);
            }
            catch (Exception ex)
            {
                PhoneLink.Core.PhoneLinkLog.Error("snapshot", ex);
            }

            await Task.Delay(2000);
        }
    }
}
