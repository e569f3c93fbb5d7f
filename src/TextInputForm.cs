/*
 * A small borderless, topmost box placed at the given point for typing annotation text, with the
 * text shown in the given colour. Enter or the OK button stores the text in Value and closes with
 * OK. Esc or Cancel closes with Cancel and leaves Value empty. When the form is shown, the box
 * takes focus and selects all of its text, so typing replaces the initial text.
 */
using System.Drawing;
using System.Windows.Forms;

namespace SnapTool
{
    // 文本工具：在点击位置弹一个无边框的输入框
    internal class TextInputForm : Form
    {
        /// <summary>
        /// Stays "" unless the input is confirmed, so callers should check DialogResult before
        /// using it.
        /// </summary>
        public string Value = "";
        private TextBox box;

        public TextInputForm(Point at, string initial, Color color)
        {
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.Manual;
            TopMost = true;
            ShowInTaskbar = false;
            ClientSize = new Size(320, 78);
            BackColor = Color.White;
            Font = new Font("Microsoft YaHei", 10f);
            Location = at;

            Panel pnl = new Panel();
            pnl.Dock = DockStyle.Fill;
            pnl.BackColor = Color.White;
            pnl.Paint += delegate(object s, PaintEventArgs e) {
                using (Pen p = new Pen(Color.FromArgb(41, 182, 246), 2f))
                    e.Graphics.DrawRectangle(p, 1, 1, Width - 3, Height - 3);
            };
            Controls.Add(pnl);

            box = new TextBox();
            // A null initial string becomes empty text.
            box.Text = initial ?? "";
            box.Font = new Font("Microsoft YaHei", 11f);
            box.ForeColor = color;
            box.BorderStyle = BorderStyle.FixedSingle;
            box.Left = 10; box.Top = 10; box.Width = 300;
            box.KeyDown += delegate(object s, KeyEventArgs e) {
                if (e.KeyCode == Keys.Return)
                {
                    // SuppressKeyPress stops the keystroke from reaching the box after the form
                    // handles it.
                    e.SuppressKeyPress = true;
                    Value = box.Text;
                    DialogResult = DialogResult.OK; Close();
                }
                if (e.KeyCode == Keys.Escape)
                {
                    e.SuppressKeyPress = true;
                    DialogResult = DialogResult.Cancel; Close();
                }
            };
            Controls.Add(box);
            // Keeps the text box above the docked panel, which covers the whole client area.
            box.BringToFront();

            Button ok = new Button();
            ok.Text = "确定"; ok.Left = 168; ok.Top = 44; ok.Width = 66; ok.Height = 26;
            ok.Click += delegate { Value = box.Text; DialogResult = DialogResult.OK; Close(); };
            Controls.Add(ok);

            Button cancel = new Button();
            cancel.Text = "取消"; cancel.Left = 244; cancel.Top = 44; cancel.Width = 66; cancel.Height = 26;
            cancel.Click += delegate { DialogResult = DialogResult.Cancel; Close(); };
            Controls.Add(cancel);
            // 面板放到最底层，不遮住确定和取消
            pnl.SendToBack();

            // Focus can only be set once the form is visible, so it is done on Shown rather than
            // in the constructor.
            Shown += delegate { box.Focus(); box.SelectAll(); };
        }
    }
}
