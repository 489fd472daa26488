using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// The tests drive windows, share the stand-in's state and the local data folder: one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MhxyShout.Tests
{
    internal static class Ui
    {
        public const string Seller = "seller-token";
        public const string NoWechat = "plain-token";

        /// <summary>Pumps the window messages until done holds.</summary>
        public static void Until(Func<bool> done)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!done())
            {
                if (watch.ElapsedMilliseconds > 20000) throw new TimeoutException("condition not reached");
                Application.DoEvents();
                Thread.Sleep(10);
            }
        }

        public static UserProfile Profile(string token)
        {
            return UserProfile.Parse(ApiClient.GetUserInfo(token).Data);
        }

        /// <summary>
        /// A quick-sell form as AppShell opens it, with no draft to resume, shown until its zones,
        /// roles and contacts have loaded.
        /// </summary>
        public static QuickSellForm OpenSell(string token, Image shot)
        {
            ClearDrafts();
            QuickSellForm form = new QuickSellForm(token, Profile(token), shot, null, null);
            form.Show();
            Until(delegate
            {
                return Field<bool>(form, "_rolesLoaded") && Field<ComboBox>(form, "_zone").Items.Count > 0
                       && Field<string>(form, "_accountPhone").Length > 0;
            });
            return form;
        }

        /// <summary>Waits until the first screenshot is uploaded and recognised.</summary>
        public static TextBox Recognised(QuickSellForm form)
        {
            TextBox title = Field<TextBox>(form, "_title");
            Until(delegate { return title.Text.Length > 0 && Field<Label>(form, "_status").Text.StartsWith("识别完成"); });
            return title;
        }

        public static Bitmap Shot(int width, int height)
        {
            Bitmap bitmap = new Bitmap(width, height);
            using (Graphics g = Graphics.FromImage(bitmap)) g.Clear(Color.DarkSlateBlue);
            return bitmap;
        }

        public static T Field<T>(object target, string name)
        {
            return (T)target.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(target);
        }

        /// <summary>A click as the user makes it on an owner-drawn control.</summary>
        public static void Click(Control control)
        {
            typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(control, new object[] { EventArgs.Empty });
        }

        /// <summary>Ctrl+Alt+A pressed on a window.</summary>
        public static void ShotKey(Form form)
        {
            KeyEventArgs e = new KeyEventArgs(Keys.Control | Keys.Alt | Keys.A);
            typeof(Control).GetMethod("OnKeyDown", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, new object[] { e });
        }

        public static void Press(Control control, int x, int y)
        {
            MouseEventArgs e = new MouseEventArgs(MouseButtons.Left, 1, x, y, 0);
            typeof(Control).GetMethod("OnMouseDown", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(control, new object[] { e });
        }

        public static List<T> All<T>(Control root) where T : Control
        {
            List<T> found = new List<T>();
            foreach (Control child in root.Controls)
            {
                if (child is T) found.Add((T)child);
                found.AddRange(All<T>(child));
            }
            return found;
        }

        public static Control Named(Control root, string text)
        {
            return All<Control>(root).Find(delegate(Control c) { return c.Text == text; });
        }

        public static void ClearDrafts()
        {
            string dir = Path.Combine(AppConfig.DataDir, "drafts");
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
        }

        /// <summary>Posts to one of the stand-in's own routes (the buyer's side, dropping sockets).</summary>
        public static string StubPost(string path, string json)
        {
            using (WebClient client = new WebClient())
            {
                client.Encoding = System.Text.Encoding.UTF8;
                client.Headers[HttpRequestHeader.ContentType] = "application/json";
                return client.UploadString(ConversationRow.SiteUrl + path, json);
            }
        }
    }

    /// <summary>
    /// Answers every modal dialog that opens while it lives (MessageBox, the audit dialog, the draft
    /// prompt) and keeps what each said.
    /// </summary>
    internal sealed class Dialogs : IDisposable
    {
        public readonly List<string> Seen = new List<string>();
        public DialogResult Answer = DialogResult.Yes;
        private readonly HashSet<Form> _answered = new HashSet<Form>();
        private readonly System.Windows.Forms.Timer _timer = new System.Windows.Forms.Timer();

        public Dialogs()
        {
            _timer.Interval = 50;
            _timer.Tick += delegate
            {
                List<Form> open = new List<Form>();
                foreach (Form form in Application.OpenForms) open.Add(form);
                foreach (Form form in open)
                {
                    if (!form.Modal || !form.Visible || !_answered.Add(form)) continue;
                    // Mono's MessageBox keeps its text in this field; other dialogs are known by title.
                    FieldInfo text = form.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
                    Seen.Add(text != null ? (string)text.GetValue(form) : form.Text);
                    form.DialogResult = Answer;
                }
            };
            _timer.Start();
        }

        public string Last
        {
            get { return Seen.Count == 0 ? null : Seen[Seen.Count - 1]; }
        }

        public void Dispose()
        {
            _timer.Dispose();
        }
    }

    /// <summary>
    /// Sends one of ApiClient's routes elsewhere, as an outage would: WebRequest picks the longest
    /// registered prefix, so every request under ApiClient.BaseUrl passes through here.
    /// </summary>
    internal sealed class Reroute : IWebRequestCreate
    {
        public static string Route;
        public static Uri Target;

        static Reroute()
        {
            WebRequest.RegisterPrefix(ApiClient.BaseUrl, new Reroute());
        }

        public static IDisposable To(string route, Uri target)
        {
            Route = route;
            Target = target;
            return new Restore();
        }

        public WebRequest Create(Uri uri)
        {
            return WebRequest.CreateDefault(Route != null && uri.AbsolutePath.EndsWith(Route) ? Target : uri);
        }

        private sealed class Restore : IDisposable
        {
            public void Dispose()
            {
                Route = null;
            }
        }
    }
}
