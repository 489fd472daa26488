/*
 * Runs the main window and embedded web pages. AppShell shows a header, buttons for quick selling
 * and opening the platform page, a conversation list fetched through ApiClient and a status line
 * fed by ImClient's push events; network work runs on pool threads and results go back to the UI
 * thread through Post. Ctrl+Alt+A on the main window or the quick-sell form captures a screenshot
 * and hands it to the single quick-sell form. AppBrowser shows pages in a modal WebView2-based
 * BrowserForm, whose assemblies and native loader come from embedded resources, falling back to
 * the system browser on failure.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Web.Script.Serialization;

namespace MhxyShout
{
    /// <summary>
    /// 主窗口：快速出货入口、截图快捷键、会话列表和实时消息。
    /// </summary>
    internal sealed class AppShell : MhxyTools.GoldForm
    {
        private readonly string _token;
        private readonly UserProfile _profile;
        private readonly ImClient _im;
        private readonly FlowLayoutPanel _list;
        private readonly Label _status;
        /// <summary>
        /// The one open quick-sell form, or null when none is open; OpenQuickSell sets it and the
        /// form's FormClosed handler clears it.
        /// </summary>
        private QuickSellForm _quickSell;

        public AppShell(string token, UserProfile profile)
        {
            // A null token or profile is replaced by an empty one, so later code does not check
            // for null.
            _token = token ?? "";
            _profile = profile ?? new UserProfile();

            Text = "喊话助手";
            ClientSize = new Size(420, 640);
            StartPosition = FormStartPosition.CenterScreen;
            // KeyPreview lets the form's KeyDown see Ctrl+Alt+A even while a child control such as
            // a button has focus.
            KeyPreview = true;

            MhxyTools.GoldHeader.Build(this, Theme.LoadEmbeddedImage("MhxyShout.logo.png"), _profile.DisplayName, _profile.IdText, 152);

            Button sell = Theme.MakeButton("快速出货", Theme.Orange, Color.FromArgb(33, 26, 9));
            sell.SetBounds(16, 68, 186, 36);
            sell.Click += delegate { OpenQuickSell(null); };
            Controls.Add(sell);

            Button site = Theme.MakeButton("打开平台", Theme.Card, Theme.Text);
            site.SetBounds(218, 68, 186, 36);
            // Opens the platform page with the current token, embedded when WebView2 works.
            site.Click += delegate { AppBrowser.Open(this, ConversationRow.SiteUrl, _token); };
            Controls.Add(site);

            Label hint = Theme.MakeLabel("按 Ctrl+Alt+A 截图出货 · 最近会话", Theme.FontSmall, Theme.SubText);
            hint.Location = new Point(16, 114);
            Controls.Add(hint);

            _list = new FlowLayoutPanel();
            _list.SetBounds(16, 138, 388, 462);
            _list.FlowDirection = FlowDirection.TopDown;
            _list.WrapContents = false;
            _list.AutoScroll = true;
            _list.BackColor = Theme.Bg;
            Controls.Add(_list);

            _status = Theme.MakeLabel("正在连接消息服务…", Theme.FontSmall, Theme.SubText);
            _status.AutoSize = false;
            _status.SetBounds(16, 608, 388, 22);
            Controls.Add(_status);

            KeyDown += OnShotKey;

            // ImClient raises its events on pool threads, so each one is moved to the UI thread.
            _im = new ImClient(_token);
            // The event's payload is ignored; the whole list is fetched again, and
            // LoadConversations does its own thread switching.
            _im.MessageReceived += delegate { LoadConversations(); };
            _im.NoticeReceived += delegate(MessageItem item) { Post(delegate { SetStatus(item.Title + "：" + item.Content); }); };
            _im.ConnectionChanged += delegate(bool connected)
            {
                Post(delegate { SetStatus(connected ? "消息服务已连接" : "消息服务未连接，正在重试…"); });
            };
            // The first load and the push connection start only once the window is shown, so the
            // handle that BeginInvoke needs already exists and early updates are not dropped.
            Shown += delegate
            {
                LoadConversations();
                _im.Start();
            };
            // Closing the window stops the push client.
            FormClosed += delegate { _im.Dispose(); };
        }

        /// <summary>
        /// One quick-sell form at a time: a shot goes to the open form, or opens a new one with it.
        /// </summary>
        private void OpenQuickSell(Image shot)
        {
            if (_quickSell != null)
            {
                if (shot != null) _quickSell.AddScreenshot(shot);
                _quickSell.Activate();
                return;
            }
            // The last argument runs when a quote is published and reports it in the status line.
            _quickSell = new QuickSellForm(_token, _profile, shot, null, delegate { SetStatus("报价已发布，审核结果会通过消息通知。"); });
            // The same hotkey handler is attached to the quick-sell form, so a shot taken there is
            // added to that form.
            _quickSell.KeyDown += OnShotKey;
            // Clearing the field lets the next call open a fresh form.
            _quickSell.FormClosed += delegate { _quickSell = null; };
            _quickSell.Show(this);
        }

        /// <summary>Ctrl+Alt+A on this window or on the open quick-sell form.</summary>
        private void OnShotKey(object sender, KeyEventArgs e)
        {
            // Only A with both Ctrl and Alt held; any other key passes through untouched.
            if (e.KeyCode != Keys.A || !e.Control || !e.Alt) return;
            e.Handled = true;
            // The window that received the key is passed to the capture; a null bitmap opens
            // nothing.
            Bitmap shot = ScreenshotService.Capture((Form)sender);
            if (shot != null) OpenQuickSell(shot);
        }

        private void LoadConversations()
        {
            // The API call and its continuation both run off the UI thread, so results reach the
            // controls only through Post.
            Task.Run(delegate { return ApiClient.ImConversationList(_token); })
                .ContinueWith(delegate(Task<ApiResult> task)
                {
                    ApiResult r = task.Result;
                    List<object> list = r.Data == null ? null : JsonUtil.GetList(r.Data, "list");
                    // On failure the existing rows stay and only the status line changes.
                    if (!r.Ok || list == null)
                    {
                        Post(delegate { SetStatus("会话加载失败：" + r.Msg); });
                        return;
                    }
                    Post(delegate { ShowConversations(list); });
                });
        }

        private void ShowConversations(List<object> list)
        {
            // Layout is suspended while rows are replaced and performed once at the end.
            _list.SuspendLayout();
            // Disposing a control also removes it from the panel, so the count falls each pass and
            // the old rows are freed, not just detached.
            while (_list.Controls.Count > 0)
            {
                _list.Controls[0].Dispose();
            }
            foreach (object entry in list)
            {
                Dictionary<string, object> map = entry as Dictionary<string, object>;
                // Entries that are not JSON objects are skipped.
                if (map == null) continue;
                ImConversationItem item = ImConversationItem.Parse(map);
                ConversationRow row = new ConversationRow(item);
                // Rows are 20 pixels narrower than the panel's client area, leaving room for the
                // vertical scrollbar that AutoScroll adds.
                row.Width = _list.ClientSize.Width - 20;
                row.Margin = new Padding(0, 0, 0, 8);
                // Clicking a row marks that conversation read on the server, then reloads the
                // list; each loop pass captures its own item.
                row.Click += delegate
                {
                    Task.Run(delegate { return ApiClient.ImConversationRead(_token, item.ConversationId); })
                        .ContinueWith(delegate { LoadConversations(); });
                };
                _list.Controls.Add(row);
            }
            _list.ResumeLayout();
        }

        private void Post(Action action)
        {
            // BeginInvoke throws once the window is gone; the update is then dropped.
            try { BeginInvoke(action); } catch { }
        }

        private void SetStatus(string text)
        {
            _status.Text = text;
        }
    }

    internal static class AppBrowser
    {
        /// <summary>
        /// Guards Init so the resolver handler is attached only once.
        /// </summary>
        private static bool _resolverReady;

        public static void Init()
        {
            if (_resolverReady) return;
            _resolverReady = true;
            // The runtime raises AssemblyResolve only for assemblies it cannot find itself; the
            // two WebView2 managed assemblies are then loaded from embedded resources.
            AppDomain.CurrentDomain.AssemblyResolve += delegate(object sender, ResolveEventArgs args)
            {
                string shortName = new AssemblyName(args.Name).Name;
                string resourceName = null;
                if (shortName == "Microsoft.Web.WebView2.Core")
                    resourceName = "MhxyShout.WebView2.Core.dll";
                else if (shortName == "Microsoft.Web.WebView2.WinForms")
                    resourceName = "MhxyShout.WebView2.WinForms.dll";
                // Other names return null, so their normal resolution failure proceeds.
                if (resourceName == null) return null;
                using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName))
                {
                    if (s == null) return null;
                    // The resource is read into a buffer of its full length and loaded from
                    // memory.
                    byte[] data = new byte[s.Length];
                    s.Read(data, 0, data.Length);
                    return Assembly.Load(data);
                }
            };
        }

        public static void Open(IWin32Window owner, string url, string token)
        {
            if (string.IsNullOrEmpty(url)) return;
            // The native loader is put in place first because the runtime check below calls into
            // WebView2.
            PrepareLoader();
            // Without an installed WebView2 runtime the page opens in the system browser.
            if (!IsRuntimeAvailable())
            {
                OpenExternal(url);
                return;
            }
            try
            {
                // Shown modally and disposed when closed; any failure creating or showing it falls
                // back to the system browser.
                using (BrowserForm f = new BrowserForm(url, token))
                {
                    f.ShowDialog(owner);
                }
            }
            catch
            {
                OpenExternal(url);
            }
        }

        public static void OpenExternal(string url)
        {
            // Shell execution hands the URL to the default browser; failures are ignored.
            try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); } catch { }
        }

        private static bool IsRuntimeAvailable()
        {
            try
            {
                // An empty version string, or any exception, means no runtime.
                return !string.IsNullOrEmpty(Microsoft.Web.WebView2.Core.CoreWebView2Environment.GetAvailableBrowserVersionString(null, null));
            }
            catch
            {
                return false;
            }
        }

        internal static void PrepareLoader()
        {
            try
            {
                string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                                          "MhxyShout", "WebView2");
                Directory.CreateDirectory(dir);
                // Pointer size picks the loader build: 8 bytes means a 64-bit process and the x64
                // resource.
                string loaderName = IntPtr.Size == 8 ? "MhxyShout.WebView2.Loader.x64.dll" : "MhxyShout.WebView2.Loader.x86.dll";
                string targetPath = Path.Combine(dir, "WebView2Loader.dll");
                bool mustWrite = true;
                using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream(loaderName))
                {
                    if (s == null) return;
                    byte[] data = new byte[s.Length];
                    s.Read(data, 0, data.Length);
                    // An existing file with the same byte length is kept; a different length, or
                    // no file, gets the resource written.
                    if (File.Exists(targetPath) && new FileInfo(targetPath).Length == data.Length) mustWrite = false;
                    if (mustWrite) File.WriteAllBytes(targetPath, data);
                }
                // Points WebView2 at that folder for its native loader; any failure in this method
                // is ignored.
                Microsoft.Web.WebView2.Core.CoreWebView2Environment.SetLoaderDllFolderPath(dir);
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// 嵌入式页面窗口。
    /// </summary>
    internal sealed class BrowserForm : Form
    {
        private readonly string _url;
        private readonly string _token;
        private Microsoft.Web.WebView2.WinForms.WebView2 _web;
        private Label _status;

        public BrowserForm(string url, string token)
        {
            _url = url;
            _token = token ?? "";

            Text = "梦幻商人";
            StartPosition = FormStartPosition.CenterParent;
            // Height is the working area minus 60, capped at 860: a 768-pixel-high area gives 708.
            int maxH = Math.Min(860, Screen.PrimaryScreen.WorkingArea.Height - 60);
            // 明确给客户端尺寸，否则网页会按内容自然宽度渲染，600 宽的网页被塞进 414 宽窗体就会出现横向滚动条
            ClientSize = new Size(414, maxH);
            MinimumSize = new Size(360, 560);
            BackColor = Theme.Bg;
            ForeColor = Theme.Text;
            Font = Theme.FontBase;
            ShowInTaskbar = false;

            Icon appIcon = Theme.LoadEmbeddedIcon("MhxyShout.app.ico");
            if (appIcon != null) Icon = appIcon;

            _status = Theme.MakeLabel("正在加载页面…", Theme.FontSmall, Theme.SubText);
            _status.AutoSize = true;
            _status.BackColor = Theme.Bg;
            _status.Location = new Point(16, 12);
            Controls.Add(_status);

            // 必须在窗体可见之后初始化 WebView2，否则会出现黑底/挂起
            Shown += async delegate
            {
                // Awaited in an async event handler so the window stays responsive while WebView2
                // starts.
                await InitAsync();
            };
        }

        private async System.Threading.Tasks.Task InitAsync()
        {
            try
            {
                // Also run here, so the loader is in place even when this form is created without
                // AppBrowser.Open.
                AppBrowser.PrepareLoader();
                _web = new Microsoft.Web.WebView2.WinForms.WebView2();
                _web.Dock = DockStyle.Fill;
                Controls.Add(_web);
                _web.BringToFront();
                // The loading label stays above the web view until the first navigation completes.
                if (_status != null) _status.BringToFront();

                string dataFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                                                 "MhxyShout", "WebView2", "Data");
                // Browser profile data lives in its own folder under local app data, beside the
                // loader folder.
                var env = await Microsoft.Web.WebView2.Core.CoreWebView2Environment.CreateAsync(null, dataFolder);
                await _web.EnsureCoreWebView2Async(env);
                // The form may have been closed during the awaits.
                if (IsDisposed) return;

                var core = _web.CoreWebView2;
                core.Settings.AreDevToolsEnabled = false;
                core.Settings.AreDefaultContextMenusEnabled = false;
                core.Settings.IsStatusBarEnabled = false;

                Uri start;
                if (!string.IsNullOrEmpty(_token) && Uri.TryCreate(_url, UriKind.Absolute, out start))
                {
                    string origin = start.GetLeftPart(UriPartial.Authority);
                    // The token goes into localStorage at document creation, but only when the
                    // page origin (scheme, host and port) equals the start URL's origin, so pages
                    // from other origins do not receive it.
                    string script = "try{if(location.origin==='" + Escape(origin) + "'){localStorage.setItem('App-Token','" + Escape(_token) + "');}}catch(e){}";
                    await core.AddScriptToExecuteOnDocumentCreatedAsync(script);
                }

                // Handlers are attached before Navigate so the first completion is seen.
                core.NewWindowRequested += OnNewWindow;
                core.NavigationCompleted += OnNavigationCompleted;
                core.Navigate(_url);
            }
            catch
            {
                // 运行时不可用时兜底走系统浏览器
                AppBrowser.OpenExternal(_url);
                // The empty window is closed once the page has been handed to the system browser.
                Close();
            }
        }

        private void OnNewWindow(object sender, Microsoft.Web.WebView2.Core.CoreWebView2NewWindowRequestedEventArgs e)
        {
            // 页面内的外链在当前嵌入窗口里继续打开，不另起浏览器窗口
            e.Handled = true;
            if (_web != null && _web.CoreWebView2 != null)
            {
                // The requested URL replaces the current page in this view.
                _web.CoreWebView2.Navigate(e.Uri);
            }
        }

        private void OnNavigationCompleted(object sender, Microsoft.Web.WebView2.Core.CoreWebView2NavigationCompletedEventArgs e)
        {
            // Any completion, successful or not, hides the loading label.
            HideStatus();
        }

        private void HideStatus()
        {
            if (_status == null) return;
            _status.Visible = false;
        }

        private static string Escape(string value)
        {
            // Backslashes are doubled before quotes are escaped, so the added escape characters
            // are not doubled again: a'b\ becomes a\'b\\, valid inside the single-quoted script
            // literal.
            return value.Replace("\\", "\\\\").Replace("'", "\\'");
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            try
            {
                // The web view is disposed explicitly, with any error from that ignored, before
                // normal close handling runs.
                if (_web != null)
                {
                    _web.Dispose();
                    _web = null;
                }
            }
            catch
            {
            }
            base.OnFormClosed(e);
        }
    }
}
