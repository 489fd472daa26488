/*
 * Checks the rules the jobs rest on: the entry point's handling of bad or missing tokens, the
 * screenshot key reusing one quick-sell form, the order of publish checks, buyer-price mode, audit
 * refusal and audit outage, zone-to-account filling, JsonUtil's loose conversions and
 * MessageUtil's relative times. Like the job tests, it works through private fields by name and
 * reads dialog texts from a Dialogs scope.
 */
using System;
using System.Collections.Generic;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Xunit;

namespace MhxyShout.Tests
{
    /// <summary>The rules, branches and error paths that the jobs rest on.</summary>
    public class RuleTests
    {
        [Fact]
        public void StartRefusesATokenTheServiceRefuses()
        {
            using (Dialogs dialogs = new Dialogs())
            {
                // The entry point is invoked with an args array. A refused token and an empty
                // array each show one dialog, in that order.
                typeof(AppShell).Assembly.EntryPoint.Invoke(null, new object[] { new[] { "unknown-token" } });
                typeof(AppShell).Assembly.EntryPoint.Invoke(null, new object[] { new string[0] });
                Assert.Equal(new[] { "登录已失效，请重新登录", "缺少登录令牌，请以令牌作为第一个参数启动。" }, dialogs.Seen);
            }
        }

        [Fact]
        public void ShotKeyOpensOneQuickSellFormThenAddsToIt()
        {
            // Drafts are cleared so the first key press opens a fresh form instead of a resume
            // question.
            Ui.ClearDrafts();
            using (AppShell shell = new AppShell(Ui.Seller, Ui.Profile(Ui.Seller)))
            {
                shell.Show();
                Ui.ShotKey(shell);
                QuickSellForm form = Ui.Field<QuickSellForm>(shell, "_quickSell");
                Assert.True(form.Visible);
                // A key press on either the form or the shell adds to the same form instead of
                // opening another, so three presses give three images.
                Ui.ShotKey(form);
                Ui.ShotKey(shell);
                Assert.Same(form, Ui.Field<QuickSellForm>(shell, "_quickSell"));
                Assert.Equal(3, Ui.Field<List<string>>(form, "_images").Count);
                form.Close();
            }
        }

        [Fact]
        public void PublishRefusesAnIncompleteForm()
        {
            using (Dialogs dialogs = new Dialogs())
            {
                // Ui.NoWechat has no contact bound. Each click stops at the first unmet rule: no
                // image, no zone, no role ID, a bad price, and only then the missing contact.
                QuickSellForm form = Ui.OpenSell(Ui.NoWechat, null);
                Button publish = Ui.Field<Button>(form, "_publishButton");
                Ui.Field<ComboBox>(form, "_zone").Text = "";
                publish.PerformClick();
                form.AddScreenshot(Ui.Shot(60, 40));
                publish.PerformClick();
                Ui.Field<ComboBox>(form, "_zone").Text = "长安城";
                publish.PerformClick();
                Ui.Field<TextBox>(form, "_account").Text = "999";
                // -5 is refused as a price. "1,200.50" with a group separator passes, so the last
                // click gets as far as the contact check.
                Ui.Field<TextBox>(form, "_price").Text = "-5";
                publish.PerformClick();
                Ui.Field<TextBox>(form, "_price").Text = "1,200.50";
                publish.PerformClick();
                Assert.Equal(new[]
                {
                    "请先按截图快捷键，或点击「继续截图」。", "请填写所在大区。", "请填写角色 ID。", "请填写正确的价格。",
                    "当前账号未绑定微信号或手机号，请先到平台【我的】页面完善资料后再发布。"
                }, dialogs.Seen);
                form.Close();

                // With both contacts, a blank title is refused last.
                form = Ui.OpenSell(Ui.Seller, Ui.Shot(60, 40));
                Ui.Recognised(form).Text = "";
                Ui.Field<ComboBox>(form, "_zone").Text = "长安城";
                Ui.Field<TextBox>(form, "_price").Text = "5";
                Ui.Field<Button>(form, "_publishButton").PerformClick();
                Assert.Equal("请填写报价描述。", dialogs.Last);
                form.Close();
            }
        }

        [Fact]
        public void BuyerPriceModeHidesThePriceAndSendsZero()
        {
            using (Dialogs dialogs = new Dialogs())
            {
                QuickSellForm form = Ui.OpenSell(Ui.Seller, Ui.Shot(300, 500));
                Ui.Recognised(form);
                TextBox price = Ui.Field<TextBox>(form, "_price");
                // Text that is not a price is entered first. Buyer-price mode hides the box and
                // sends zero, so this text does not block publishing.
                price.Text = "不是价格";
                Ui.Click(Ui.Named(form, "买家带价"));
                Assert.False(price.Visible);
                Ui.Field<ComboBox>(form, "_zone").Text = "傲来国";
                Ui.Field<Button>(form, "_publishButton").PerformClick();
                Ui.Until(delegate { return form.IsDisposed; });
                Assert.Equal("发布成功，正在审核中，结果会同步到「消息」。", dialogs.Last);
            }
        }

