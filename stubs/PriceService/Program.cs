// PriceService: a stand-in for the trading platform's service, so that MhxyShout can run and be
// tested on this machine. It is not the real service: its own code, written from what ApiClient,
// ImClient and ConversationRow send and read. State lives in memory, seeded from seed.json.
// Image recognition, sign-in and billing are plain stand-ins (see README.md).
// Usage: dotnet PriceService.dll <port>   (listens on 127.0.0.1:<port> only)
using System.Globalization;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json.Nodes;

int port = args.Length > 0 ? int.Parse(args[0]) : 5087;
var app = WebApplication.CreateBuilder().Build();
app.Urls.Add("http://127.0.0.1:" + port);
app.UseWebSockets();

var store = new Store(JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "seed.json"))));
const string Api = "/tt-price-query-api";

IResult Ok(object data) => Results.Json(new { code = 200, msg = "success", data });
IResult Fail(int code, string msg, int http = 200) => Results.Json(new { code, msg, data = (object)null }, statusCode: http);
string Base(HttpContext ctx) => ctx.Request.Scheme + "://" + ctx.Request.Host;

// A route for the signed-in user: an unknown token gets HTTP 401 with the service's own code and msg.
void UserRoute(string path, Func<User, JsonObject, HttpContext, IResult> handler) =>
    app.MapPost(Api + path, async (HttpContext ctx) =>
    {
        JsonObject body = await ReadBody(ctx);
        User user = store.Find(ctx.Request.Headers["token"]);
        if (user == null) return Fail(401, "登录已失效，请重新登录", 401);
        lock (store) return handler(user, body, ctx);
    });

void OpenRoute(string path, Func<JsonObject, HttpContext, IResult> handler) =>
    app.MapPost(Api + path, async (HttpContext ctx) =>
    {
        JsonObject body = await ReadBody(ctx);
        lock (store) return handler(body, ctx);
    });

UserRoute("/api/users/index", (u, b, c) => Ok(new { id = u.Id, nickname = u.Nickname, phone = u.Phone, wechat = u.Wechat }));
UserRoute("/api/mini/zone/all/list", (u, b, c) => Ok(new { list = store.Zones.Select(z => new { name = z }) }));
UserRoute("/api/users/accountList", (u, b, c) => Ok(new { list = u.Accounts, total = u.Accounts.AsArray().Count }));
UserRoute("/api/studio/mine", (u, b, c) => Ok(new { list = u.Studios }));

app.MapPost(Api + "/api/aliyun/oss/upload", async (HttpContext ctx) =>
{
    if (store.Find(ctx.Request.Headers["token"]) == null) return Fail(401, "登录已失效，请重新登录", 401);
    IFormFile file = ctx.Request.HasFormContentType ? (await ctx.Request.ReadFormAsync()).Files["file"] : null;
    if (file == null || file.Length == 0) return Fail(400, "缺少上传文件 file");
    using var copy = new MemoryStream();
    await file.CopyToAsync(copy);
    lock (store)
    {
        Upload upload = new Upload { Data = copy.ToArray(), Seq = store.Uploads.Count + 1 };
        upload.Url = Base(ctx) + "/files/" + upload.Seq + ".png";
        store.Uploads[upload.Url] = upload;
        return Results.Json(new { code = 200, msg = "success", url = upload.Url, data = new { url = upload.Url } });
    }
});
app.MapGet("/files/{seq:int}.png", (HttpContext ctx, int seq) =>
{
    lock (store)
    {
        Upload upload = store.Uploads.Values.FirstOrDefault(x => x.Seq == seq);
        return upload == null ? Results.NotFound() : Results.Bytes(upload.Data, "image/png");
    }
});
app.MapGet("/avatars/{name}", (string name) =>
{
    string path = Path.Combine(AppContext.BaseDirectory, "avatars", Path.GetFileName(name));
    return File.Exists(path) ? Results.File(path, "image/png") : Results.NotFound();
});

