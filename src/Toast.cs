/*
 * Shows a short message in a small borderless window near the bottom-right of the virtual screen
 * and closes it after 1.6 seconds. Before a new toast opens, Show closes any existing toast
 * tracked in the static current field, so only one is visible at a time. Any exception inside Show
 * is swallowed.
 */
using System.Drawing;
using System.Windows.Forms;

namespace SnapTool
{
    // 屏幕右下方短暂提示
    internal class Toast : Form
    {
        private static Toast current;
        private string msg;

        public static void Show(string text)
        {
            try
            {
                if (current != null) { current.Close(); current = null; }
                Toast t = new Toast(text);
                current = t;
                t.Show();
                Timer tm = new Timer();
                tm.Interval = 1600;
                tm.Tick += delegate {
                    tm.Stop();
                    t.Close();
                    // Clears current only if no newer toast has replaced this one meanwhile.
                    if (current == t) current = null;
                };
                tm.Start();
            }
            catch { }
        }

        private Toast(string text)
        {
            msg = text;
            FormBorderStyle = FormBorderStyle.None;
            TopMost = true;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.Manual;
            Size = new Size(300, 50);
            Rectangle r = SystemInformation.VirtualScreen;
            // VirtualScreen spans all monitors. On a single 1920x1080 screen the toast lands at
            // (1590, 850): 1920-300-30 across and 1080-50-180 down.
            Location = new Point(r.Right - Width - 30, r.Bottom - Height - 180);
            BackColor = Color.FromArgb(22, 22, 22);
            Opacity = 0.94;
            DoubleBuffered = true;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            using (Font f = new Font("Microsoft YaHei", 9.5f))
            using (SolidBrush b = new SolidBrush(Color.White))
                e.Graphics.DrawString(msg, f, b, 14, 15);
        }
    }
}
