/*
 * Shows a full-screen overlay over a frozen bitmap of the virtual screen. The user drags out a
 * selection, resizes it by its handles or moves it, and can burn shapes, text or mosaic into the
 * bitmap inside it. The mouse handlers update sel and the gesture flags, and OnPaint redraws from
 * them: the dimmed shot, the undimmed selection, a live shape preview, the border and the handles.
 * Strokes are committed into shot itself on mouse-up, so Result only has to crop shot to sel. The
 * toolbar's pin, copy and save buttons use that crop and then close the form, which disposes shot.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Windows.Forms;

namespace SnapTool
{
    // 截图遮罩：框选、拖手柄调整、标注，然后钉图 / 复制 / 保存
    internal class CaptureForm : Form
    {
        /// <summary>
        /// Owned by the form and disposed with it; annotations are drawn straight into it, and its
        /// pixel coordinates equal the form's client coordinates because both start at the virtual
        /// screen origin.
        /// </summary>
        private Bitmap shot;
        /// <summary>
        /// Current selection in client coordinates; a width or height of 0 means there is no
        /// selection.
        /// </summary>
        private Rectangle sel;
        private Tool tool = Tool.None;
        private Edge edge;
        /// <summary>
        /// Set on mouse-down and all cleared on mouse-up: moving drags the whole selection and
        /// drawing previews the current tool; when neither is set, either the handle in edge is
        /// resized or a new selection is spanned.
        /// </summary>
        private bool down, moving, drawing;
        /// <summary>
        /// start is the mouse-down point and last the latest move point; DrawShape spans between
        /// them.
        /// </summary>
        private Point start, last;
        /// <summary>
        /// Snapshot of sel at mouse-down, so moves and resizes are computed from the gesture's
        /// origin instead of piling up step by step.
        /// </summary>
        private Rectangle orig;
        /// <summary>
        /// Freehand points, restarted on every mouse-down.
        /// </summary>
        private List<Point> pts = new List<Point>();
        private Panel bar = new Panel();

        /// <summary>
        /// The virtual screen covers all monitors and may start at negative coordinates; copying it
        /// to (0,0) makes bitmap pixel (0,0) match the overlay's top-left corner.
        /// </summary>
        public static Bitmap Grab()
        {
            Rectangle r = SystemInformation.VirtualScreen;
            Bitmap bmp = new Bitmap(r.Width, r.Height);
            using (Graphics g = Graphics.FromImage(bmp))
                g.CopyFromScreen(r.Location, Point.Empty, r.Size);
            return bmp;
        }

        public CaptureForm(Bitmap grab)
        {
            shot = grab;
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.Manual;
            TopMost = true;
            ShowInTaskbar = false;
            DoubleBuffered = true;
            // Covering exactly the captured area lets client points index shot directly.
            Bounds = SystemInformation.VirtualScreen;
            Cursor = Cursors.Cross;

            bar.Height = 30;
            bar.BackColor = Color.White;
            bar.Visible = false;
            bar.Cursor = Cursors.Default;
            string[] names = { "矩形", "椭圆", "箭头", "画笔", "文字", "马赛克" };
            for (int i = 0; i < names.Length; i++)
            {
                // Buttons map to Tool values 1 upward, in the order of names.
                Tool t = (Tool)(i + 1);
                AddButton(names[i]).Click += delegate {
                    // 再点一次同一个工具则取消
                    tool = tool == t ? Tool.None : t;
                    // The tool buttons are the first controls added to bar, so Controls[k] is tool
                    // button k; adding any control to bar before them would break this
                    // highlighting.
                    for (int k = 0; k < names.Length; k++)
                        bar.Controls[k].BackColor = tool == (Tool)(k + 1) ? Color.FromArgb(179, 229, 252) : Color.White;
                };
            }
            AddButton("钉图").Click += delegate {
                if (!HasSel) return;
                // 边框占一像素，左上各退一像素让图留在原处
                PinForm pin = new PinForm(Result(), new Point(Left + sel.X - 1, Top + sel.Y - 1));
                Close();
                pin.Show();
            };
            AddButton("复制").Click += delegate {
                if (!HasSel) return;
                try { Clipboard.SetImage(Result()); Toast.Show("已复制"); } catch { }
                Close();
            };
            AddButton("保存").Click += delegate {
                if (!HasSel) return;
                // The file name carries the local time down to the second.
                string path = Path.Combine(Program.SaveDir, "snap-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".png");
                try
                {
                    // The clone is disposed after writing; on failure the message box is shown and
                    // the overlay stays open.
                    using (Bitmap r = Result()) Program.SaveTo(path, r);
                    Toast.Show("已保存 " + Path.GetFileName(path));
                    Close();
                }
                catch (Exception ex) { MessageBox.Show("保存失败：" + ex.Message); }
            };
            AddButton("取消").Click += delegate { Close(); };
            Controls.Add(bar);
        }

        private Button AddButton(string text)
        {
            Button b = new Button();
            // Each button is 56 wide in a 58-pixel slot, e.g. the tenth starts at 9*58+2=524 and
            // bar grows to 582 wide.
            b.Text = text; b.Left = bar.Controls.Count * 58 + 2; b.Top = 2; b.Width = 56; b.Height = 26;
            b.BackColor = Color.White;
            bar.Controls.Add(b);
            bar.Width = b.Right + 2;
            return b;
        }

        private bool HasSel
        {
            // A click without a drag spans a zero-size rectangle, so the action buttons then do
            // nothing.
            get { return sel.Width > 0 && sel.Height > 0; }
        }

        private Bitmap Result()
        {
            // Cropped copy of the annotated capture; the caller owns it.
            return shot.Clone(sel, shot.PixelFormat);
        }

        private static Rectangle Span(Point a, Point b)
        {
            // Normalizes two corners given in any drag direction, e.g. (50,40) and (10,20) give
            // (10,20) with size 40x20.
            return Rectangle.FromLTRB(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y), Math.Max(a.X, b.X), Math.Max(a.Y, b.Y));
        }

        // 手柄位置由方位名决定：含 W/E 取左右边，含 N/S 取上下边，否则取中点
        private Point HandlePoint(Edge h)
        {
            string n = h.ToString();
            int x = n.Contains("W") ? sel.Left : n.Contains("E") ? sel.Right : sel.Left + sel.Width / 2;
            int y = n.Contains("N") ? sel.Top : n.Contains("S") ? sel.Bottom : sel.Top + sel.Height / 2;
            return new Point(x, y);
        }

        private Edge HitHandle(Point p)
        {
            if (!HasSel) return Edge.None;
            // Walks the Edge values from NW to W in enum order and returns the first whose point
            // lies within 4 px on both axes, a 9x9 zone.
            for (Edge h = Edge.NW; h <= Edge.W; h++)
            {
                Point c = HandlePoint(h);
                if (Math.Abs(p.X - c.X) <= 4 && Math.Abs(p.Y - c.Y) <= 4) return h;
            }
            return Edge.None;
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            if (e.Button != MouseButtons.Left) return;
            start = last = e.Location;
            orig = sel;
            // A handle hit wins over an inside click, so a press on a handle resizes rather than
            // moves.
            edge = HitHandle(e.Location);
            bool inside = edge == Edge.None && sel.Contains(e.Location);
            // Text is placed with one click through a modal dialog, so no drag state is started.
            if (inside && tool == Tool.Text)
            {
                AddText(e.Location);
                return;
            }
            down = true;
            // Outside the selection and off every handle, both flags stay false and the drag spans
            // a new selection.
            moving = inside && tool == Tool.None;
            drawing = inside && tool != Tool.None;
            pts.Clear();
            pts.Add(e.Location);
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (!down) return;
            last = e.Location;
            Rectangle screen = new Rectangle(Point.Empty, shot.Size);
            if (drawing)
                pts.Add(last);
            else if (moving)
            {
                // Keeps the moved box whole on the shot, e.g. orig (10,20) 290x70 on a 300-wide
                // shot can reach x 10 at most.
                int x = Math.Max(0, Math.Min(orig.X + last.X - start.X, screen.Width - orig.Width));
                int y = Math.Max(0, Math.Min(orig.Y + last.Y - start.Y, screen.Height - orig.Height));
                sel = new Rectangle(x, y, orig.Width, orig.Height);
            }
            else if (edge != Edge.None)
            {
                // 角手柄动两条边，边手柄动一条边
                string n = edge.ToString();
                // Only the sides named by the handle follow the mouse; Span re-normalizes, so
                // dragging a side past its opposite flips the box instead of giving a negative
                // size, and Intersect trims it to the shot.
                Point a = new Point(n.Contains("W") ? last.X : orig.Left, n.Contains("N") ? last.Y : orig.Top);
                Point b = new Point(n.Contains("E") ? last.X : orig.Right, n.Contains("S") ? last.Y : orig.Bottom);
                sel = Rectangle.Intersect(Span(a, b), screen);
            }
            else
                sel = Rectangle.Intersect(Span(start, last), screen);
            // The bar follows the selection on every move.
            PlaceBar();
            Invalidate();
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            // Only here is the shape written into shot; while dragging, OnPaint drew it to the
            // screen alone.
            if (drawing)
                using (Graphics g = Ink())
                    DrawShape(g);
            // Clears all three flags, also after a press that took the text path.
            down = moving = drawing = false;
            PlaceBar();
            Invalidate();
        }

        // 在截图上作画，限制在选区内
        private Graphics Ink()
        {
            // The caller disposes it; the clip cuts any stroke dragged beyond the selection.
            Graphics g = Graphics.FromImage(shot);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.SetClip(sel);
            return g;
        }

        private void AddText(Point p)
        {
            // The click point plus Left and Top places the dialog at the click's screen position.
            using (TextInputForm f = new TextInputForm(new Point(Left + p.X, Top + p.Y), "", Color.Red))
            {
                // Cancel or empty text leaves shot untouched.
                if (f.ShowDialog(this) != DialogResult.OK || f.Value == "") return;
                using (Graphics g = Ink())
                using (Font font = new Font("Microsoft YaHei", 14f))
                    g.DrawString(f.Value, font, Brushes.Red, p);
            }
            Invalidate();
        }

        private void DrawShape(Graphics g)
        {
            // The same method serves the live preview and the final commit, both spanning start to
            // last.
            Rectangle r = Span(start, last);
            using (Pen p = new Pen(Color.Red, 3f))
            {
                if (tool == Tool.Rect) g.DrawRectangle(p, r);
                if (tool == Tool.Ellipse) g.DrawEllipse(p, r);
                if (tool == Tool.Arrow)
                {
                    p.CustomEndCap = new AdjustableArrowCap(4, 4);
                    g.DrawLine(p, start, last);
                }
                if (tool == Tool.Pen && pts.Count > 1) g.DrawLines(p, pts.ToArray());
            }
            // Mosaic only touches the part of the dragged box that lies inside the selection.
            if (tool != Tool.Mosaic) return;
            // 每 10 像素一块，取块中心的颜色
            r.Intersect(sel);
            for (int y = r.Top; y < r.Bottom; y += 10)
                for (int x = r.Left; x < r.Right; x += 10)
                {
                    // Blocks at the right and bottom shrink to fit; e.g. a box 100..140 by 60..100
                    // gives blocks starting at x 100, 110, 120 and 130, the first filled with the
                    // color at (105,65).
                    int w = Math.Min(10, r.Right - x), h = Math.Min(10, r.Bottom - y);
                    // Samples shot as it is now, including earlier annotations.
                    using (SolidBrush b = new SolidBrush(shot.GetPixel(x + w / 2, y + h / 2)))
                        g.FillRectangle(b, x, y, w, h);
                }
        }

        private void PlaceBar()
        {
            bar.Visible = HasSel;
            // 默认在选区下方，下面放不下放上方，都放不下放选区内
            int y = sel.Bottom + 4;
            if (y + bar.Height > shot.Height) y = sel.Top - bar.Height - 4;
            if (y < 0) y = sel.Bottom - bar.Height - 4;
            // Right-aligns the bar with the selection, held between 0 and the shot's right edge.
            bar.Location = new Point(Math.Max(0, Math.Min(sel.Right - bar.Width, shot.Width - bar.Width)), y);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            // Dims the whole capture, then repaints the selection area undimmed from the same
            // bitmap.
            g.DrawImage(shot, 0, 0);
            using (SolidBrush dim = new SolidBrush(Color.FromArgb(120, 0, 0, 0)))
                g.FillRectangle(dim, 0, 0, shot.Width, shot.Height);
            if (!HasSel) return;
            g.DrawImage(shot, sel, sel, GraphicsUnit.Pixel);
            // The live preview uses the same clip as Ink, so it matches what mouse-up commits.
            if (drawing)
            {
                g.SetClip(sel);
                DrawShape(g);
                g.ResetClip();
            }
            using (Pen p = new Pen(Color.FromArgb(41, 182, 246)))
                g.DrawRectangle(p, sel.X, sel.Y, sel.Width - 1, sel.Height - 1);
            // Handles are 6x6 squares centered on each point, smaller than the 9x9 hit zone.
            for (Edge h = Edge.NW; h <= Edge.W; h++)
            {
                Point c = HandlePoint(h);
                g.FillRectangle(Brushes.White, c.X - 3, c.Y - 3, 6, 6);
            }
        }

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // Handled here so Escape closes the overlay whichever child control has focus.
            if (keyData == Keys.Escape) { Close(); return true; }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        protected override void Dispose(bool disposing)
        {
            // Every action that needs the image clones it before closing.
            if (disposing) shot.Dispose();
            base.Dispose(disposing);
        }
    }
}