// Recognition stand-in: computed from the uploaded image (its PNG size and upload order).
OpenRoute("/ai/quotation/desc", (b, c) =>
{
    if (!store.Uploads.TryGetValue(Str(b, "image"), out Upload img)) return Fail(404, "图片不存在");
    string size = img.Width + "×" + img.Height;
    return Ok(new
    {
        desc = "第" + img.Seq + "张截图 " + size + " 角色展示",
        tags = new[] { size, img.Width >= img.Height ? "横屏截图" : "竖屏截图", "第" + img.Seq + "张" }
    });
});
OpenRoute("/ai/quotation/audit", (b, c) =>
{
    string name = Str(b, "name").Trim();
    bool meaningless = name.Length == 0 || name.Distinct().Count() == 1
                       || name.All(ch => char.IsDigit(ch) || char.IsPunctuation(ch) || char.IsSymbol(ch) || char.IsWhiteSpace(ch));
    return Ok(new { pass = !meaningless && store.Uploads.ContainsKey(Str(b, "image")) });
});

UserRoute("/api/users/quotationAdd", (u, b, c) =>
{
    foreach (string field in new[] { "name", "image", "game_zone_name", "account", "wechat", "phone" })
    {
        if (Str(b, field).Trim().Length == 0) return Fail(400, "缺少参数：" + field);
    }
    decimal.TryParse(Str(b, "price"), NumberStyles.Number, CultureInfo.InvariantCulture, out decimal price);
    if (Str(b, "priceMode") != "1" && price <= 0) return Fail(400, "缺少参数：price");
    long id = store.NextId();
    u.Quotes.Add(new JsonObject { ["id"] = id, ["status"] = 2, ["body"] = b.DeepClone() });
    Message message = new Message { Id = store.NextId(), Title = "报价审核中", Content = "报价「" + Str(b, "name") + "」已提交，正在审核。", CreatedAt = DateTime.Now };
    u.Messages.Add(message);
    Push(u, new JsonObject { ["type"] = "notice", ["notice"] = message.ToJson() });
    return Ok(new { id, status = 2 });
});

UserRoute("/api/message/list", (u, b, c) =>
{
    int page = Math.Max(1, Int(b, "page")), limit = Math.Max(1, Int(b, "limit"));
    var list = u.Messages.OrderByDescending(m => m.Id).Skip((page - 1) * limit).Take(limit).Select(m => m.ToJson());
    return Ok(new { list, total = u.Messages.Count });
});
UserRoute("/api/message/not/see/count", (u, b, c) => Ok(new { count = u.Messages.Count(m => !m.Seen) }));
app.MapPost(Api + "/api/message/info/{id:long}", (HttpContext ctx, long id) =>
{
    User u = store.Find(ctx.Request.Headers["token"]);
    if (u == null) return Fail(401, "登录已失效，请重新登录", 401);
    lock (store)
    {
        Message m = u.Messages.FirstOrDefault(x => x.Id == id);
        if (m == null) return Fail(404, "消息不存在");
        m.Seen = true;
        return Ok(m.ToJson());
    }
});
UserRoute("/api/message/read/all", (u, b, c) =>
{
    u.Messages.ForEach(m => m.Seen = true);
    return Ok(new { count = 0 });
});

UserRoute("/api/im/conversation/list", (u, b, c) =>
    Ok(new { list = u.Conversations.OrderByDescending(x => x.LastMessageAt).Select(x => x.ToJson(Base(c))) }));
UserRoute("/api/im/unread/count", (u, b, c) => Ok(new { count = u.Conversations.Sum(x => x.UnreadCount) }));
UserRoute("/api/im/conversation/read", (u, b, c) =>
{
    Conversation conv = u.Conversations.FirstOrDefault(x => x.Id.ToString() == Str(b, "conversationId"));
    if (conv == null) return Fail(404, "会话不存在");
    conv.UnreadCount = 0;
    return Ok(new { id = conv.Id });
});

// Sign-in is not rebuilt: a code is issued and always reported as still waiting.
OpenRoute("/app/login/pc/qrcode", (b, c) => Ok(store.NewQrCode(Base(c))));
OpenRoute("/app/login/custom/qrcode", (b, c) => Ok(store.NewQrCode(Base(c))));
app.MapGet(Api + "/app/login/pc/status", (string uuid) =>
{
    lock (store) return store.QrCodes.Contains(uuid ?? "") ? Ok(new { uuid, status = "waiting" }) : Fail(404, "二维码不存在或已过期");
});

