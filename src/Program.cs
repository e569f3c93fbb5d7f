/*
 * Runs the app without a main form: the float button and a tray icon sharing its menu stay alive
 * until Application.Exit. Settings live in static fields with defaults, read at startup by
 * LoadConfig and written by SaveConfig as key=value lines, and SaveTo writes images and records
 * their folder.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Windows.Forms;

namespace SnapTool
{
    // 入口、设置的读写与保存图片
    internal static class Program
    {
        /// <summary>
        /// A percentage applied as Opacity = value / 100; LoadConfig accepts only 10 to 100.
        /// </summary>
        public static int OpacityPct = 95;
        public static bool ShowFloat = true;
        public static string SaveDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyPictures), "SnapTool");
        /// <summary>
        /// Set by SaveTo and not written to the config file.
        /// </summary>
        public static string LastDir = "";
        public static string ConfigPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SnapTool", "config.txt");

        [STAThread]
        private static void Main()
        {
            Application.EnableVisualStyles();
            LoadConfig();
            FloatButton btn = new FloatButton();
            btn.Opacity = OpacityPct / 100.0;
            if (ShowFloat) btn.Show();
            // 托盘图标共用按钮的菜单，按钮隐藏时也能用
            NotifyIcon tray = new NotifyIcon();
            tray.Icon = SystemIcons.Application;
            tray.Text = "SnapTool";
            tray.ContextMenuStrip = btn.ContextMenuStrip;
            tray.Visible = true;
            // The message loop has no main form, so it ends only through Application.Exit.
            Application.Run();
            tray.Visible = false;
            tray.Dispose();
        }

        public static void SaveConfig()
        {
            // Creates the settings folder first so the very first save succeeds.
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath));
            File.WriteAllLines(ConfigPath, new string[] {
                "OpacityPct=" + OpacityPct, "ShowFloat=" + ShowFloat, "SaveDir=" + SaveDir });
        }

        // 缺文件或值不对时保留默认值
        public static void LoadConfig()
        {
            if (!File.Exists(ConfigPath)) return;
            foreach (string line in File.ReadAllLines(ConfigPath))
            {
                // Splits at the first '=', so a SaveDir value may itself contain '='; lines
                // without one and unknown keys are skipped, and later lines override earlier ones.
                int i = line.IndexOf('=');
                if (i < 0) continue;
                string key = line.Substring(0, i), val = line.Substring(i + 1);
                int n;
                bool b;
                // E.g. 101 fails the range check and the current value stays.
                if (key == "OpacityPct" && int.TryParse(val, out n) && n >= 10 && n <= 100) OpacityPct = n;
                if (key == "ShowFloat" && bool.TryParse(val, out b)) ShowFloat = b;
                if (key == "SaveDir" && val != "") SaveDir = val;
            }
        }

        // .jpg/.jpeg 存 JPEG，其余存 PNG
        public static void SaveTo(string path, Bitmap img)
        {
            // Resolving to a full path first means a relative path still yields a folder to create
            // and record.
            string dir = Path.GetDirectoryName(Path.GetFullPath(path));
            Directory.CreateDirectory(dir);
            // Lowercased, so "a.JPG" is also saved as JPEG.
            string ext = Path.GetExtension(path).ToLowerInvariant();
            img.Save(path, ext == ".jpg" || ext == ".jpeg" ? ImageFormat.Jpeg : ImageFormat.Png);
            // Only reached after a successful write.
            LastDir = dir;
        }
    }
}
