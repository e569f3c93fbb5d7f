/*
 * Shows a captured bitmap in a borderless, topmost window with a one-pixel grey frame around it. A
 * left-button press records where the form was grabbed, and later mouse moves reposition it from
 * the screen cursor. The context menu and Ctrl+C copy the image to the clipboard. "Save as" writes
 * it through Program.SaveTo. A double-click or Esc closes the window. The form owns the bitmap and
 * disposes it along with itself.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace SnapTool
{
    // 贴图：把一张截图钉在屏幕上方，拖动移动，右键菜单
    internal class PinForm : Form
    {
        private Bitmap img;
        private bool dragging;
        private Point off;

        [DllImport("user32.dll")]
        private static extern bool SetWindowPos(IntPtr h, IntPtr after, int x, int y, int cx, int cy, uint flags);

        public PinForm(Bitmap bmp, Point at)
        {
            img = bmp;
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.Manual;
            TopMost = true;
            ShowInTaskbar = false;
            DoubleBuffered = true;
            BackColor = Color.FromArgb(30, 30, 30);
            // Two extra pixels leave a one-pixel frame on each side, because the image is drawn at
            // (1,1). For example, a 200x100 bitmap gives a 202x102 window.
            Size = new Size(bmp.Width + 2, bmp.Height + 2);
            Location = at;
            Cursor = Cursors.SizeAll;

            ContextMenuStrip cms = new ContextMenuStrip();
            cms.Items.Add("复制").Click += delegate {
                // Clipboard failures are swallowed silently, and the toast appears only when the
                // copy succeeds.
                try { Clipboard.SetImage(img); Toast.Show("已复制"); } catch { }
            };
            cms.Items.Add("另存为…").Click += delegate { SaveAs(); };
            cms.Items.Add(new ToolStripSeparator());
            cms.Items.Add("关闭").Click += delegate { Close(); };
            ContextMenuStrip = cms;

            ToolTip tip = new ToolTip();
            tip.SetToolTip(this, "拖动移动\u3000右键菜单\u3000双击/Esc 关闭");
            Disposed += delegate { tip.Dispose(); };
        }

        private void SaveAs()
        {
            using (SaveFileDialog sfd = new SaveFileDialog())
            {
                sfd.Title = "保存贴图";
                sfd.Filter = "PNG 图片|*.png|JPEG 图片|*.jpg";
                sfd.DefaultExt = "png";
                // Starts in the last-used folder, or in the configured save folder when LastDir is
                // null or empty.
                sfd.InitialDirectory = string.IsNullOrEmpty(Program.LastDir) ? Program.SaveDir : Program.LastDir;
                sfd.FileName = "pin-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".png";
                if (sfd.ShowDialog() == DialogResult.OK)
                {
                    // Errors from writing the file are reported in a message box instead of
                    // propagating out of the menu click.
                    try { Program.SaveTo(sfd.FileName, img); Toast.Show("已保存 " + System.IO.Path.GetFileName(sfd.FileName)); }
                    catch (Exception ex) { MessageBox.Show("保存失败：" + ex.Message); }
                }
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            e.Graphics.DrawImage(img, 1, 1);
            using (Pen p = new Pen(Color.FromArgb(180, 180, 180)))
                e.Graphics.DrawRectangle(p, 0, 0, Width - 1, Height - 1);
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            // off holds the grab point in client coordinates, so the form keeps the same pixel
            // under the cursor while dragging.
            if (e.Button == MouseButtons.Left) { dragging = true; off = e.Location; }
            base.OnMouseDown(e);
        }
        protected override void OnMouseMove(MouseEventArgs e)
        {
            if (dragging)
                Location = new Point(Cursor.Position.X - off.X, Cursor.Position.Y - off.Y);
            base.OnMouseMove(e);
        }
        protected override void OnMouseUp(MouseEventArgs e) { dragging = false; base.OnMouseUp(e); }
        protected override void OnDoubleClick(EventArgs e) { Close(); base.OnDoubleClick(e); }

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            if (keyData == Keys.Escape) { Close(); return true; }
            if (keyData == (Keys.Control | Keys.C))
            {
                try { Clipboard.SetImage(img); Toast.Show("已复制"); } catch { }
                return true;
            }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        protected override void Dispose(bool disposing)
        {
            // Disposing the form disposes the bitmap, so the caller must not dispose it or use it
            // after the pin closes.
            if (disposing && img != null) img.Dispose();
            base.Dispose(disposing);
        }
    }
}
