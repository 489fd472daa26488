using System;
using System.Windows.Forms;

namespace MhxyShout
{
    internal static class Program
    {
        /// <summary>
        /// The user's token is the first argument. Without one, or with one the service refuses,
        /// the program says so and exits.
        /// </summary>
        [STAThread]
        private static void Main(string[] args)
        {
            // This must run before any method that references WebView2 types.
            AppBrowser.Init();
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            string token = args.Length > 0 ? args[0].Trim() : "";
            if (token.Length == 0)
            {
                MessageBox.Show("缺少登录令牌，请以令牌作为第一个参数启动。", "喊话助手", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            ApiResult r = ApiClient.GetUserInfo(token);
            if (!r.Ok || r.Data == null)
            {
                MessageBox.Show(string.IsNullOrEmpty(r.Msg) ? "登录已失效，请重新登录。" : r.Msg, "喊话助手", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            Application.Run(new AppShell(token, UserProfile.Parse(r.Data)));
        }
    }
}
