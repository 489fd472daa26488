/*
 * Drives the program's main jobs end to end through its own classes: starting the shell,
 * publishing a quote from a screenshot, managing captured images, saving and resuming drafts,
 * clearing unread badges, the IM client's events and reconnect, the browser loader, and the API
 * client's result codes. Ui.Field reads and writes the forms' private fields by name, so renaming
 * a field such as _tags, _images or _cover breaks these tests. Anything the program finishes later
 * is awaited with Ui.Until and a condition. Dialog texts are read back from a Dialogs scope
 * through Last and Seen.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace MhxyShout.Tests
{
    /// <summary>One short test a job, through the program's own classes as the start joins them.</summary>
    public class JobTests
    {
        [Fact]
        public void StartShowsTheUserAndOneRowPerConversation()
        {
            // Init runs before the shell is built, in the same order as the program's start. The
            // profile is parsed from a live GetUserInfo reply, not taken from Ui.Profile, so
            // parsing r.Data is covered too.
            AppBrowser.Init();
            ApiResult r = ApiClient.GetUserInfo(Ui.Seller);
            using (AppShell shell = new AppShell(Ui.Seller, UserProfile.Parse(r.Data)))
            {
                shell.Show();
                // Rows appear only after the shell is shown and loads conversations, so the count
                // is polled rather than checked at once. Three is the number of conversations the
                // test service returns for Ui.Seller.
                Ui.Until(delegate { return Ui.All<ConversationRow>(shell).Count == 3; });
                // The nickname and the ID label are found by their shown text. The ID label uses a
                // full-width colon.
                Assert.NotNull(Ui.Named(shell, "风雨江湖"));
                Assert.NotNull(Ui.Named(shell, "ID：10086"));
            }
        }

        [Fact]
        public void QuickSellPublishesAScreenshotAsAQuote()
        {
            bool published = false;
            using (Dialogs dialogs = new Dialogs())
            {
                // Stored drafts are cleared first. Otherwise the new form would offer to resume
                // another test's draft, adding a dialog and changing _tags.
                Ui.ClearDrafts();
                // The 800×600 shot is the first image. The last argument is the callback that sets
                // published once the quote is out.
                QuickSellForm form = new QuickSellForm(Ui.Seller, Ui.Profile(Ui.Seller), Ui.Shot(800, 600), null, delegate { published = true; });
                form.Show();
                // Recognition builds the title from the shot, so the title must name its size.
                string title = Ui.Recognised(form).Text;
                Assert.Contains("800×600", title);
                // The size tag comes first and the landscape tag second, because 800 is wider than
                // 600.
                Assert.Equal(new[] { "800×600", "横屏截图" }, Ui.Field<List<string>>(form, "_tags").GetRange(0, 2));
                // The draft id is read now because publishing disposes the form. Its image
                // directory is checked afterwards.
                string draftId = Ui.Field<string>(form, "_draftId");
                // Roles must be loaded before the zone is typed, so that 长安城 fills the account
                // from the seller's role there. Without that account the click would stop at the
                // role ID check.
                Ui.Until(delegate { return Ui.Field<bool>(form, "_rolesLoaded"); });

                Ui.Field<ComboBox>(form, "_zone").Text = "长安城";
                Ui.Field<TextBox>(form, "_price").Text = "120";
                Ui.Field<Button>(form, "_publishButton").PerformClick();
                // On success the form closes and is disposed, which marks the end of publishing.
                Ui.Until(delegate { return form.IsDisposed; });

                Assert.True(published);
                Assert.Equal("发布成功，正在审核中，结果会同步到「消息」。", dialogs.Last);
                // A published quote leaves no draft behind and removes the draft's image
                // directory.
                Assert.Null(DraftStore.Latest());
                Assert.False(Directory.Exists(DraftStore.ImageDir(draftId)));
                ApiResult messages = ApiClient.MessageList(Ui.Seller, 1);
                // The first entry of list is the newest message, which is the notice the service
                // adds for the submitted title.
                Dictionary<string, object> newest = (Dictionary<string, object>)JsonUtil.GetList(messages.Data, "list")[0];
                Assert.Equal("报价「" + title + "」已提交，正在审核。", JsonUtil.GetString(newest, "content"));
            }
        }

        [Fact]
        public void ImagesAreCapturedSwitchedDeletedAndCappedAtTen()
        {
            using (Dialogs dialogs = new Dialogs())
            {
                // A null shot opens the form with no image, so the two clicks below give exactly
                // two.
                QuickSellForm form = Ui.OpenSell(Ui.Seller, null);
                List<string> images = Ui.Field<List<string>>(form, "_images");
                Button more = (Button)Ui.Named(form, "继续截图");
                more.PerformClick();
                more.PerformClick();
                Assert.Equal(2, images.Count);
                Assert.True(form.Visible);
                // Button captures are full primary-screen shots, unlike the small Ui.Shot images.
                // The using block releases the file, which is deleted later.
                using (Image first = Image.FromFile(images[0])) Assert.Equal(Screen.PrimaryScreen.Bounds.Size, first.Size);

                ((Button)Ui.Named(form, "更换封面")).PerformClick();
                // With two images, changing the cover moves _cover from 0 to 1.
                Assert.Equal(1, Ui.Field<int>(form, "_cover"));

                // The × in the corner of the cover's thumbnail deletes it.
                string cover = images[1];
                Control thumb = Ui.Field<FlowLayoutPanel>(form, "_thumbs").Controls[1];
                // The press lands 5 pixels in from the thumbnail's top-right corner, where the ×
                // sits.
                Ui.Press(thumb, thumb.Width - 5, 5);
                Assert.Equal(new[] { images[0] }, images.ToArray());
                Assert.False(File.Exists(cover));
                // Deleting the cover at index 1 removes its file, leaves one image and moves the
                // cover back to index 0.
                Assert.Equal(0, Ui.Field<int>(form, "_cover"));

                while (images.Count < 10) form.AddScreenshot(Ui.Shot(40, 30));
                form.AddScreenshot(Ui.Shot(40, 30));
                Assert.Equal(10, images.Count);
                Assert.Equal("最多只能添加 10 张截图。", dialogs.Last);
                form.Close();
            }
        }

        [Fact]
        public void AnEditedFormSavesItsDraftAndAnEmptyFormResumesIt()
        {
            using (Dialogs dialogs = new Dialogs())
            {
                // A 640×480 shot seeds one image and a recognised title and tags.
                QuickSellForm first = Ui.OpenSell(Ui.Seller, Ui.Shot(640, 480));
                Ui.Recognised(first);
                // The recognised tags are copied now to compare with the resumed form.
                List<string> tags = new List<string>(Ui.Field<List<string>>(first, "_tags"));
                // Clicks the first tag chip. The check further down expects only the second and
                // third tags to be selected after this click.
                Ui.Click(Ui.Field<FlowLayoutPanel>(first, "_tagFlow").Controls[0]);
                // Buyer-price mode sets _priceMode to 1, which the resumed form must restore.
                Ui.Click(Ui.Named(first, "买家带价"));
                Ui.Field<ComboBox>(first, "_zone").Text = "建邺城";
                Ui.Field<TextBox>(first, "_account").Text = "55667788";
                Ui.Field<TextBox>(first, "_price").Text = "66";
                Ui.Field<ComboBox>(first, "_unit").SelectedIndex = 1;
                Ui.Field<TextBox>(first, "_title").Text = "自定义标题";
                // Drafts are saved after edits, not on the spot. The loop waits until the latest
                // draft carries the title, the last field set.
                Ui.Until(delegate
                {
                    QuotationDraft saved = DraftStore.Latest();
                    return saved != null && saved.Title == "自定义标题";
                });
                first.Close();

                // A form opened with no screenshot finds the draft and asks whether to resume it.
                // With Dialogs.Answer left unset, the draft is resumed.
                QuickSellForm second = new QuickSellForm(Ui.Seller, Ui.Profile(Ui.Seller), null, null, null);
                second.Show();
                Ui.Until(delegate { return Ui.Field<TextBox>(second, "_title").Text == "自定义标题"; });
                Assert.Equal("发现一份未完成的出货草稿，是否继续编辑？", dialogs.Last);
                Assert.Equal("建邺城", Ui.Field<ComboBox>(second, "_zone").Text);
                Assert.Equal("55667788", Ui.Field<TextBox>(second, "_account").Text);
                Assert.Equal("66", Ui.Field<TextBox>(second, "_price").Text);
                Assert.Equal(1, Ui.Field<ComboBox>(second, "_unit").SelectedIndex);
                Assert.Equal(1, Ui.Field<int>(second, "_priceMode"));
                // Every edited field comes back: zone, account, price, unit, price mode, the full
                // tag list, the selection and the one image.
                Assert.Equal(tags, Ui.Field<List<string>>(second, "_tags"));
                Assert.Equal(new HashSet<string>(tags.GetRange(1, 2)), Ui.Field<HashSet<string>>(second, "_selectedTags"));
                Assert.Single(Ui.Field<List<string>>(second, "_images"));
                second.Close();
            }
        }

        [Fact]
        public void ReadingAConversationClearsItsBadgeOnReload()
        {
            using (AppShell shell = new AppShell(Ui.Seller, Ui.Profile(Ui.Seller)))
            {
                shell.Show();
                Ui.Until(delegate { return Ui.All<ConversationRow>(shell).Count > 0; });
                // Picks any row with unread messages. Item reads the row's private _item.
                ConversationRow unread = Ui.All<ConversationRow>(shell).Find(delegate(ConversationRow row) { return Item(row).UnreadCount > 0; });
                long id = Item(unread).ConversationId;
                Ui.Click(unread);
                Ui.Until(delegate
                {
                    ConversationRow row = Ui.All<ConversationRow>(shell).Find(delegate(ConversationRow r) { return Item(r).ConversationId == id; });
                    // A reload replaces the rows, so success is a new row object for the same
                    // conversation with a zero count. row != unread excludes the old row, which
                    // still holds its old count.
                    return row != null && row != unread && Item(row).UnreadCount == 0;
                });
            }
        }

        [Fact]
        public void ImClientRaisesNoticesAndMessagesAndReconnects()
        {
            // Handlers can run off the test thread, hence the locks and Interlocked.
            List<bool> states = new List<bool>();
            List<MessageItem> notices = new List<MessageItem>();
            int messages = 0;
            using (ImClient client = new ImClient(Ui.Seller))
            {
                client.ConnectionChanged += delegate(bool connected) { lock (states) states.Add(connected); };
                client.NoticeReceived += delegate(MessageItem item) { lock (notices) notices.Add(item); };
                client.MessageReceived += delegate { Interlocked.Increment(ref messages); };
                client.Start();
                Ui.Until(delegate { lock (states) return states.Contains(true); });

                Dictionary<string, object> quote = new Dictionary<string, object>();
                quote["name"] = "实时通知测试";
                quote["image"] = "x";
                quote["game_zone_name"] = "长安城";
                quote["account"] = "12345678";
                quote["wechat"] = "fengyu_jh";
                quote["phone"] = "13800000001";
                quote["price"] = 10;
                // Adding a quote through the API must push exactly one notice to the connected
                // client.
                Assert.True(ApiClient.QuotationAdd(Ui.Seller, quote).Ok);
                Ui.Until(delegate { lock (notices) return notices.Count == 1; });
                Assert.Equal("报价审核中", notices[0].Title);
                Assert.Equal("报价「实时通知测试」已提交，正在审核。", notices[0].Content);

                // The stub posts a chat message into conversation 502, which raises
                // MessageReceived once.
                Ui.StubPost("/stub/conversations/502/messages", "{\"content\":\"还在吗\"}");
                Ui.Until(delegate { return messages == 1; });

                // The stub drops the seller's connection. The client must report false and then
                // true again, so the first three states are true, false, true.
                Ui.StubPost("/stub/im/drop/" + Ui.Seller, "{}");
                Ui.Until(delegate { lock (states) return states.Count >= 3 && states[states.Count - 1]; });
                Assert.Equal(new[] { true, false, true }, states.GetRange(0, 3));
            }
        }

        [Fact]
        public void PlatformPageWritesTheLoaderAndFallsBackToTheSystemBrowser()
        {
            // The loader is removed first so the test proves that Init writes it again.
            string loader = Path.Combine(AppConfig.DataDir, "WebView2", "WebView2Loader.dll");
            if (File.Exists(loader)) File.Delete(loader);
            using (Dialogs dialogs = new Dialogs())
            {
                AppBrowser.Init();
                // With no owner and no runtime, opening the site must fall back to the system
                // browser without showing any dialog.
                AppBrowser.Open(null, ConversationRow.SiteUrl, Ui.Seller);
                // No runtime here: the embedded page window never opens.
                Assert.Empty(dialogs.Seen);
            }
            // The loader resource is picked by pointer size: 8 bytes means a 64-bit process. The
            // written file must match its length.
            using (Stream embedded = typeof(AppBrowser).Assembly.GetManifestResourceStream(IntPtr.Size == 8 ? "MhxyShout.WebView2.Loader.x64.dll" : "MhxyShout.WebView2.Loader.x86.dll"))
            {
                Assert.Equal(embedded.Length, new FileInfo(loader).Length);
            }
            // WebView2 is not beside the program: Init resolved it from the embedded copy.
            Assert.False(File.Exists(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Microsoft.Web.WebView2.Core.dll")));
            Assert.Contains(AppDomain.CurrentDomain.GetAssemblies(), delegate(System.Reflection.Assembly a) { return a.GetName().Name == "Microsoft.Web.WebView2.Core"; });
        }

        [Fact]
        public void ApiClientReportsSuccessServiceErrorsOutagesAndBadBodies()
        {
            ApiResult ok = ApiClient.GetUserInfo(Ui.Seller);
            Assert.True(ok.Ok);
            Assert.Equal("风雨江湖", JsonUtil.GetString(ok.Data, "nickname"));

            // An unknown token is refused by the service with 401 and the login-expired text.
            ApiResult refused = ApiClient.GetUserInfo("unknown-token");
            Assert.Equal(401, refused.Code);
            Assert.Equal("登录已失效，请重新登录", refused.Msg);

            // Nothing listens on a fresh free port, so the rerouted call cannot connect and
            // reports -1 with the network-failure text.
            using (Reroute.To("/api/users/index", new Uri("http://127.0.0.1:" + FreePort() + "/")))
            {
                ApiResult down = ApiClient.GetUserInfo(Ui.Seller);
                Assert.Equal(-1, down.Code);
                Assert.Equal("网络连接失败，请检查网络后重试", down.Msg);
            }

            int port = FreePort();
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            try
            {
                // The listener answers one request with an HTML page instead of JSON. The reply
                // fails to parse and is reported as -1 with the parse-failure text.
                listener.BeginGetContext(delegate(IAsyncResult ar)
                {
                    HttpListenerContext context = listener.EndGetContext(ar);
                    byte[] page = Encoding.UTF8.GetBytes("<html>维护中</html>");
                    context.Response.OutputStream.Write(page, 0, page.Length);
                    context.Response.Close();
                }, null);
                using (Reroute.To("/api/users/index", new Uri("http://127.0.0.1:" + port + "/")))
                {
                    ApiResult garbled = ApiClient.GetUserInfo(Ui.Seller);
                    Assert.Equal(-1, garbled.Code);
                    Assert.Equal("接口返回数据解析失败", garbled.Msg);
                }
            }
            finally
            {
                // Closed in finally so the port is released even when an assertion fails.
                listener.Close();
            }
        }

        private static ImConversationItem Item(ConversationRow row)
        {
            return Ui.Field<ImConversationItem>(row, "_item");
        }

        /// <summary>
        /// Binding port 0 lets the system pick a free port. The probe is stopped at once, so the
        /// port is free but unreserved when returned.
        /// </summary>
        private static int FreePort()
        {
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }
    }
}
