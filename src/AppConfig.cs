using System;
using System.Collections.Generic;
using System.Configuration;
using System.Drawing;
using System.IO;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace MhxyShout
{
    /// <summary>
    /// Small per-user values kept in settings.json in the local data folder, and the program's
    /// appSettings.
    /// </summary>
    internal static class AppConfig
    {
        private static readonly object Sync = new object();
        private static Dictionary<string, string> _values;

        /// <summary>LocalApplicationData\MhxyShout, the folder AppBrowser also uses.</summary>
        public static string DataDir
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MhxyShout"); }
        }

        /// <summary>Made on first use, then kept.</summary>
        public static string DeviceId
        {
            get
            {
                lock (Sync)
                {
                    string id = Get("deviceId");
                    if (id.Length == 0)
                    {
                        id = Guid.NewGuid().ToString("N");
                        Set("deviceId", id);
                    }
                    return id;
                }
            }
        }

        public static string LastZone
        {
            get { return Get("lastZone"); }
            set { Set("lastZone", value); }
        }

        public static string LastAccount
        {
            get { return Get("lastAccount"); }
            set { Set("lastAccount", value); }
        }

        /// <summary>The appSettings value for key, or fallback when the key is absent or empty.</summary>
        public static string Setting(string key, string fallback)
        {
            string value = ConfigurationManager.AppSettings[key];
            return string.IsNullOrEmpty(value) ? fallback : value;
        }

        private static string FilePath
        {
            get { return Path.Combine(DataDir, "settings.json"); }
        }

        private static string Get(string key)
        {
            lock (Sync)
            {
                Load();
                string value;
                return _values.TryGetValue(key, out value) && value != null ? value : "";
            }
        }

        private static void Set(string key, string value)
        {
            lock (Sync)
            {
                Load();
                _values[key] = value ?? "";
                try
                {
                    Directory.CreateDirectory(DataDir);
                    File.WriteAllText(FilePath, new JavaScriptSerializer().Serialize(_values), Encoding.UTF8);
                }
                catch (Exception ex)
                {
                    MhxyTools.Diagnostics.Write("保存设置失败：" + ex.Message);
                }
            }
        }

        private static void Load()
        {
            if (_values != null) return;
            try
            {
                if (File.Exists(FilePath))
                {
                    _values = new JavaScriptSerializer().Deserialize<Dictionary<string, string>>(File.ReadAllText(FilePath, Encoding.UTF8));
                }
            }
            catch
            {
            }
            if (_values == null) _values = new Dictionary<string, string>();
        }
    }

    internal static class ScreenshotService
    {
        /// <summary>
        /// Hides the owner, captures the primary screen and shows the owner again. Null when the
        /// capture fails.
        /// </summary>
        public static Bitmap Capture(Form owner)
        {
            bool wasVisible = owner != null && owner.Visible;
            try
            {
                if (wasVisible)
                {
                    owner.Hide();
                    // Lets the window disappear from the screen before it is copied.
                    Application.DoEvents();
                    Thread.Sleep(200);
                }
                Rectangle bounds = Screen.PrimaryScreen.Bounds;
                Bitmap shot = new Bitmap(bounds.Width, bounds.Height);
                using (Graphics g = Graphics.FromImage(shot))
                {
                    g.CopyFromScreen(bounds.Location, Point.Empty, bounds.Size);
                }
                return shot;
            }
            catch (Exception ex)
            {
                MhxyTools.Diagnostics.Write("截图失败：" + ex.Message);
                return null;
            }
            finally
            {
                if (wasVisible) owner.Show();
            }
        }
    }
}
