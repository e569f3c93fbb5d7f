/*
 * Drives the real forms in-process to check settings, config parsing, saving, and the overlay's
 * selection and drawing. Each test gets its own temp folder through the constructor, but Program's
 * statics are shared, which is why parallel runs are disabled. Modal dialogs are handled by a
 * polling timer armed before the call that opens them, and mouse input is fed by invoking the
 * protected handlers through reflection.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SnapTool.Tests
{
    public class SnapToolTests
    {
        /// <summary>
        /// New for each test, since xUnit constructs the class once per test.
        /// </summary>
        private readonly string dir = Path.Combine(Path.GetTempPath(), "snaptool-" + Guid.NewGuid().ToString("N"));

        public SnapToolTests()
        {
            // 配置和保存都指向测试自己的目录
            Program.ConfigPath = Path.Combine(dir, "config.txt");
            Program.SaveDir = dir;
            Program.OpacityPct = 95;
            Program.ShowFloat = true;
        }

        // 模态对话框出现后再操作它
        private static void WhenShown<T>(Action<T> act) where T : Form
        {
            // Timer ticks run on the UI thread inside the dialog's modal loop, so act runs while
            // ShowDialog blocks the test.
            Timer t = new Timer();
            t.Interval = 100;
            t.Tick += delegate {
                T f = Application.OpenForms.OfType<T>().FirstOrDefault(x => x.Visible);
                if (f == null) return;
                t.Stop();
                act(f);
            };
            t.Start();
        }

        private static void Click(Control c, string text)
        {
            // Searches children and their children, which reaches the toolbar buttons inside the
            // overlay's panel; First throws if nothing matches.
            Control b = c.Controls.Cast<Control>().SelectMany(x => x.Controls.Cast<Control>().Concat(new[] { x })).First(x => x.Text == text);
            ((Button)b).PerformClick();
        }

        private static void Mouse(Form f, string name, int x, int y)
        {
            // Calls Control's protected handler of that name directly, always with the left
            // button.
            typeof(Control).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(f, new object[] { new MouseEventArgs(MouseButtons.Left, 1, x, y, 0) });
        }

        private static void Drag(Form f, int x1, int y1, int x2, int y2)
        {
            // A single move, so the gesture jumps straight to the end point.
            Mouse(f, "OnMouseDown", x1, y1);
            Mouse(f, "OnMouseMove", x2, y2);
            Mouse(f, "OnMouseUp", x2, y2);
        }

        // 每个像素的颜色由坐标决定
        private static Color At(int x, int y)
        {
            // Colors repeat every 256 px, so in the 300-wide image x and x+256 share a red value.
            return Color.FromArgb(255, x % 256, y % 256, 0);
        }

        private static CaptureForm Overlay()
        {
            Bitmap bmp = new Bitmap(300, 200);
            for (int y = 0; y < 200; y++)
                for (int x = 0; x < 300; x++)
                    bmp.SetPixel(x, y, At(x, y));
            // The overlay shows this 300x200 bitmap, so clamping works against 300x200 even though
            // the form covers the real virtual screen.
            CaptureForm f = new CaptureForm(bmp);
            f.Show();
            return f;
        }

        private Bitmap Save(CaptureForm f)
        {
            // A fresh folder makes Single find exactly the one saved file.
            Program.SaveDir = Path.Combine(dir, Guid.NewGuid().ToString("N"));
            Click(f, "保存");
            Assert.True(f.IsDisposed);
            string file = Directory.GetFiles(Program.SaveDir, "snap-*.png").Single();
            // 0x89 is the first byte of the PNG signature.
            Assert.Equal(0x89, File.ReadAllBytes(file)[0]);
            return new Bitmap(file);
        }

        [Fact]
        public void SettingsOkReachesProgramButtonAndConfig()
        {
            using (FloatButton btn = new FloatButton())
            {
                btn.Show();
                WhenShown<SettingsForm>(f => {
                    f.Controls.OfType<TrackBar>().First().Value = 50;
                    f.Controls.OfType<CheckBox>().First().Checked = false;
                    Click(f, "确定");
                });
                // Items[1] is the settings entry; PerformClick blocks in ShowDialog until the
                // timer presses OK.
                btn.ContextMenuStrip.Items[1].PerformClick();
                Assert.Equal(0.5, btn.Opacity, 2);
                Assert.False(btn.Visible);
                Assert.Contains("OpacityPct=50", File.ReadAllText(Program.ConfigPath));
                // Resetting the statics before reloading shows the values really came from the
                // file.
                Program.OpacityPct = 95;
                Program.ShowFloat = true;
                Program.LoadConfig();
                Assert.Equal(50, Program.OpacityPct);
                Assert.False(Program.ShowFloat);
            }
        }

        [Fact]
        public void SettingsCancelRestoresTheButton()
        {
            Program.OpacityPct = 80;
            using (FloatButton btn = new FloatButton())
            {
                btn.Opacity = 0.8;
                btn.Show();
                // 点取消，或者点标题栏的关闭
                foreach (Action<SettingsForm> close in new Action<SettingsForm>[] { f => Click(f, "取消"), f => f.Close() })
                {
                    WhenShown<SettingsForm>(f => {
                        f.Controls.OfType<TrackBar>().First().Value = 30;
                        f.Controls.OfType<CheckBox>().First().Checked = false;
                        close(f);
                    });
                    btn.ContextMenuStrip.Items[1].PerformClick();
                    Assert.Equal(0.8, btn.Opacity, 2);
                    Assert.True(btn.Visible);
                }
                Assert.Equal(80, Program.OpacityPct);
                // Neither cancel path writes the config.
                Assert.False(File.Exists(Program.ConfigPath));
            }
        }

        [Fact]
        public void LoadConfigKeepsDefaultsForBadValues()
        {
            Directory.CreateDirectory(dir);
            // 101 is out of range and "maybe" is not a bool, while any non-empty SaveDir is
            // accepted.
            File.WriteAllLines(Program.ConfigPath, new[] { "OpacityPct=101", "ShowFloat=maybe", "SaveDir=/tmp/x" });
            Program.LoadConfig();
            Assert.Equal(95, Program.OpacityPct);
            Assert.True(Program.ShowFloat);
            Assert.Equal("/tmp/x", Program.SaveDir);
        }

        [Fact]
        public void SaveToPicksFormatByExtensionAndCreatesFolder()
        {
            string sub = Path.Combine(dir, "new");
            using (Bitmap b = new Bitmap(4, 4))
            {
                Program.SaveTo(Path.Combine(sub, "a.JPG"), b);
                Program.SaveTo(Path.Combine(sub, "b.png"), b);
            }
            // JPEG files start with FF D8.
            Assert.Equal(new byte[] { 0xFF, 0xD8 }, File.ReadAllBytes(Path.Combine(sub, "a.JPG")).Take(2));
            Assert.Equal(0x89, File.ReadAllBytes(Path.Combine(sub, "b.png"))[0]);
            Assert.Equal(sub, Program.LastDir);
        }

        [Fact]
        public void SelectionIsDrawnResizedMovedAndPinned()
        {
            CaptureForm f = Overlay();
            Drag(f, 50, 40, 10, 20);       // 反方向拖出 (10,20) 40x20
            Drag(f, 50, 40, 999, 90);      // 拖右下手柄，超出屏幕被截住
            Drag(f, 30, 30, 40, 35);       // 选区内拖动，右边已到屏幕边
            Click(f, "钉图");
            PinForm pin = Application.OpenForms.OfType<PinForm>().Single();
            // Traced: the first drag gives (10,20) 40x20; the corner drag to (999,90) is trimmed
            // to 290x70; the move by (10,5) clamps x at 300-290=10 and gives y 25. The pin is
            // expected to be 2 px larger than the selection.
            Assert.Equal(new Size(290 + 2, 70 + 2), pin.Size);
            Assert.Equal(new Point(f.Left + 10 - 1, f.Top + 25 - 1), pin.Location);
            pin.Close();
        }

        [Fact]
        public void RectAndMosaicAreDrawnIntoTheSavedResult()
        {
            CaptureForm f = Overlay();
            Drag(f, 10, 10, 210, 160);
            Click(f, "矩形");
            Drag(f, 20, 20, 60, 50);
            Click(f, "马赛克");
            Drag(f, 100, 60, 140, 100);
            using (Bitmap r = Save(f))
            {
                Assert.Equal(new Size(200, 150), r.Size);
                // Result pixels are offset by 10 from the selection origin; the 3 px pen on the
                // rectangle's left side at x=20 turns (20,35) red, while (40,35) inside it is
                // unchanged.
                Assert.Equal(Color.Red.ToArgb(), r.GetPixel(20 - 10, 35 - 10).ToArgb());
                Assert.Equal(At(40, 35), r.GetPixel(40 - 10, 35 - 10));
                // The mosaic block 100..109 by 60..69 takes its center color (105,65); x=140 is
                // the box's right edge and stays outside the mosaic.
                Assert.Equal(At(105, 65), r.GetPixel(100 - 10, 60 - 10));
                Assert.Equal(At(105, 65), r.GetPixel(109 - 10, 69 - 10));
                Assert.Equal(At(140, 65), r.GetPixel(140 - 10, 65 - 10));
            }
        }

        [Fact]
        public void TextIsDrawnOnlyWhenNotEmpty()
        {
            foreach (string text in new[] { "", "文字" })
            {
                CaptureForm f = Overlay();
                Drag(f, 0, 0, 100, 60);
                Click(f, "文字");
                Control hit = null;
                WhenShown<TextInputForm>(t => {
                    t.Controls.OfType<TextBox>().First().Text = text;
                    // Asserts the dialog layout puts the OK button at this point.
                    hit = t.GetChildAtPoint(new Point(200, 55));    // 确定按钮上的一点
                    Click(t, "确定");
                });
                // With the text tool, a press inside the selection opens the dialog, which the
                // armed timer fills and confirms.
                Mouse(f, "OnMouseDown", 10, 10);
                using (Bitmap r = Save(f))
                {
                    bool red = false;
                    for (int y = 0; y < r.Height; y++)
                        for (int x = 0; x < r.Width; x++)
                            red |= r.GetPixel(x, y) != At(x, y);
                    // Empty text draws nothing, so every pixel must still equal At.
                    Assert.Equal(text != "", red);
                    Assert.Equal("确定", hit.Text);
                }
            }
        }
    }
}
