/*
 * A small always-on-top square that starts a capture on a left click, can be dragged anywhere, and
 * carries the context menu with capture, settings and exit. The mouse handlers tell a click from a
 * drag with a 3-pixel threshold, and StartCapture hides the button before grabbing the screen so
 * it stays out of the picture. Settings accepted in the dialog go into Program's static fields,
 * are saved, and are applied to this window.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace SnapTool
{
    // 悬浮按钮：单击截图，拖动移动，右键菜单
    internal class FloatButton : Form
    {
        /// <summary>
        /// dragging means the left button is held; moved means the threshold was passed during this
        /// press, after which small moves keep dragging.
        /// </summary>
        private bool dragging, moved;
        /// <summary>
        /// off is the grab point inside the button, down the cursor's screen position at the press.
        /// </summary>
        private Point off, down;

        public FloatButton()
        {
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.Manual;
            TopMost = true;
            ShowInTaskbar = false;
            DoubleBuffered = true;
            BackColor = Color.FromArgb(41, 182, 246);
            Size = new Size(48, 48);
            Rectangle wa = Screen.PrimaryScreen.WorkingArea;
            // Starts 16 px in from the right edge of the primary working area, a third of the way
            // down.
            Location = new Point(wa.Right - Width - 16, wa.Top + wa.Height / 3);

            ContextMenuStrip cms = new ContextMenuStrip();
            cms.Items.Add("截图").Click += delegate { StartCapture(); };
            cms.Items.Add("设置…").Click += delegate { ShowSettings(); };
            cms.Items.Add(new ToolStripSeparator());
            cms.Items.Add("退出").Click += delegate { Application.Exit(); };
            ContextMenuStrip = cms;
        }

        // 截图前隐藏自己，关闭遮罩后按设置再显示
        private void StartCapture()
        {
            Hide();
            // DoEvents and a short sleep give the screen time to repaint without the button before
            // Grab copies it.
            Application.DoEvents();
            System.Threading.Thread.Sleep(150);
            CaptureForm cf = new CaptureForm(CaptureForm.Grab());
            // Reappears after the overlay closes only when the button is enabled in the settings.
            cf.FormClosed += delegate { if (Program.ShowFloat) Show(); };
            cf.Show();
        }

        private void ShowSettings()
        {
            using (SettingsForm f = new SettingsForm(this))
            {
                // Cancel or closing the dialog leaves the settings and this window unchanged.
                if (f.ShowDialog() != DialogResult.OK) return;
                Program.OpacityPct = f.OpacityPct;
                Program.ShowFloat = f.ShowFloat;
                Program.SaveConfig();
                Opacity = Program.OpacityPct / 100.0;
                Visible = Program.ShowFloat;
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            using (Font f = new Font("Microsoft YaHei", 10f, FontStyle.Bold))
            using (StringFormat sf = new StringFormat())
            {
                sf.Alignment = StringAlignment.Center;
                sf.LineAlignment = StringAlignment.Center;
                e.Graphics.DrawString("截图", f, Brushes.White, ClientRectangle, sf);
            }
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left) { dragging = true; moved = false; off = e.Location; down = Cursor.Position; }
            base.OnMouseDown(e);
        }
        protected override void OnMouseMove(MouseEventArgs e)
        {
            // A Manhattan distance over 3 px starts the drag; subtracting off keeps the grab point
            // under the cursor.
            if (dragging && (moved || Math.Abs(Cursor.Position.X - down.X) + Math.Abs(Cursor.Position.Y - down.Y) > 3))
            {
                moved = true;
                Location = new Point(Cursor.Position.X - off.X, Cursor.Position.Y - off.Y);
            }
            base.OnMouseMove(e);
        }
        protected override void OnMouseUp(MouseEventArgs e)
        {
            // A press released before passing the threshold counts as a click; this is read before
            // dragging is reset.
            bool click = dragging && !moved;
            dragging = false;
            base.OnMouseUp(e);
            if (click) StartCapture();
        }
    }
}