// Billing stand-in: never unlocked, and unlocking is always refused as unpaid.
UserRoute("/api/tools/shout/multi/status", (u, b, c) => Ok(new { unlocked = false }));
UserRoute("/api/tools/shout/multi/unlock", (u, b, c) => Fail(402, "未支付，无法解锁"));

OpenRoute("/app/tool/feedback", (b, c) =>
{
    if (Str(b, "content").Trim().Length == 0) return Fail(400, "反馈内容不能为空");
    store.Feedback.Add(b.DeepClone());
    return Ok(new { id = store.Feedback.Count });
});

app.Map(Api + "/im/ws/{token}", async (HttpContext ctx, string token) =>
{
    User u = store.Find(token);
    if (!ctx.WebSockets.IsWebSocketRequest) { ctx.Response.StatusCode = 400; return; }
    if (u == null) { ctx.Response.StatusCode = 401; return; }
    Peer peer = new Peer { Socket = await ctx.WebSockets.AcceptWebSocketAsync() };
    lock (store) u.Peers.Add(peer);
    byte[] buffer = new byte[4096];
    try
    {
        while (peer.Socket.State == WebSocketState.Open)
        {
            WebSocketReceiveResult r = await peer.Socket.ReceiveAsync(buffer, CancellationToken.None);
            if (r.MessageType == WebSocketMessageType.Close) break;
            if (Encoding.UTF8.GetString(buffer, 0, r.Count) == "ping") await peer.Send("pong");
        }
    }
    catch (Exception)
    {
    }
    lock (store) u.Peers.Remove(peer);
});

// Standing in for the buyer's app: the other party writes in a conversation.
app.MapPost("/stub/conversations/{id:long}/messages", async (HttpContext ctx, long id) =>
{
    JsonObject body = await ReadBody(ctx);
    lock (store)
    {
        foreach (User u in store.Users)
        {
            Conversation conv = u.Conversations.FirstOrDefault(x => x.Id == id);
            if (conv == null) continue;
            conv.LastMessage = Str(body, "content");
            conv.LastMessageAt = DateTime.Now;
            conv.UnreadCount++;
            Push(u, new JsonObject { ["type"] = "message" });
            return Ok(new { id, unreadCount = conv.UnreadCount });
        }
    }
    return Fail(404, "会话不存在");
});
// Drops the user's open sockets, as a restarting server would.
app.MapPost("/stub/im/drop/{token}", (string token) =>
{
    User u = store.Find(token);
    if (u == null) return Fail(401, "登录已失效，请重新登录", 401);
    lock (store)
    {
        foreach (Peer p in u.Peers) p.Socket.Abort();
        return Ok(new { dropped = u.Peers.Count });
    }
});

app.Run();

static async Task<JsonObject> ReadBody(HttpContext ctx)
{
    if (ctx.Request.HasFormContentType) return new JsonObject();
    string text = await new StreamReader(ctx.Request.Body, Encoding.UTF8).ReadToEndAsync();
    try { return JsonNode.Parse(text) as JsonObject ?? new JsonObject(); } catch { return new JsonObject(); }
}

static string Str(JsonObject body, string key) => body[key] is JsonValue v ? v.ToString() : "";
static int Int(JsonObject body, string key) => int.TryParse(Str(body, key), out int n) ? n : 0;

static void Push(User user, JsonObject payload)
{
    string text = payload.ToJsonString();
    foreach (Peer peer in user.Peers.ToList()) _ = peer.Send(text);
}

class Store
{
    public readonly List<User> Users = new List<User>();
    public readonly List<string> Zones = new List<string>();
    public readonly Dictionary<string, Upload> Uploads = new Dictionary<string, Upload>();
    public readonly HashSet<string> QrCodes = new HashSet<string>();
    public readonly List<JsonNode> Feedback = new List<JsonNode>();
    private long _lastId = 1000;