        [Fact]
        public void AuditRefusalStopsPublishingAndAnAuditOutageAsksFirst()
        {
            using (Dialogs dialogs = new Dialogs())
            {
                QuickSellForm form = Ui.OpenSell(Ui.Seller, Ui.Shot(300, 200));
                TextBox title = Ui.Recognised(form);
                Ui.Field<ComboBox>(form, "_zone").Text = "长安城";
                Ui.Field<TextBox>(form, "_price").Text = "30";
                // The test audit service refuses this title. The refusal shows a dialog, sets the
                // status line and leaves the form open and no longer busy.
                title.Text = "1111";
                Ui.Field<Button>(form, "_publishButton").PerformClick();
                Ui.Until(delegate { return !Ui.Field<bool>(form, "_busy"); });
                Assert.Equal("审核未通过", dialogs.Last);
                Assert.Equal("审核未通过，请更换图片或修改标题后重试", Ui.Field<Label>(form, "_status").Text);

                title.Text = "全服第一的角色";
                // Answering No to the outage question keeps the form open and unpublished.
                dialogs.Answer = DialogResult.No;
                // The audit path is pointed at loopback port 1, so the audit call cannot connect.
                using (Reroute.To("/ai/quotation/audit", new Uri("http://127.0.0.1:1/")))
                {
                    Ui.Field<Button>(form, "_publishButton").PerformClick();
                    Ui.Until(delegate { return !Ui.Field<bool>(form, "_busy"); });
                }
                Assert.Equal("审核服务暂时不可用，是否继续发布？审核结果以平台为准。", dialogs.Last);
                Assert.False(form.IsDisposed);
                Assert.False(Ui.Field<bool>(form, "_published"));
                form.Close();
            }
        }

        [Fact]
        public void ZoneChoiceFillsAndClearsTheAccount()
        {
            QuickSellForm form = Ui.OpenSell(Ui.Seller, null);
            ComboBox zone = Ui.Field<ComboBox>(form, "_zone");
            TextBox account = Ui.Field<TextBox>(form, "_account");
            // Picking 长安城 from the list fills the account with the seller's role ID there.
            zone.SelectedIndex = zone.Items.IndexOf("长安城");
            Assert.Equal("12345678", account.Text);
            // A zone picked from the list with no role clears the account; a typed one keeps it.
            zone.SelectedIndex = zone.Items.IndexOf("建邺城");
            Assert.Equal("", account.Text);
            account.Text = "777";
            zone.Text = "朱紫国";
            Assert.Equal("777", account.Text);
            // Typing a zone that has a role fills the account, replacing the typed 777.
            zone.Text = "傲来国";
            Assert.Equal("23456789", account.Text);
            form.Close();
        }

        [Fact]
        public void JsonUtilConvertsLooselyAndNeverThrows()
        {
            // The serializer returns strings, numbers, lists, nested dictionaries and null, so
            // each getter is also tried on values of the wrong type.
            Dictionary<string, object> d = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(
                "{\"n\":\"12\",\"word\":\"x\",\"big\":99999999999,\"t\":\"true\",\"one\":\"1\",\"two\":2,\"s\":\"abc\",\"arr\":[1,2],\"obj\":{\"a\":1},\"nil\":null}");
            // GetInt parses numeric strings, so "12" gives 12. It returns 0 for a word, for
            // 99999999999, which is past int range, and for a null dictionary.
            Assert.Equal(12, JsonUtil.GetInt(d, "n"));
            Assert.Equal(0, JsonUtil.GetInt(d, "word"));
            Assert.Equal(0, JsonUtil.GetInt(d, "big"));
            Assert.Equal(0, JsonUtil.GetInt(null, "n"));
            // GetBool is true for the string "true" and for the number 2, but false for the string
            // "1".
            Assert.True(JsonUtil.GetBool(d, "t"));
            Assert.False(JsonUtil.GetBool(d, "one"));
            Assert.True(JsonUtil.GetBool(d, "two"));
            // GetList and GetDict return null when the value has another type. GetString returns
            // an empty string for null and for missing keys.
            Assert.Null(JsonUtil.GetList(d, "s"));
            Assert.Equal(new List<object> { 1, 2 }, JsonUtil.GetList(d, "arr"));
            Assert.Null(JsonUtil.GetDict(d, "arr"));
            Assert.Equal(1, JsonUtil.GetInt(JsonUtil.GetDict(d, "obj"), "a"));
            Assert.Equal("", JsonUtil.GetString(d, "nil"));
            Assert.Equal("", JsonUtil.GetString(d, "missing"));
        }

        [Fact]
        public void RelativeTimeCoversEachRange()
        {
            // Under a minute reads 刚刚. 5.5 minutes floors to 5分钟前 and 3.5 hours to 3小时前.
            Assert.Equal("刚刚", MessageUtil.RelativeTime(DateTime.Now.AddSeconds(-20)));
            Assert.Equal("5分钟前", MessageUtil.RelativeTime(DateTime.Now.AddMinutes(-5.5)));
            Assert.Equal("3小时前", MessageUtil.RelativeTime(DateTime.Now.AddHours(-3.5)));
            // Yesterday's midnight reads 昨天. Three days back reads as month and day, with no
            // leading zeros and no year.
            Assert.Equal("昨天", MessageUtil.RelativeTime(DateTime.Today.AddDays(-1)));
            DateTime older = DateTime.Today.AddDays(-3);
            Assert.Equal(older.Month + "月" + older.Day + "日", MessageUtil.RelativeTime(older));
        }
    }
}
