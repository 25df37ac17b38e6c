using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;

namespace DralaVik
{
    /// <summary>Draws the tray icon in code: a blue rounded square with a white "D".</summary>
    static class IconFactory
    {
        public static Icon CreateTrayIcon()
        {
            using (var bmp = new Bitmap(32, 32))
            {
                using (var g = Graphics.FromImage(bmp))
                using (var path = new GraphicsPath())
                using (var fill = new SolidBrush(Color.FromArgb(0x1E, 0x6F, 0xD9)))
                using (var font = new Font("Segoe UI", 17f, FontStyle.Bold, GraphicsUnit.Pixel))
                using (var format = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
                {
                    g.SmoothingMode = SmoothingMode.AntiAlias;
                    g.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
                    g.Clear(Color.Transparent);
                    const int r = 8;
                    path.AddArc(1, 1, r * 2, r * 2, 180, 90);
                    path.AddArc(31 - r * 2, 1, r * 2, r * 2, 270, 90);
                    path.AddArc(31 - r * 2, 31 - r * 2, r * 2, r * 2, 0, 90);
                    path.AddArc(1, 31 - r * 2, r * 2, r * 2, 90, 90);
                    path.CloseFigure();
                    g.FillPath(fill, path);
                    g.DrawString("D", font, Brushes.White, new RectangleF(0, 1, 32, 32), format);
                }
                // The icon lives as long as the tray, so its handle is never released.
                return Icon.FromHandle(bmp.GetHicon());
            }
        }
    }
}