    public Store(JsonNode seed)
    {
        foreach (JsonNode zone in seed["zones"].AsArray()) Zones.Add(zone.ToString());
        foreach (JsonNode s in seed["users"].AsArray())
        {
            User u = new User
            {
                Token = s["token"].ToString(), Id = (long)s["id"], Nickname = s["nickname"].ToString(),
                Phone = s["phone"].ToString(), Wechat = s["wechat"].ToString(),
                Accounts = s["accounts"].AsArray().DeepClone(), Studios = s["studios"].AsArray().DeepClone()
            };
            foreach (JsonNode m in s["messages"].AsArray())
            {
                u.Messages.Add(new Message { Id = NextId(), Title = m["title"].ToString(), Content = m["content"].ToString(), CreatedAt = DateTime.Now });
            }
            foreach (JsonNode c in s["conversations"].AsArray())
            {
                u.Conversations.Add(new Conversation
                {
                    Id = (long)c["id"], OtherName = c["otherName"].ToString(), OtherAvatar = c["otherAvatar"].ToString(),
                    LastMessage = c["lastMessage"].ToString(), UnreadCount = (int)c["unreadCount"],
                    LastMessageAt = DateTime.Now.AddMinutes(-(int)c["minutesAgo"])
                });
            }
            Users.Add(u);
        }
    }

    public User Find(string token)
    {
        lock (this) return Users.FirstOrDefault(u => u.Token == token);
    }

    public long NextId() => ++_lastId;

    public object NewQrCode(string baseUrl)
    {
        string uuid = Guid.NewGuid().ToString("N");
        QrCodes.Add(uuid);
        return new { uuid, url = baseUrl + "/login?uuid=" + uuid };
    }
}

class User
{
    public string Token, Nickname, Phone, Wechat;
    public long Id;
    public JsonNode Accounts, Studios;
    public readonly List<Message> Messages = new List<Message>();
    public readonly List<Conversation> Conversations = new List<Conversation>();
    public readonly List<JsonObject> Quotes = new List<JsonObject>();
    public readonly List<Peer> Peers = new List<Peer>();
}

class Upload
{
    public int Seq;
    public string Url;
    public byte[] Data;
    // The PNG header keeps the width and height, big-endian, at bytes 16 and 20.
    private bool IsPng => Data.Length >= 24 && Data[1] == 'P' && Data[2] == 'N' && Data[3] == 'G';
    public int Width => IsPng ? (Data[16] << 24) | (Data[17] << 16) | (Data[18] << 8) | Data[19] : 0;
    public int Height => IsPng ? (Data[20] << 24) | (Data[21] << 16) | (Data[22] << 8) | Data[23] : 0;
}

class Message
{
    public long Id;
    public string Title, Content;
    public bool Seen;
    public DateTime CreatedAt;

    public JsonObject ToJson() => new JsonObject
    {
        ["id"] = Id, ["title"] = Title, ["content"] = Content, ["seen"] = Seen,
        ["createdAt"] = CreatedAt.ToString("yyyy-MM-dd HH:mm:ss")
    };
}

class Conversation
{
    public long Id;
    public string OtherName, OtherAvatar, LastMessage;
    public DateTime LastMessageAt;
    public int UnreadCount;

    public JsonObject ToJson(string baseUrl) => new JsonObject
    {
        ["id"] = Id, ["otherName"] = OtherName, ["otherAvatar"] = OtherAvatar.Replace("{base}", baseUrl),
        ["lastMessage"] = LastMessage, ["lastMessageAt"] = LastMessageAt.ToString("yyyy-MM-dd HH:mm:ss"),
        ["unreadCount"] = UnreadCount
    };
}

class Peer
{
    public WebSocket Socket;
    private readonly SemaphoreSlim _gate = new SemaphoreSlim(1, 1);

    /// <summary>One send at a time per socket; a failed send is dropped.</summary>
    public async Task Send(string text)
    {
        await _gate.WaitAsync();
        try { await Socket.SendAsync(Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text, true, CancellationToken.None); }
        catch (Exception) { }
        finally { _gate.Release(); }
    }
}
