/*
 * Wraps the price-query HTTP API: each public method builds a body for one endpoint and funnels
 * into Request, or into UploadImage's own multipart path, which sends it with the shared device
 * and token headers and turns every reply or failure into an ApiResult. JSON bodies that go
 * through Post get a seconds-since-epoch timestamp and a sign field before serialization. Replies
 * are read as JSON objects by Parse, and JsonUtil's tolerant getters read fields from them without
 * throwing. Network, HTTP and parse failures come back as Code -1 or as the code in an error body,
 * with a message in Msg.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Net;
using System.IO;
using System.Web.Script.Serialization;

namespace MhxyShout
{
    /// <summary>
    /// Outcome of one call. Code is the server's "code" field, 0 when that field is missing or not
    /// numeric, and -1 when the client itself failed to send, receive or parse; only 200 counts as
    /// Ok.
    /// </summary>
    internal sealed class ApiResult
    {
        public int Code;
        public string Msg = "";
        /// <summary>
        /// The "data" object of the reply, null when it is absent or is not a JSON object, so an
        /// array under "data" is only reachable through Root.
        /// </summary>
        public Dictionary<string, object> Data;
        /// <summary>
        /// The whole parsed reply, for callers that need keys outside "data".
        /// </summary>
        public Dictionary<string, object> Root;
        public bool Ok { get { return Code == 200; } }
    }

    /// <summary>
    /// Null-tolerant readers for dictionaries produced by JavaScriptSerializer: a null map, missing
    /// key or null value yields a default instead of an exception.
    /// </summary>
    internal static class JsonUtil
    {
        public static string GetString(Dictionary<string, object> dict, string key)
        {
            if (dict == null || !dict.ContainsKey(key) || dict[key] == null) return "";
            // Any non-null value is converted, so a number 200 becomes "200".
            return Convert.ToString(dict[key]);
        }

        public static int GetInt(Dictionary<string, object> dict, string key)
        {
            if (dict == null || !dict.ContainsKey(key) || dict[key] == null) return 0;
            // Numeric strings convert too ("200" gives 200); values that fail conversion or
            // overflow int give 0.
            try { return Convert.ToInt32(dict[key]); } catch { return 0; }
        }

        public static bool GetBool(Dictionary<string, object> dict, string key)
        {
            if (dict == null || !dict.ContainsKey(key) || dict[key] == null) return false;
            // Strings "true" and "false" and numbers convert, with nonzero meaning true; a string
            // such as "1" fails conversion and gives false.
            try { return Convert.ToBoolean(dict[key]); } catch { return false; }
        }

        public static Dictionary<string, object> GetDict(Dictionary<string, object> dict, string key)
        {
            if (dict == null || !dict.ContainsKey(key)) return null;
            // Null when the value is not a JSON object, for example a string or an array.
            return dict[key] as Dictionary<string, object>;
        }

        public static List<object> GetList(Dictionary<string, object> dict, string key)
        {
            if (dict == null || !dict.ContainsKey(key) || dict[key] == null) return null;
            List<object> result = dict[key] as List<object>;
            if (result != null) return result;
            string text = dict[key] as string;
            // A string is itself enumerable, so without this check "abc" would come back as a list
            // of three chars; strings give null instead.
            if (text != null) return null;
            // Other enumerables, such as object arrays, are copied element by element into a new
            // list.
            System.Collections.IEnumerable enumerable = dict[key] as System.Collections.IEnumerable;
            if (enumerable == null) return null;
            result = new List<object>();
            foreach (object item in enumerable) result.Add(item);
            return result;
        }
    }

    internal static class ApiClient
    {
        /// <summary>
        /// Read from configuration with a built-in default; each request path, which begins with a
        /// slash, is appended directly, so a trailing slash here would give a double slash.
        /// </summary>
        public static readonly string BaseUrl = AppConfig.Setting("ApiBaseUrl", "https://price-query.example/tt-price-query-api");
        /// <summary>
        /// One serializer instance serves every call, both for writing bodies and for parsing
        /// replies.
        /// </summary>
        private static readonly JavaScriptSerializer Serializer = new JavaScriptSerializer();

        static ApiClient()
        {
            try
            {
                // Replaces the process-wide protocol set with TLS 1.2 alone before any request is
                // made; if this throws, the error is ignored and the defaults stay.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            }
            catch
            {
            }
        }

        public static ApiResult GetUserInfo(string token)
        {
            return Post("/api/users/index", new Dictionary<string, object>(), token);
        }

        public static ApiResult CreateQrCode()
        {
            var body = new Dictionary<string, object>();
            body["clientName"] = "电脑喊话助手";
            return Post("/app/login/pc/qrcode", body, null);
        }

        public static ApiResult SendFeedback(string app, string version, string content)
        {
            var body = new Dictionary<string, object>();
            body["app"] = app;
            body["version"] = version;
            body["deviceId"] = AppConfig.DeviceId;
            body["content"] = content;
            return Post("/app/tool/feedback", body, null);
        }

        public static ApiResult ShoutMultiStatus(string token)
        {
            return Post("/api/tools/shout/multi/status", new Dictionary<string, object>(), token);
        }

        public static ApiResult ShoutMultiUnlock(string token, string plan)
        {
            var body = new Dictionary<string, object>();
            body["plan"] = plan;
            return Post("/api/tools/shout/multi/unlock", body, token);
        }

        public static ApiResult CreateCustomQrCode()
        {
            return Post("/app/login/custom/qrcode", new Dictionary<string, object>(), null);
        }

        public static ApiResult UploadImage(string token, string filePath)
        {
            ApiResult result = new ApiResult();
            // The boundary is a fixed prefix plus the current tick count in hex, so it changes on
            // each call and is unlikely to appear inside the file bytes.
            string boundary = "----MHXY" + DateTime.Now.Ticks.ToString("x");
            try
            {
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(BaseUrl + "/api/aliyun/oss/upload");
                req.Method = "POST";
                req.Timeout = 60000;
                req.ReadWriteTimeout = 60000;
                req.UserAgent = "MHXYShoutHelper/1.0";
                req.ContentType = "multipart/form-data; boundary=" + boundary;
                // Same header set as Request, because this path builds its own HttpWebRequest
                // instead of going through it.
                req.Headers["X-Device-Id"] = AppConfig.DeviceId;
                req.Headers["X-Device-Fp"] = Uri.EscapeDataString("pc|windows|" + Environment.OSVersion.VersionString);
                req.Headers["clientApp"] = "3";
                req.Headers["appType"] = "h5";
                if (!string.IsNullOrEmpty(token))
                {
                    req.Headers["Authorization"] = "Bearer " + token;
                    req.Headers["token"] = token;
                }

                // The file is opened before the request stream, so a missing file fails with Code
                // -1 before any bytes are sent.
                using (FileStream fs = File.OpenRead(filePath))
                using (Stream requestStream = req.GetRequestStream())
                {
                    // Multipart layout: opening boundary line, part headers with the file name, a
                    // blank line, the raw file bytes, then the closing boundary ending in "--".
                    string head = "--" + boundary + "\r\n"
                        + "Content-Disposition: form-data; name=\"file\"; filename=\"" + Path.GetFileName(filePath) + "\"\r\n"
                        + "Content-Type: image/png\r\n\r\n";
                    byte[] headBytes = Encoding.UTF8.GetBytes(head);
                    requestStream.Write(headBytes, 0, headBytes.Length);

                    // File bytes are copied in 80 KB chunks so the whole image is never held in
                    // memory at once.
                    byte[] buffer = new byte[81920];
                    int read;
                    while ((read = fs.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        requestStream.Write(buffer, 0, read);
                    }

                    byte[] tail = Encoding.UTF8.GetBytes("\r\n--" + boundary + "--\r\n");
                    requestStream.Write(tail, 0, tail.Length);
                }

                using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
                using (StreamReader reader = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                {
                    result = Parse(reader.ReadToEnd());
                }
            }
            catch (WebException wex)
            {
                // HTTP error statuses arrive as WebException; its body, if any, is still parsed so
                // the server's own code and msg reach the caller.
                result = FromWebException(wex);
            }
            catch (Exception ex)
            {
                result.Code = -1;
                result.Msg = "上传失败：" + ex.Message;
            }
            return result;
        }

        public static ApiResult AiDesc(string imageUrl)
        {
            var body = new Dictionary<string, object>();
            body["image"] = imageUrl;
            // The same timestamp and sign fields that Post adds, built here because these two
            // calls go straight to Request with no token.
            body["timestamp"] = (long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds;
            body["sign"] = "sign";
            // 60-second timeout, four times the 15-second default used by most calls.
            return Request("POST", "/ai/quotation/desc", Serializer.Serialize(body), null, 60000);
        }

        public static ApiResult AiAudit(string imageUrl, string name)
        {
            var body = new Dictionary<string, object>();
            body["image"] = imageUrl;
            body["name"] = name ?? "";
            body["timestamp"] = (long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds;
            body["sign"] = "sign";
            return Request("POST", "/ai/quotation/audit", Serializer.Serialize(body), null, 60000);
        }

        public static ApiResult QuotationAdd(string token, Dictionary<string, object> body)
        {
            // Post writes timestamp and sign into this dictionary, so the caller's own body object
            // gains those keys.
            return Post("/api/users/quotationAdd", body, token, 60000);
        }

        public static ApiResult ZoneAll(string token)
        {
            return Post("/api/mini/zone/all/list", new Dictionary<string, object>(), token);
        }

        public static ApiResult AccountList(string token)
        {
            var body = new Dictionary<string, object>();
            body["page"] = 1;
            // A fixed first page of up to 100 accounts; accounts beyond that are not fetched by
            // this call.
            body["limit"] = 100;
            return Post("/api/users/accountList", body, token);
        }

        public static ApiResult MessageList(string token, int page)
        {
            var body = new Dictionary<string, object>();
            body["page"] = page;
            body["limit"] = 10;
            return Post("/api/message/list", body, token);
        }

        public static ApiResult MessageUnread(string token)
        {
            return Post("/api/message/not/see/count", new Dictionary<string, object>(), token);
        }

        public static ApiResult MessageInfo(string token, long id)
        {
            // The id goes into the path, not the body.
            return Post("/api/message/info/" + id, new Dictionary<string, object>(), token);
        }

        public static ApiResult MessageReadAll(string token)
        {
            return Post("/api/message/read/all", new Dictionary<string, object>(), token);
        }

        public static ApiResult ImConversationList(string token)
        {
            return Post("/api/im/conversation/list", new Dictionary<string, object>(), token);
        }

        public static ApiResult ImUnread(string token)
        {
            return Post("/api/im/unread/count", new Dictionary<string, object>(), token);
        }

        public static ApiResult ImConversationRead(string token, long conversationId)
        {
            var body = new Dictionary<string, object>();
            body["conversationId"] = conversationId;
            return Post("/api/im/conversation/read", body, token);
        }

        public static ApiResult StudioMine(string token)
        {
            var body = new Dictionary<string, object>();
            body["page"] = 1;
            body["type"] = 0;
            return Post("/api/studio/mine", body, token);
        }

        public static ApiResult PollQrCode(string uuid)
        {
            // The uuid is percent-escaped into the query string; GET sends no body.
            return Get("/app/login/pc/status?uuid=" + Uri.EscapeDataString(uuid), null);
        }

        private static ApiResult Post(string path, Dictionary<string, object> body, string token)
        {
            return Post(path, body, token, 15000);
        }

        private static ApiResult Post(string path, Dictionary<string, object> body, string token, int timeoutMs)
        {
            // Whole seconds since the Unix epoch in UTC; the long cast truncates, so 100.9 seconds
            // becomes 100. Any timestamp or sign already in the body is overwritten.
            body["timestamp"] = (long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds;
            body["sign"] = "sign";
            return Request("POST", path, Serializer.Serialize(body), token, timeoutMs);
        }

        private static ApiResult Get(string path, string token)
        {
            return Request("GET", path, null, token, 15000);
        }

        private static ApiResult Request(string method, string path, string body, string token)
        {
            return Request(method, path, body, token, 15000);
        }

        /// <summary>
        /// Shared send path: builds the request, writes the UTF-8 body when present, reads the
        /// reply as UTF-8 and parses it. Timeout bounds getting the response and the request
        /// stream, ReadWriteTimeout bounds each stream read or write.
        /// </summary>
        private static ApiResult Request(string method, string path, string body, string token, int timeoutMs)
        {
            ApiResult result = new ApiResult();
            try
            {
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(BaseUrl + path);
                req.Method = method;
                req.Timeout = timeoutMs;
                req.ReadWriteTimeout = timeoutMs;
                req.UserAgent = "MHXYShoutHelper/1.0";
                req.ContentType = "application/json;charset=utf-8";
                req.Headers["X-Device-Id"] = AppConfig.DeviceId;
                // The fingerprint is percent-escaped, so the spaces in the OS version string and
                // the pipe separators travel as %20 and %7C.
                req.Headers["X-Device-Fp"] = Uri.EscapeDataString("pc|windows|" + Environment.OSVersion.VersionString);
                req.Headers["clientApp"] = "3";
                req.Headers["appType"] = "h5";
                // A token is sent twice: as a Bearer Authorization header and as a plain token
                // header.
                if (!string.IsNullOrEmpty(token))
                {
                    req.Headers["Authorization"] = "Bearer " + token;
                    req.Headers["token"] = token;
                }
                if (body != null)
                {
                    byte[] data = Encoding.UTF8.GetBytes(body);
                    // ContentLength has to be set before GetRequestStream; it is the UTF-8 byte
                    // count, which for Chinese text exceeds the character count.
                    req.ContentLength = data.Length;
                    using (Stream s = req.GetRequestStream()) s.Write(data, 0, data.Length);
                }
                using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
                using (StreamReader reader = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                {
                    result = Parse(reader.ReadToEnd());
                }
            }
            catch (WebException ex)
            {
                result = FromWebException(ex);
            }
            catch (Exception ex)
            {
                // Any other exception, such as an invalid URI, becomes Code -1 with its message
                // appended.
                result.Code = -1;
                result.Msg = "请求失败：" + ex.Message;
            }
            return result;
        }

        /// <summary>
        /// An error response with a body is parsed like a normal reply, so a 500 status carrying a
        /// JSON code of 500 yields Code 500; no response at all, as on a DNS failure or timeout,
        /// yields Code -1.
        /// </summary>
        private static ApiResult FromWebException(WebException ex)
        {
            ApiResult result = new ApiResult();
            try
            {
                if (ex.Response != null)
                {
                    using (StreamReader reader = new StreamReader(ex.Response.GetResponseStream(), Encoding.UTF8))
                    {
                        result = Parse(reader.ReadToEnd());
                    }
                }
                else
                {
                    result.Code = -1;
                    result.Msg = "网络连接失败，请检查网络后重试";
                }
            }
            catch
            {
                // A failure while reading the error body itself is reported as the same network
                // failure.
                result.Code = -1;
                result.Msg = "网络连接失败，请检查网络后重试";
            }
            return result;
        }

        private static ApiResult Parse(string json)
        {
            ApiResult result = new ApiResult();
            try
            {
                // Input "null" deserializes to null and is handled below; malformed JSON throws
                // and lands in the catch.
                Dictionary<string, object> dict = Serializer.Deserialize<Dictionary<string, object>>(json);
                if (dict == null)
                {
                    result.Code = -1;
                    result.Msg = "接口返回数据异常";
                    return result;
                }
                // A reply without "code" gets Code 0 and so is not Ok.
                result.Code = JsonUtil.GetInt(dict, "code");
                result.Msg = JsonUtil.GetString(dict, "msg");
                result.Data = JsonUtil.GetDict(dict, "data");
                result.Root = dict;
            }
            catch
            {
                result.Code = -1;
                result.Msg = "接口返回数据解析失败";
            }
            return result;
        }
    }
}
