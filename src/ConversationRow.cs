/*
 * Draws one clickable row of a conversation list: a rounded card holding a round avatar, the
 * display name, a one-line preview, a relative time and an unread badge. The avatar is downloaded
 * in the background and kept in a process-wide cache keyed by its normalized URL, so rows that
 * share an avatar fetch it once. A second shared set marks URLs whose download is in flight, and
 * both are guarded by one lock. When a download finishes, the row that started it repaints on the
 * UI thread, while mouse enter and leave only switch the card colour.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Net;
using System.Windows.Forms;
using System.Threading.Tasks;

namespace MhxyShout
{
    internal sealed class ConversationRow : Control
    {
        private readonly ImConversationItem _item;
        private Image _avatar;
        private bool _hover;
        private static readonly object AvatarSync = new object();
        private static readonly Dictionary<string, Image> AvatarCache = new Dictionary<string, Image>();
        /// <summary>
        /// URLs with a download in progress; a row that finds its URL here returns with no avatar
        /// and keeps the letter placeholder, since only the row that started the download is handed
        /// the image.
        /// </summary>
        private static readonly HashSet<string> AvatarLoading = new HashSet<string>();
        /// <summary>The platform's site; relative avatar paths are resolved against it.</summary>
        internal static readonly string SiteUrl = AppConfig.Setting("SiteUrl", "https://www.price-service.example");

        public ConversationRow(ImConversationItem item)
        {
            _item = item;
            Height = 66;
            Cursor = Cursors.Hand;
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            MouseEnter += delegate { _hover = true; Invalidate(); };
            MouseLeave += delegate { _hover = false; Invalidate(); };
            // On a cache hit LoadAvatar sets _avatar before this constructor returns, so the first
            // paint already shows it.
            LoadAvatar();
        }

        private void LoadAvatar()
        {
            string url = NormalizeAvatar(_item.OtherAvatar);
            if (url.Length == 0) return;
            Image cached;
            lock (AvatarSync)
            {
                if (AvatarCache.TryGetValue(url, out cached))
                {
                    _avatar = cached;
                    return;
                }
                // Add returns false when another row has already started this URL, so no second
                // download is made.
                if (!AvatarLoading.Add(url)) return;
            }
            // The download runs on a thread-pool thread; any network or image-decoding failure is
            // swallowed and leaves image null.
            Task.Run(delegate
            {
                Image image = null;
                try
                {
                    using (WebClient client = new WebClient())
                    {
                        byte[] data = client.DownloadData(url);
                        image = Image.FromStream(new System.IO.MemoryStream(data));
                    }
                }
                catch
                {
                }
                lock (AvatarSync)
                {
                    // The in-flight mark is cleared whether or not the download worked, so a later
                    // row can try a failed URL again.
                    AvatarLoading.Remove(url);
                    if (image != null) AvatarCache[url] = image;
                }
                if (image != null && !IsDisposed)
                {
                    try
                    {
                        // BeginInvoke hands the update to the UI thread; it throws if the control
                        // has no window handle or is torn down meanwhile, which the catch absorbs.
                        BeginInvoke(new Action(delegate
                        {
                            // The row may be disposed between posting and running, hence the
                            // second check.
                            if (IsDisposed) return;
                            _avatar = image;
                            Invalidate();
                        }));
                    }
                    catch
                    {
                    }
                }
            });
        }

        /// <summary>
        /// Makes a full URL: "//host/a.png" gets "https:" in front, absolute http(s) URLs pass
        /// unchanged, and "img/a.png" becomes SiteUrl + "/img/a.png"; null or empty gives "", which
        /// LoadAvatar treats as no avatar.
        /// </summary>
        private static string NormalizeAvatar(string url)
        {
            if (string.IsNullOrEmpty(url)) return "";
            url = url.Trim();
            if (url.StartsWith("//", StringComparison.Ordinal)) return "https:" + url;
            if (url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || url.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) return url;
            return SiteUrl + (url.StartsWith("/") ? url : "/" + url);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // One pixel is taken off each size so the border stroke stays inside the client area.
            Rectangle rect = new Rectangle(0, 0, Width - 1, Height - 1);
            using (GraphicsPath path = Theme.Round(rect, 8))
            using (SolidBrush brush = new SolidBrush(_hover ? Theme.Gray : Theme.Card))
            {
                g.FillPath(brush, path);
                using (Pen pen = new Pen(Theme.Border)) g.DrawPath(pen, path);
            }

            Rectangle avatarRect = new Rectangle(12, 15, 36, 36);
            if (_avatar != null)
            {
                using (GraphicsPath path = new GraphicsPath())
                {
                    path.AddEllipse(avatarRect);
                    // Saving the state lets Restore undo both the circular clip and the
                    // interpolation mode before the text is drawn.
                    GraphicsState state = g.Save();
                    g.SetClip(path);
                    g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                    // Taking the larger ratio fills the circle and crops the overflow: a 72x48
                    // image gives scale max(0.5, 0.75) = 0.75, so 54x36, drawn at x offset
                    // (36-54)/2 = -9 and clipped.
                    float scale = Math.Max((float)avatarRect.Width / _avatar.Width, (float)avatarRect.Height / _avatar.Height);
                    int width = (int)Math.Ceiling(_avatar.Width * scale);
                    int height = (int)Math.Ceiling(_avatar.Height * scale);
                    g.DrawImage(_avatar, new Rectangle(avatarRect.X + (avatarRect.Width - width) / 2, avatarRect.Y + (avatarRect.Height - height) / 2, width, height));
                    g.Restore(state);
                }
            }
            else
            {
                using (SolidBrush avatarBrush = new SolidBrush(Theme.Input)) g.FillEllipse(avatarBrush, avatarRect);
                // The placeholder shows the name's first character, or a fixed character when the
                // name is empty.
                string initial = string.IsNullOrEmpty(_item.DisplayName) ? "信" : _item.DisplayName.Substring(0, 1);
                using (SolidBrush textBrush = new SolidBrush(Theme.Orange))
                using (Font initialFont = new Font("微软雅黑", 11, FontStyle.Bold))
                using (StringFormat format = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
                    g.DrawString(initial, initialFont, textBrush, avatarRect, format);
            }

            int left = 58;
            // Keeps the name clear of the time column on the right, with 28 more pixels when an
            // unread count exists.
            int rightReserve = _item.UnreadCount > 0 ? 92 : 64;
            Rectangle titleRect = new Rectangle(left, 9, Width - left - rightReserve, 22);
            using (Font nameFont = new Font("微软雅黑", 9.5f, FontStyle.Bold))
                TextRenderer.DrawText(g, _item.DisplayName, nameFont, titleRect, Theme.Text, TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);

            Rectangle previewRect = new Rectangle(left, 34, Width - left - 20, 20);
            TextRenderer.DrawText(g, _item.Preview, Theme.FontSmall, previewRect, Theme.SubText, TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);

            // DateTime.MinValue stands for no timestamp, so no time is drawn.
            if (_item.LastMessageAt > DateTime.MinValue)
            {
                Rectangle timeRect = new Rectangle(Width - 78, 10, 66, 18);
                TextRenderer.DrawText(g, MessageUtil.RelativeTime(_item.LastMessageAt), Theme.FontSmall, timeRect, Theme.SubText, TextFormatFlags.Right | TextFormatFlags.VerticalCenter);
            }

            if (_item.UnreadCount > 0)
            {
                string badgeText = _item.UnreadCount > 99 ? "99+" : _item.UnreadCount.ToString();
                using (Font badgeFont = new Font("微软雅黑", 7.5f, FontStyle.Bold))
                {
                    Size size = TextRenderer.MeasureText(badgeText, badgeFont);
                    // The 18-pixel minimum keeps a one-digit badge round; longer text widens it
                    // into an ellipse, e.g. text measured at 20 gives 28.
                    int width = Math.Max(18, size.Width + 8);
                    Rectangle badge = new Rectangle(Width - width - 14, 34, width, 18);
                    using (SolidBrush brush = new SolidBrush(Theme.Red)) g.FillEllipse(brush, badge);
                    TextRenderer.DrawText(g, badgeText, badgeFont, badge, Color.White, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine);
                }
            }
        }
    }
}
