using System;
using System.Collections.Generic;
using System.Globalization;

namespace MhxyShout
{
    /// <summary>
    /// The signed-in user, from the data of ApiClient.GetUserInfo.
    /// </summary>
    internal sealed class UserProfile
    {
        public string DisplayName = "";
        public string IdText = "";
        public string Phone = "";

        public static UserProfile Parse(Dictionary<string, object> data)
        {
            UserProfile profile = new UserProfile();
            profile.DisplayName = JsonUtil.GetString(data, "nickname");
            profile.IdText = "ID：" + JsonUtil.GetString(data, "id");
            profile.Phone = JsonUtil.GetString(data, "phone");
            return profile;
        }
    }

    /// <summary>识别结果：报价描述和亮点标签。</summary>
    internal sealed class AiDescResult
    {
        public string Desc = "";
        public List<string> Tags = new List<string>();

        public static AiDescResult Parse(Dictionary<string, object> data)
        {
            AiDescResult result = new AiDescResult();
            result.Desc = JsonUtil.GetString(data, "desc");
            List<object> tags = JsonUtil.GetList(data, "tags");
            if (tags != null)
            {
                foreach (object tag in tags) result.Tags.Add(Convert.ToString(tag));
            }
            return result;
        }
    }

    internal sealed class AiAuditResult
    {
        public bool Pass;

        public static AiAuditResult Parse(Dictionary<string, object> data)
        {
            AiAuditResult result = new AiAuditResult();
            result.Pass = JsonUtil.GetBool(data, "pass");
            return result;
        }
    }

    /// <summary>One item of ApiClient.ImConversationList's list.</summary>
    internal sealed class ImConversationItem
    {
        public long ConversationId;
        public string DisplayName = "";
        public string OtherAvatar = "";
        public string Preview = "";
        public int UnreadCount;
        /// <summary>MinValue when the item has no time.</summary>
        public DateTime LastMessageAt = DateTime.MinValue;

        public static ImConversationItem Parse(Dictionary<string, object> map)
        {
            ImConversationItem item = new ImConversationItem();
            long.TryParse(JsonUtil.GetString(map, "id"), out item.ConversationId);
            item.DisplayName = JsonUtil.GetString(map, "otherName");
            item.OtherAvatar = JsonUtil.GetString(map, "otherAvatar");
            item.Preview = JsonUtil.GetString(map, "lastMessage");
            item.UnreadCount = JsonUtil.GetInt(map, "unreadCount");
            DateTime at;
            if (DateTime.TryParse(JsonUtil.GetString(map, "lastMessageAt"), CultureInfo.InvariantCulture, DateTimeStyles.None, out at))
            {
                item.LastMessageAt = at;
            }
            return item;
        }
    }

    /// <summary>A message or notice for the user.</summary>
    internal sealed class MessageItem
    {
        public string Title = "";
        public string Content = "";

        public static MessageItem Parse(Dictionary<string, object> notice)
        {
            if (notice == null) return null;
            MessageItem item = new MessageItem();
            item.Title = JsonUtil.GetString(notice, "title");
            item.Content = JsonUtil.GetString(notice, "content");
            return item;
        }
    }

    internal static class MessageUtil
    {
        /// <summary>
        /// 刚刚 under a minute, N分钟前 under an hour, N小时前 under a day, 昨天 for the calendar day
        /// before today, else the date.
        /// </summary>
        public static string RelativeTime(DateTime time)
        {
            TimeSpan span = DateTime.Now - time;
            if (span.TotalMinutes < 1) return "刚刚";
            if (span.TotalHours < 1) return (int)span.TotalMinutes + "分钟前";
            if (span.TotalDays < 1) return (int)span.TotalHours + "小时前";
            if (time.Date == DateTime.Today.AddDays(-1)) return "昨天";
            return time.ToString("M月d日");
        }
    }
}
