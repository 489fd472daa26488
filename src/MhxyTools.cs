using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace MhxyShout.MhxyTools
{
    /// <summary>
    /// 所有窗口的基类：主题底色、字体和程序图标。
    /// </summary>
    internal class GoldForm : Form
    {
        public GoldForm()
        {
            BackColor = Theme.Bg;
            ForeColor = Theme.Text;
            Font = Theme.FontBase;
            Icon appIcon = Theme.LoadEmbeddedIcon("MhxyShout.app.ico");
            if (appIcon != null) Icon = appIcon;
        }
    }

    /// <summary>
    /// The strip across the top of a form, 54 px high: the logo and the form's title on the left,
    /// the user's name and ID text in a right-aligned block of the given width on the right.
    /// </summary>
    internal static class GoldHeader
    {
        public static void Build(Form form, Image logo, string displayName, string idText, int width)
        {
            Panel bar = new Panel();
            bar.SetBounds(0, 0, form.ClientSize.Width, 54);
            bar.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            bar.BackColor = Theme.Card;

            int left = 16;
            if (logo != null)
            {
                PictureBox picture = new PictureBox();
                picture.Image = logo;
                picture.SizeMode = PictureBoxSizeMode.Zoom;
                picture.SetBounds(left, 11, 32, 32);
                bar.Controls.Add(picture);
                left += 40;
            }
            Label title = Theme.MakeLabel(form.Text, Theme.FontTitle, Theme.Orange);
            title.Location = new Point(left, 13);
            bar.Controls.Add(title);

            Label name = Theme.MakeLabel(displayName ?? "", Theme.FontBase, Theme.Text);
            name.AutoSize = false;
            name.TextAlign = ContentAlignment.MiddleRight;
            name.SetBounds(bar.Width - width - 16, 8, width, 20);
            name.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            bar.Controls.Add(name);

            Label id = Theme.MakeLabel(idText ?? "", Theme.FontSmall, Theme.SubText);
            id.AutoSize = false;
            id.TextAlign = ContentAlignment.MiddleRight;
            id.SetBounds(bar.Width - width - 16, 28, width, 18);
            id.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            bar.Controls.Add(id);

            form.Controls.Add(bar);
        }
    }

    internal static class Diagnostics
    {
        private static readonly object Sync = new object();

        /// <summary>
        /// Appends one timestamped line to diagnostics.log in the local data folder. Failures are
        /// ignored: logging must never break the caller.
        /// </summary>
        public static void Write(string text)
        {
            try
            {
                lock (Sync)
                {
                    Directory.CreateDirectory(AppConfig.DataDir);
                    File.AppendAllText(Path.Combine(AppConfig.DataDir, "diagnostics.log"),
                        DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + text + Environment.NewLine);
                }
            }
            catch
            {
            }
        }
    }
}
