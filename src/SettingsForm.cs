/*
 * A modal dialog for the floating button's opacity and visibility that previews every change live
 * on the FloatButton passed in. The original Program values are captured first, and the preview is
 * put back to them on Cancel or on any close that is not OK. The public OpacityPct and ShowFloat
 * fields receive the chosen values only when OK is pressed, so the caller should read them after
 * DialogResult.OK. Changing the save folder is applied and written with Program.SaveConfig
 * immediately, whatever the dialog's result. Rows are laid out top to bottom with a running y
 * offset.
 */
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;

namespace SnapTool
{
    // “设置”窗体：透明度 / 是否悬浮显示（实时预览）
    internal class SettingsForm : Form
    {
        private FloatButton preview;

        /// <summary>
        /// These stay at their defaults unless OK is clicked, so after a cancel they do not reflect
        /// Program's current settings.
        /// </summary>
        public int OpacityPct = 95;
        public bool ShowFloat = true;

        public SettingsForm(FloatButton btn)
        {
            preview = btn;
            Text = "allerex · 设置";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            MaximizeBox = false;
            MinimizeBox = false;
            ClientSize = new Size(420, 300);
            BackColor = Color.FromArgb(250, 250, 250);
            Font = new Font("Microsoft YaHei", 9.5f);

            // Snapshot taken before any preview change, used by both restore paths below.
            int origOpacity = Program.OpacityPct;
            bool origShow = Program.ShowFloat;
            int y = 18;

            Label l1 = new Label(); l1.Text = "悬浮按钮";
            l1.Font = new Font("Microsoft YaHei", 10.5f, FontStyle.Bold);
            l1.Left = 20; l1.Top = y; l1.Width = 200;
            Controls.Add(l1); y += 30;

            Label l2 = new Label(); l2.Text = "透明度";
            l2.Left = 20; l2.Top = y + 4; l2.Width = 60;
            Controls.Add(l2);

            TrackBar tb = new TrackBar();
            tb.Minimum = 10; tb.Maximum = 100; tb.TickFrequency = 10;
            // Program.OpacityPct must already lie within 10..100, because setting a TrackBar value
            // outside Minimum..Maximum throws.
            tb.Value = Program.OpacityPct;
            tb.Left = 84; tb.Top = y; tb.Width = 220;
            Controls.Add(tb);

            Label lbVal = new Label();
            lbVal.Text = tb.Value + "%";
            lbVal.Left = 312; lbVal.Top = y + 4; lbVal.Width = 60;
            Controls.Add(lbVal);

            // The slider value is a percent and is converted to a fraction, for example 40 becomes
            // 0.4. Moving the slider also shows a hidden button, even when the checkbox is
            // unchecked.
            tb.ValueChanged += delegate {
                lbVal.Text = tb.Value + "%";
                if (preview != null)
                {
                    preview.Opacity = tb.Value / 100.0;
                    if (!preview.Visible) preview.Show();
                }
            };
            y += 54;

            CheckBox cb = new CheckBox();
            cb.Text = "在桌面上显示这个悬浮按钮";
            cb.Checked = Program.ShowFloat;
            cb.Left = 20; cb.Top = y; cb.Width = 320;
            Controls.Add(cb);

            // Toggling the checkbox shows or hides the button at once, as a preview only;
            // Program.ShowFloat is not changed here.
            cb.CheckedChanged += delegate {
                if (preview != null)
                {
                    if (cb.Checked) preview.Show(); else preview.Hide();
                }
            };
            y += 38;

            // 截图保存位置
            Label lDir = new Label(); lDir.Text = "截图保存到";
            lDir.Left = 20; lDir.Top = y; lDir.Width = 80;
            Controls.Add(lDir);
            TextBox tbDir = new TextBox();
            tbDir.Text = Program.SaveDir;
            tbDir.Left = 104; tbDir.Top = y - 2; tbDir.Width = 210;
            tbDir.ReadOnly = true;
            Controls.Add(tbDir);
            Button btnDir = new Button();
            btnDir.Text = "改…"; btnDir.Left = 322; btnDir.Top = y - 4;
            btnDir.Width = 60; btnDir.Height = 26;
            // The new folder is saved immediately, and neither Cancel nor closing the window
            // undoes it.
            btnDir.Click += delegate {
                using (FolderBrowserDialog dlg = new FolderBrowserDialog())
                {
                    dlg.Description = "选一个保存截图的文件夹";
                    dlg.SelectedPath = Program.SaveDir;
                    if (dlg.ShowDialog() == DialogResult.OK)
                    {
                        Program.SaveDir = dlg.SelectedPath;
                        Program.SaveConfig();
                        tbDir.Text = Program.SaveDir;
                    }
                }
            };
            Controls.Add(btnDir);
            y += 44;

            Button about = new Button();
            about.Text = "关于我们（snaptool.example）";
            about.Left = 20; about.Top = y; about.Width = 190; about.Height = 30;
            about.Click += delegate { try { Process.Start("http://snaptool.example"); } catch { } };
            Controls.Add(about);

            Button ok = new Button();
            ok.Text = "确定"; ok.Left = 232; ok.Top = y; ok.Width = 74; ok.Height = 30;
            // Copies the control values into the public fields before closing with OK. The caller
            // applies them; nothing here writes them back to Program.
            ok.Click += delegate {
                OpacityPct = tb.Value;
                ShowFloat = cb.Checked;
                DialogResult = DialogResult.OK;
                Close();
            };
            Controls.Add(ok);

            Button cancel = new Button();
            cancel.Text = "取消"; cancel.Left = 312; cancel.Top = y; cancel.Width = 74; cancel.Height = 30;
            // Puts the button back to the snapshot values and closes with Cancel.
            cancel.Click += delegate {
                // 还原预览
                if (preview != null)
                {
                    preview.Opacity = origOpacity / 100.0;
                    if (origShow) preview.Show(); else preview.Hide();
                }
                DialogResult = DialogResult.Cancel;
                Close();
            };
            Controls.Add(cancel);

            // 标题栏关闭也还原预览
            FormClosing += delegate {
                // Covers the title-bar close and any other exit without OK. After Cancel the
                // restore simply runs a second time with the same values.
                if (DialogResult != DialogResult.OK && preview != null)
                {
                    preview.Opacity = origOpacity / 100.0;
                    if (origShow) preview.Show(); else preview.Hide();
                }
            };

            // Enter clicks OK, and Esc clicks Cancel, so the Cancel handler's restore runs.
            AcceptButton = ok;
            CancelButton = cancel;
        }
    }
}
