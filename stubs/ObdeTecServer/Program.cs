// Stand-in for the back end the app calls: sign-in, settings documents, menus, records and files, kept in data/ (shipped) and work/ (written).
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

var builder = WebApplication.CreateBuilder(args);
if (builder.Configuration["urls"] == null) builder.WebHost.UseUrls("http://127.0.0.1:5080");
var app = builder.Build();
var cfg = app.Configuration;
var here = Here();
var work = Path.GetFullPath(cfg["work"] ?? Path.Combine(here, "work"));
var settings = Path.GetFullPath(cfg["settings"] ?? Path.Combine(here, "..", "..", "001_ObdeTec", "settings"));
var key = Encoding.UTF8.GetBytes(cfg["jwtKey"] ?? "stand-in-server-signing-key");
var store = new Dictionary<string, JsonArray>();
var captchas = new Dictionary<string, string>();
var plain = new JsonSerializerOptions { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
var json = new JsonSerializerOptions(plain) { WriteIndented = true };
string[] open = ["auth/oauth/token", "auth/oauth/qrcodeToken", "auth/oauth/refreshToken", "auth/oauth/verifyCode", "pro/appSetting/getAll", "support/support/getCurrentDate",
    "crm/announce/get", "crm/webIntro/get", "baseinfo/readHistory/addTimes", "baseinfo/user/resetPassword", "baseinfo/user/forgetPassword", "file/file/download", "fcm/receive", "report/report", "360/", "BIM/"];
string[] paging = ["page", "size", "sorting", "pageIndex", "pageSize", "queryText"];

app.Use(async (ctx, next) =>
{
    var h = ctx.Request.Headers.Authorization.ToString();
    var user = h.StartsWith("Bearer ") ? Claims(h[7..]) : null;
    if (user?["refresh"] != null) user = null;
    if (user == null && !open.Any(ctx.Request.Path.Value!.TrimStart('/').StartsWith))
    {
        await Err("未登入或登入已過期", 401).ExecuteAsync(ctx);
        return;
    }
    ctx.Items["user"] = user;
    await next();
});

// Sign-in
// A fixed code (--captcha 1234) lets tests and the text launcher sign in.
app.MapGet("/auth/oauth/verifyCode", (string key) =>
{
    var code = cfg["captcha"] ?? Random.Shared.Next(10000).ToString("D4");
    lock (captchas) captchas[key] = code;
    return Results.File(Bmp(code), "image/bmp");
});
app.MapPost("/auth/oauth/token", async (HttpRequest r) =>
{
    var q = await Input(r);
    lock (captchas)
        if (!captchas.Remove(S(q["verifyKey"]) ?? "", out var code) || code != S(q["verifyCode"])) return Err("驗證碼錯誤");
    lock (store)
    {
        var u = Find("baseinfo/user", "userName", S(q["userName"]));
        if (u == null || S(u["password"]) != S(q["password"])) return Err("帳號或密碼錯誤");
        return Ok(Tokens(u, null));
    }
});
app.MapPost("/auth/oauth/qrcodeToken", async (HttpRequest r) =>
{
    var q = await Input(r);
    lock (store)
    {
        var u = Find("baseinfo/user", "id", S(q["userId"]));
        return u == null || S(u["hashCode"]) != S(q["hashCode"]) ? Err("條碼已失效") : Ok(Tokens(u, null));
    }
});
app.MapPost("/auth/oauth/refreshToken", async (HttpRequest r) =>
{
    var q = await Input(r);
    var c = Claims(S(q["refreshToken"]));
    lock (store)
    {
        var u = c?["refresh"] == null ? null : Find("baseinfo/user", "id", S(c["id"]));
        return u == null ? Err("登入已過期，請重新登入") : Ok(Tokens(u, S(q["companyId"]) ?? S(c!["companyId"])));
    }
});
app.MapGet("/auth/oauth/userCompany", (string userId) => { lock (store) return Ok(Where("baseinfo/userCompany", "userId", userId)); });
app.MapPost("/auth/oauth/changePassword", async (HttpRequest r) =>
{
    var q = await Input(r);
    lock (store)
    {
        var u = Find("baseinfo/user", "userName", S(q["userName"]));
        if (u == null || S(u["password"]) != S(q["oldPassword"])) return Err("原密碼錯誤");
        u["password"] = S(q["newPassword"]);
        Save("baseinfo/user");
        return Ok(true);
    }
});
app.MapPost("/baseinfo/user/resetPassword", async (HttpRequest r) =>
{
    var q = await Input(r);
    lock (store)
    {
        var u = Find("baseinfo/user", "id", S(q["userId"]));
        if (u == null || S(u["hashCode"]) != S(q["hashCode"])) return Err("重置連結已失效");
        if (string.IsNullOrEmpty(S(q["newPassword"])) || S(q["newPassword"]) != S(q["newPassword2"])) return Err("兩次填寫的密碼必須一致");
        u["password"] = S(q["newPassword"]);
        Save("baseinfo/user");
        return Ok(true);
    }
});
app.MapPost("/baseinfo/user/createFromUser", async (HttpContext ctx) =>
{
    var q = await Input(ctx.Request);
    var me = (JsonObject)ctx.Items["user"]!;
    lock (store)
    {
        if (string.IsNullOrEmpty(S(q["userName"])) || Find("baseinfo/user", "userName", S(q["userName"])) != null) return Err("帳號已存在");
        var u = Add("baseinfo/user", new JsonObject
        {
            ["userName"] = S(q["userName"]), ["name"] = S(q["name"]), ["email"] = S(q["email"]), ["mobile"] = S(q["mobile"]),
            ["password"] = S(q["password"]), ["hashCode"] = Guid.NewGuid().ToString("N"), ["authorities"] = new JsonArray("user")
        });
        var uc = JsonNode.Parse(S(me["current"])!)!.AsObject();
        uc["userId"] = u["id"]!.DeepClone();
        Add("baseinfo/userCompany", uc);
        return Ok(u);
    }
});

// Settings, menus and services
app.MapGet("/pro/appSetting/getAll", (string? type, string proId) =>
{
    var f = Path.Combine(settings, type == "Pro" ? "Pro" : "Xaml", Path.GetFileName(proId) + (type == "Pro" ? ".json" : ".xml"));
    if (!File.Exists(f)) return Ok(new JsonArray());
    return Ok(new JsonArray(new JsonObject { ["proId"] = proId, ["type"] = type, ["setting"] = File.ReadAllText(f) }));
});
app.MapGet("/baseinfo/menuSetting/getUserTree", (string? menuId) =>
{
    lock (store)
    {
        var menus = Table("baseinfo/menu").Select(m => m!.AsObject()).Where(m => S(m["menuId"]) == (menuId ?? "1")).OrderBy(m => (int?)m["ord"] ?? 0).ToList();
        JsonArray Tree(string? pid) => new(menus.Where(m => (S(m["pid"]) ?? "") == (pid ?? "")).Select(m =>
        {
            var n = m.DeepClone().AsObject();
            var c = Tree(S(m["id"]));
            if (c.Count > 0) n["children"] = c;
            return (JsonNode)n;
        }).ToArray());
        return Ok(Tree(null));
    }
});
app.MapGet("/support/support/getCurrentDate", () => Ok(new JsonObject { ["currentDate"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") }));
app.MapPost("/baseinfo/autoNo/getNewNo", async (HttpRequest r) =>
{
    var q = await Input(r);
    var head = S(q["prefix"]) + S(q["yymm"]);
    lock (store)
    {
        var c = Find("baseinfo/autoNo", "code", head) ?? new JsonObject { ["code"] = head, ["seq"] = 0 };
        var seq = (int)c["seq"]! + 1;
        if (bool.TryParse(S(q["update"]), out var up) && up)
        {
            if (c["id"] == null) Add("baseinfo/autoNo", c);
            c["seq"] = seq;
            Save("baseinfo/autoNo");
        }
        return Ok(new JsonObject { ["no"] = head + seq.ToString().PadLeft(int.TryParse(S(q["no"]), out var n) ? n : 5, '0') });
    }
});

// Read counts of announcements, per reader (none before sign-in).
app.MapMethods("/baseinfo/readHistory/{action:regex(^(addTimes|markRead)$)}", ["GET", "POST"], async (HttpContext ctx, string action) =>
{
    var q = await Input(ctx.Request);
    var uid = S((ctx.Items["user"] as JsonObject)?["id"]);
    lock (store)
    {
        var h = Table("baseinfo/readHistory").Select(x => x!.AsObject()).FirstOrDefault(x => S(x["sourceId"]) == S(q["sourceId"]) && S(x["userId"]) == uid)
            ?? Add("baseinfo/readHistory", new JsonObject { ["sourceId"] = S(q["sourceId"]), ["userId"] = uid, ["times"] = 0, ["read"] = false });
        if (action == "addTimes") h["times"] = (int)h["times"]! + 1;
        else h["read"] = true;
        Save("baseinfo/readHistory");
        return Ok(h);
    }
});

// Files: a group record holds the uploaded files (their address names the file); the bytes go to work/files.
app.MapPost("/file/file/{action:regex(^(upload|append)$)}", async (HttpRequest r, string action) =>
{
    var form = await r.ReadFormAsync();
    Directory.CreateDirectory(Path.Combine(work, "files"));
    lock (store)
    {
        var g = action == "append" ? Find("file/file", "id", form["id"]) : null;
        if (g == null) g = Add("file/file", new JsonObject { ["files"] = new JsonArray() });
        var files = g["files"]!.AsArray();
        foreach (var f in form.Files.GetFiles("files"))
        {
            var id = Guid.NewGuid().ToString("N");
            using (var s = File.Create(Path.Combine(work, "files", id))) f.CopyTo(s);
            files.Add(new JsonObject { ["id"] = id, ["fileName"] = f.FileName, ["size"] = f.Length, ["url"] = "file/file/download/" + id + "/" + f.FileName });
        }
        Save("file/file");
        return Ok(g);
    }
});
// A file is fetched by its id; the address given with it ends with the file's own name.
foreach (var route in new[] { "/file/file/download", "/file/file/download/{id}/{fileName}" })
app.MapGet(route, (string id) =>
{
    JsonNode? f;
    lock (store) f = Table("file/file").SelectMany(g => g!["files"]!.AsArray()).FirstOrDefault(x => S(x!["id"]) == id);
    var p = Path.Combine(work, "files", Path.GetFileName(id));
    return f == null || !File.Exists(p) ? Results.NotFound() : Results.File(p, "application/octet-stream", S(f["fileName"]));
});
app.MapDelete("/file/file/deleteSingle", (string id, string fileId) =>
{
    lock (store)
    {
        var files = Find("file/file", "id", id)?["files"]?.AsArray();
        var f = files?.FirstOrDefault(x => S(x!["id"]) == fileId);
        if (f == null) return Err("找不到檔案");
        files!.Remove(f);
        File.Delete(Path.Combine(work, "files", Path.GetFileName(fileId)));
        Save("file/file");
        return Ok(true);
    }
});

// ProgramKind
// Patrol tasks: a posted task is done.
app.MapPost("/service/patrolTask/finish", async (HttpRequest r) =>
{
    var q = await Input(r);
    lock (store)
    {
        var t = Find("service/patrolTask", "id", S(q["id"]));
        if (t == null) return Err("找不到資料");
        t["status"] = "已完成";
        Save("service/patrolTask");
        return Ok(t);
    }
});

// Flow
// A flow instance follows the nodes of its definition (workflow/flowDefine, by proId); each waiting step is a task of one user,
// done tasks are the history. Node 0 is the submitter's.
app.MapMethods("/workflow/flow/{action}", ["GET", "POST"], async (HttpContext ctx, string action) =>
{
    var q = await Input(ctx.Request);
    var me = (JsonObject)ctx.Items["user"]!;
    var uid = S(me["id"]);
    lock (store)
    {
        IEnumerable<JsonObject> Rows(string name) => Table(name).Select(x => x!.AsObject());
        JsonObject? Inst(string? id) => Find("workflow/flowInstance", "id", id);
        JsonArray Nodes(JsonObject i) => Find("workflow/flowDefine", "id", S(i["defineId"]))!["nodes"]!.AsArray();
        string? UserName(string? id) => S(Find("baseinfo/user", "id", id)?["name"]);
        // A row of a list: the task (its id is the task's) over its instance's name, title and status.
        JsonObject Row(JsonObject t)
        {
            var r = Inst(S(t["instanceId"]))!.DeepClone().AsObject();
            foreach (var p in t) r[p.Key] = p.Value?.DeepClone();
            return r;
        }
        JsonObject Task(JsonObject i, int node, string? user) => Add("workflow/flowTask", new JsonObject
        {
            ["instanceId"] = i["id"]!.DeepClone(), ["node"] = node, ["nodeName"] = S(Nodes(i)[node]!["nodeName"]), ["userId"] = user,
            ["userName"] = UserName(user), ["state"] = "Wait", ["startTime"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")
        });
        void Move(JsonObject i, int node)
        {
            i["node"] = node;
            i["nodeName"] = S(Nodes(i)[node]!["nodeName"]);
            Task(i, node, node == 0 ? S(i["userId"]) : S(Nodes(i)[node]!["userId"]));
        }
        void End(JsonObject i, string status)
        {
            i["status"] = status;
            foreach (var w in Rows("workflow/flowTask").Where(t => S(t["instanceId"]) == S(i["id"]) && S(t["state"]) == "Wait").ToList())
            {
                Done(w, "");
                w["state"] = "Closed";
            }
        }
        void Done(JsonObject t, string act)
        {
            t["state"] = "Done";
            t["action"] = act;
            t["comment"] = S(q["comment"]);
            t["endTime"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
        }
        IResult Saved(JsonNode? r)
        {
            Save("workflow/flowInstance");
            Save("workflow/flowTask");
            return Ok(r);
        }
        IResult Page(IEnumerable<JsonObject> rows)
        {
            var all = rows.OrderByDescending(x => S(x["startTime"])).ToList();
            int size = int.TryParse(S(q["size"]), out var sz) && sz > 0 ? sz : 20, page = int.TryParse(S(q["page"]), out var pg) && pg > 0 ? pg : 1;
            return Ok(new JsonObject
            {
                ["content"] = Arr(all.Skip((page - 1) * size).Take(size)), ["totalElements"] = all.Count, ["size"] = size, ["number"] = page,
                ["last"] = page * size >= all.Count
            });
        }
        var task = Find("workflow/flowTask", "id", S(q["id"]));
        if (action is "pass" or "reject" or "plus" or "counter" or "cancel" && (task == null || S(task["state"]) != "Wait" || S(task["userId"]) != uid))
            return Err("找不到待辦");
        var inst = task == null ? Inst(S(q["instanceId"])) : Inst(S(task["instanceId"]));
        var added = Find("baseinfo/user", "userName", S(q["userName"]));
        switch (action)
        {
            case "getProcessInstanceId":
                var last = Rows("workflow/flowInstance").LastOrDefault(i => S(i["proId"]) == S(q["proId"]) && S(i["proKey"]) == S(q["proKey"]) && S(i["status"]) != "Withdrawn");
                return Ok(S(last?["id"]) ?? "");
            case "getWait":
                return Page(Rows("workflow/flowTask").Where(t => S(t["state"]) == "Wait" && S(t["userId"]) == uid
                    && (string.IsNullOrEmpty(S(q["instanceId"])) || S(t["instanceId"]) == S(q["instanceId"]))).Select(Row));
            case "getEver":
                return Page(Rows("workflow/flowTask").Where(t => S(t["state"]) == "Done" && S(t["userId"]) == uid)
                    .GroupBy(t => S(t["instanceId"])).Select(g => Row(g.Last())));
            case "getHistory":
                return Ok(Arr(Rows("workflow/flowTask").Where(t => S(t["instanceId"]) == S(q["instanceId"]) && S(t["state"]) == "Done")));
            case "getDiagram":
                if (inst == null) return Err("找不到流程");
                return Ok(Arr(Nodes(inst).Select((n, k) => (JsonNode)new JsonObject
                {
                    ["nodeName"] = S(n!["nodeName"]), ["userName"] = k == 0 ? S(inst["userName"]) : UserName(S(n["userId"])),
                    ["state"] = k < (int)inst["node"]! ? "已完成" : k > (int)inst["node"]! ? "未到"
                        : S(inst["status"]) switch { "Running" => "進行中", "Finished" => "已完成", "Voided" => "已作廢", _ => "已撤回" }
                })));
            case "submit":
                var def = Find("workflow/flowDefine", "proId", S(q["proId"]));
                if (def == null) return Err("找不到流程設定");
                var i0 = Add("workflow/flowInstance", new JsonObject
                {
                    ["defineId"] = def["id"]!.DeepClone(), ["name"] = S(def["name"]), ["proId"] = S(q["proId"]), ["proKey"] = S(q["proKey"]), ["title"] = S(q["title"]),
                    ["data"] = S(q["data"]), ["userId"] = uid, ["userName"] = S(me["name"]), ["startTime"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), ["status"] = "Running"
                });
                Done(Task(i0, 0, uid), "申請");
                Move(i0, 1);
                return Saved(i0);
            case "pass":
                Done(task!, "通過");
                // Countersigners of the node: it moves on when the last of them passes.
                if (Rows("workflow/flowTask").Any(t => S(t["instanceId"]) == S(inst!["id"]) && S(t["state"]) == "Wait")) return Saved(task);
                var next = (int)task!["node"]! + 1;
                if (next < Nodes(inst!).Count) Move(inst!, next);
                else inst!["status"] = "Finished";
                return Saved(task);
            case "reject":
                Done(task!, "駁回");
                End(inst!, "Running");
                Move(inst!, Math.Max((int)task["node"]! - 1, 0));
                return Saved(task);
            case "plus":
            case "counter":
                if (added == null) return Err("找不到加簽人員");
                // 加簽 hands the step on to the added signer; 會簽 keeps it waiting for both.
                if (action == "plus") Done(task!, "加簽");
                Task(inst!, (int)task!["node"]!, S(added["id"]));
                return Saved(task);
            case "cancel":
                Done(task!, "作廢");
                End(inst!, "Voided");
                return Saved(task);
            case "revoke":
                if (inst == null || S(inst["userId"]) != uid) return Err("只有申請人可以撤回");
                End(inst, "Withdrawn");
                Add("workflow/flowTask", new JsonObject
                {
                    ["instanceId"] = inst["id"]!.DeepClone(), ["node"] = inst["node"]!.DeepClone(), ["nodeName"] = S(inst["nodeName"]), ["userId"] = uid,
                    ["userName"] = S(me["name"]), ["state"] = "Done", ["action"] = "撤回", ["startTime"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")
                });
                return Saved(inst);
        }
        return Err("不支援的動作：" + action, 404);
    }
});

// Account
// A forgotten password: the user whose account and email match is mailed (work/mail/EMAIL.txt) the reset link that the login page scans.
app.MapPost("/baseinfo/user/forgetPassword", async (HttpRequest r) =>
{
    var q = await Input(r);
    lock (store)
    {
        var u = Find("baseinfo/user", "userName", S(q["userName"]));
        if (u == null || !string.Equals(S(u["email"]), S(q["email"]), StringComparison.OrdinalIgnoreCase)) return Err("帳號或Email錯誤");
        Directory.CreateDirectory(Path.Combine(work, "mail"));
        File.WriteAllText(Path.Combine(work, "mail", Path.GetFileName(S(u["email"])!) + ".txt"),
            $"{r.Scheme}://{r.Host}/resetPassword?userId={S(u["id"])}&userName={S(u["userName"])}&hashCode={S(u["hashCode"])}&type=reset");
        return Ok(true);
    }
});

// Device
// A group push goes, as FCM would carry it (data values are text, none empty), to the registered device tokens of the group's users;
// a device fetches what was sent to its token.
app.MapPost("/support/push/pushNotificationGroup", async (HttpRequest r) =>
{
    var q = await Input(r);
    lock (store)
    {
        var users = Where("baseinfo/noticeGroupUser", "noticeGroupId", S(q["noticeGroupId"]) ?? "").Select(u => S(u!["userId"])).ToList();
        var sent = Table("baseinfo/userDeviceToken").Where(t => users.Contains(S(t!["userId"]))).Select(t => (JsonNode)Add("support/push", new JsonObject
        {
            ["token"] = S(t!["token"]), ["notification"] = new JsonObject { ["title"] = S(q["title"]), ["body"] = S(q["content"]) },
            ["data"] = new JsonObject(new[] { "proId", "id" }.Where(k => S(q[k]) != null).Select(k => KeyValuePair.Create(k, (JsonNode?)S(q[k]))))
        })).ToList();
        return Ok(sent.Count);
    }
});
// Each push waits in support/push until a device sends its token here, and this call removes what
// it returns, so every message is handed out once. Firebase Cloud Messaging works the other way:
// it delivers each message to the device itself, and there is no call to fetch messages by token.
app.MapGet("/fcm/receive", (string token) =>
{
    lock (store)
    {
        var mine = Table("support/push").Where(m => S(m!["token"]) == token).ToList();
        foreach (var m in mine) Table("support/push").Remove(m);
        Save("support/push");
        return Ok(Arr(mine));
    }
});
// The web page's sign-out (the bridge's Logout asks App/Logout): recorded for the signed-in user.
app.MapGet("/App/Logout", (HttpContext ctx) =>
{
    lock (store) Add("baseinfo/signOut", new JsonObject { ["userId"] = S((ctx.Items["user"] as JsonObject)?["id"]), ["date"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") });
    return Ok(true);
});

// Special
// Unpaid charge items of a customer; a payment slip's amount is the sum of the unpaid amounts of the items linked to it, and
// its three counter barcodes come from the slip: due date (a week on) and collector code, slip number, due month-day and amount.
app.MapGet("/charge/salesChargeItem/getList", async (HttpRequest r) =>
{
    var q = await Input(r);
    var unpaid = S(q["hasUnPaidAmount"]) == "true";
    q.Remove("hasUnPaidAmount");
    lock (store) return Ok(Arr(Query("charge/salesChargeItem", q).Where(x => !unpaid || (double?)x["unPaidAmount"] > 0)));
});
app.MapPost("/charge/batchPaymentSlip/addBarCodeToPaymentSlip", async (HttpRequest r) =>
{
    var q = await Input(r);
    lock (store)
    {
        var slip = Find("charge/paymentSlip", "id", S(q["id"]));
        if (slip == null) return Err("找不到繳費單");
        var amount = Table("charge/paymentSlipSalesChargeItem").Where(x => S(x!["paymentSlipId"]) == S(slip["id"]))
            .Sum(x => (double?)Find("charge/salesChargeItem", "id", S(x!["salesChargeItemId"]))?["unPaidAmount"] ?? 0);
        var due = DateTime.Today.AddDays(7);
        slip["amount"] = amount;
        slip["barCode1"] = due.ToString("yyMMdd") + "OBD";
        slip["barCode2"] = S(slip["id"])!.PadLeft(16, '0');
        slip["barCode3"] = due.ToString("MMdd") + ((long)amount).ToString("D11");
        Save("charge/paymentSlip");
        return Ok(slip);
    }
});

// Sign-out (the System document's LogoutApi): it is recorded, and the account's device stops taking its pushes.
app.MapPost("/auth/oauth/logout", async (HttpRequest r) =>
{
    var q = await Input(r);
    lock (store)
    {
        var t = Table("baseinfo/userDeviceToken");
        foreach (var d in t.Where(d => S(d!["userId"]) == S(q["account"]) && S(d!["token"]) == S(q["token"])).ToList()) t.Remove(d);
        Save("baseinfo/userDeviceToken");
        Add("baseinfo/signOut", new JsonObject { ["userId"] = S(q["account"]), ["date"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") });
        return Ok(true);
    }
});

// Home
// A favourite carries its menu item under menuId, as the app reads the program (url) from it.
JsonObject Favorite(JsonNode f)
{
    var o = f.DeepClone().AsObject();
    o["menuId"] = Find("baseinfo/menu", "id", S(f["menuId"]))?.DeepClone();
    return o;
}
app.MapPost("/baseinfo/userFavorite/create", async (HttpRequest r) =>
{
    var q = await Input(r);
    q.Remove("id");
    lock (store) return Ok(Favorite(Add("baseinfo/userFavorite", q)));
});
app.MapGet("/baseinfo/userFavorite/getList", async (HttpRequest r) =>
{
    var q = await Input(r);
    lock (store) return Ok(new JsonArray(Query("baseinfo/userFavorite", q).Select(f => (JsonNode)Favorite(f)).ToArray()));
});

// Reports: the web view posts the report (here the records it lists), the sign-in token and the query values; the answer is the page.
app.MapPost("/report/report", async (HttpRequest r) =>
{
    var q = await Input(r);
    if (Claims(S(q["jwt_access_token"])) == null) return Results.Content("<html><body>未登入或登入已過期</body></html>", "text/html", Encoding.UTF8, 401);
    var name = S(q["reportFilePath"]) ?? "";
    q.Remove("reportFilePath");
    q.Remove("jwt_access_token");
    var html = new StringBuilder($"<html><body><h3>{System.Net.WebUtility.HtmlEncode(name)}</h3><p>{System.Net.WebUtility.HtmlEncode(string.Join(" ", q.Select(p => p.Key + "=" + S(p.Value))))}</p><table>");
    lock (store)
        foreach (var row in Query(name, q))
            html.Append("<tr>").Append(string.Concat(row.AsObject().Where(p => p.Key != "id").Select(p => $"<td>{System.Net.WebUtility.HtmlEncode(S(p.Value))}</td>"))).Append("</tr>");
    return Results.Content(html.Append("</table></body></html>").ToString(), "text/html", Encoding.UTF8);
});

// Media
// The panorama (360) and BIM viewers as plain pages: the viewer and the caption of the panorama whose id the app asked for.
app.MapGet("/{viewer:regex(^(360|BIM)$)}/{page}", (string viewer, string page, string? id) =>
{
    string? caption;
    lock (store) caption = S(Find("baseinfo/panoramas", "id", id)?["caption"]);
    return Results.Content($"<html><body><h3>{viewer} {System.Net.WebUtility.HtmlEncode(page)}</h3><p>{System.Net.WebUtility.HtmlEncode(caption ?? id ?? "")}</p></body></html>", "text/html", Encoding.UTF8);
});

// Offline
// A facility booked on a day that is already taken is refused, as the app's own check (該時段已被預約) refuses it online.
app.MapPost("/service/reservation/create", async (HttpRequest r) =>
{
    var q = await Input(r);
    lock (store)
    {
        if (Table("service/reservation").Any(x => S(x!["facilityName"]) == S(q["facilityName"]) && S(x!["bookDate"]) == S(q["bookDate"]))) return Err("該時段已被預約");
        q.Remove("id");
        return Ok(Add("service/reservation", q));
    }
});

// Records: {module}/{entity}/getAll|getList|get, and create|update|delete (not by GET)
app.MapMethods("/{module}/{entity}/{action}", ["GET", "POST", "PUT", "DELETE"], async (HttpRequest r, string module, string entity, string action) =>
{
    var name = module + "/" + entity;
    var write = r.Method != "GET";
    var q = await Input(r);
    lock (store)
    {
        switch (action)
        {
            case "getAll":
            case "getList":
                var rows = Query(name, q);
                if (action == "getList") return Ok(Arr(rows));
                // Pages count from 1, as the app asks for them (page, or pageIndex in selectors).
                int size = int.TryParse(S(q["size"] ?? q["pageSize"]), out var sz) && sz > 0 ? sz : 20, page = int.TryParse(S(q["page"] ?? q["pageIndex"]), out var pg) && pg > 0 ? pg : 1;
                return Ok(new JsonObject
                {
                    ["content"] = Arr(rows.Skip((page - 1) * size).Take(size)),
                    ["totalElements"] = rows.Count, ["size"] = size, ["number"] = page, ["last"] = page * size >= rows.Count
                });
            case "get":
                var one = Find(name, "id", S(q["id"]));
                return one == null ? Err("找不到資料") : Ok(one);
            case "create" when write:
                q.Remove("id");
                return Ok(Add(name, q));
            case "update" when write:
                var old = Find(name, "id", S(q["id"]));
                if (old == null) return Err("找不到資料");
                foreach (var p in q.Where(p => p.Key != "id").ToList()) old[p.Key] = p.Value?.DeepClone();
                Save(name);
                return Ok(old);
            case "delete" when write:
                var del = Find(name, "id", S(q["id"]));
                if (del == null) return Err("找不到資料");
                Table(name).Remove(del);
                Save(name);
                return Ok(true);
        }
        return Err("不支援的動作：" + action, 404);
    }
});

app.Run();

JsonArray Table(string name)
{
    if (!store.TryGetValue(name, out var t))
    {
        var f = new[] { work, Path.Combine(here, "data") }.Select(d => Path.Combine(d, name.Replace('/', '.') + ".json")).FirstOrDefault(File.Exists);
        store[name] = t = f == null ? new JsonArray() : JsonNode.Parse(File.ReadAllText(f))!.AsArray();
    }
    return t;
}

void Save(string name)
{
    Directory.CreateDirectory(work);
    File.WriteAllText(Path.Combine(work, name.Replace('/', '.') + ".json"), Table(name).ToJsonString(json));
}

JsonObject? Find(string name, string field, string? value) => value == null ? null : Table(name).FirstOrDefault(x => S(x![field]) == value)?.AsObject();

JsonArray Where(string name, string field, string value) => Arr(Table(name).Where(x => S(x![field]) == value));

JsonObject Add(string name, JsonObject o)
{
    var t = Table(name);
    o["id"] = t.Select(x => long.TryParse(S(x!["id"]), out var i) ? i : 0).DefaultIfEmpty().Max() + 1;
    t.Add(o);
    Save(name);
    return o;
}

// The query parameters other than paging are equality filters, but startF / endF (no column of that name) bound the
// column f from below / above, compared over the bound's length so a day takes in its times; sorting is "f asc,g desc".
List<JsonNode> Query(string name, JsonObject q)
{
    var rows = Table(name).Select(x => x!);
    foreach (var (k, v) in q.Where(p => !paging.Contains(p.Key) && !string.IsNullOrEmpty(S(p.Value))))
    {
        var range = System.Text.RegularExpressions.Regex.Match(k, "^(start|end)([A-Z].*)$");
        if (range.Success && !Table(name).Any(x => x![k] != null))
        {
            var (f, bound, sign) = (char.ToLower(range.Groups[2].Value[0]) + range.Groups[2].Value[1..], S(v)!, range.Groups[1].Value == "start" ? 1 : -1);
            rows = rows.Where(x => S(x[f]) is string c && sign * string.CompareOrdinal(c, 0, bound, 0, Math.Min(c.Length, bound.Length)) >= 0);
        }
        else rows = rows.Where(x => string.Equals(S(x[k]), S(v), StringComparison.OrdinalIgnoreCase));
    }
    if (S(q["queryText"]) is { Length: > 0 } text)
        rows = rows.Where(x => x.AsObject().Any(p => S(p.Value)?.Contains(text) == true));
    IOrderedEnumerable<JsonNode>? sorted = null;
    var cmp = Comparer<JsonNode?>.Create(Compare);
    foreach (var s in (S(q["sorting"]) ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries))
    {
        var f = s.Trim().Split(' ');
        var desc = f.Length > 1 && f[1].Equals("desc", StringComparison.OrdinalIgnoreCase);
        sorted = sorted == null ? (desc ? rows.OrderByDescending(x => x[f[0]], cmp) : rows.OrderBy(x => x[f[0]], cmp))
            : (desc ? sorted.ThenByDescending(x => x[f[0]], cmp) : sorted.ThenBy(x => x[f[0]], cmp));
    }
    return (sorted ?? rows).ToList();
}

async Task<JsonObject> Input(HttpRequest r)
{
    var o = new JsonObject();
    foreach (var p in r.Query) o[p.Key] = p.Value.ToString();
    if (r.HasFormContentType)
        foreach (var p in await r.ReadFormAsync()) o[p.Key] = p.Value.ToString();
    else if (await new StreamReader(r.Body).ReadToEndAsync() is var s && s.TrimStart().StartsWith('{'))
        foreach (var p in JsonNode.Parse(s)!.AsObject()) o[p.Key] = p.Value?.DeepClone();
    return o;
}

// The access token carries the claims the app reads; "current" is the chosen company of the user, as JSON text.
JsonObject Tokens(JsonObject u, string? companyId)
{
    var ucs = Table("baseinfo/userCompany").Where(x => S(x!["userId"]) == S(u["id"])).ToList();
    var uc = ucs.FirstOrDefault(x => S(x!["id"]) == companyId) ?? ucs.FirstOrDefault() ?? new JsonObject();
    var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
    var token = Jwt(new JsonObject
    {
        ["id"] = u["id"]!.DeepClone(), ["name"] = S(u["name"]), ["user_name"] = S(u["userName"]), ["email"] = S(u["email"]),
        ["current"] = uc.ToJsonString(plain), ["authorities"] = u["authorities"]?.DeepClone() ?? new JsonArray(), ["iat"] = now, ["exp"] = now + 86400
    });
    var refresh = Jwt(new JsonObject { ["id"] = u["id"]!.DeepClone(), ["companyId"] = S(uc["id"]), ["refresh"] = true, ["iat"] = now, ["exp"] = now + 30 * 86400 });
    return new JsonObject { ["token"] = token, ["refreshToken"] = refresh, ["expiresIn"] = 86400 };
}

string Jwt(JsonObject claims)
{
    var head = B64("{\"alg\":\"HS256\",\"typ\":\"JWT\"}"u8.ToArray()) + "." + B64(Encoding.UTF8.GetBytes(claims.ToJsonString(plain)));
    return head + "." + B64(HMACSHA256.HashData(key, Encoding.ASCII.GetBytes(head)));
}

JsonObject? Claims(string? token)
{
    var p = token?.Split('.');
    if (p?.Length != 3 || B64(HMACSHA256.HashData(key, Encoding.ASCII.GetBytes(p[0] + "." + p[1]))) != p[2]) return null;
    var c = JsonNode.Parse(Convert.FromBase64String(p[1].Replace('-', '+').Replace('_', '/').PadRight((p[1].Length + 3) / 4 * 4, '=')))!.AsObject();
    return (long)c["exp"]! > DateTimeOffset.UtcNow.ToUnixTimeSeconds() ? c : null;
}

static string B64(byte[] b) => Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');

static string Here([CallerFilePath] string p = "") => Path.GetDirectoryName(p)!;

static JsonArray Arr(IEnumerable<JsonNode?> rows) => new(rows.Select(x => x?.DeepClone()).ToArray());

static IResult Ok(JsonNode? result) => Results.Json(new JsonObject { ["result"] = result?.DeepClone(), ["error"] = null, ["success"] = true });

static IResult Err(string msg, int status = 200) => Results.Json(new JsonObject { ["result"] = null, ["error"] = msg, ["success"] = false }, statusCode: status);

// A value as text; an object stands for its id, as relations are filtered by id.
static string? S(JsonNode? n) => n switch
{
    null => null,
    JsonObject o => S(o["id"]),
    JsonValue v when v.GetValueKind() == JsonValueKind.String => v.GetValue<string>(),
    _ => n.ToJsonString(),
};

static int Compare(JsonNode? a, JsonNode? b)
{
    string? x = S(a), y = S(b);
    return double.TryParse(x, out var dx) && double.TryParse(y, out var dy) ? dx.CompareTo(dy) : string.CompareOrdinal(x, y);
}

static byte[] Bmp(string code)
{
    const int W = 100, H = 40;
    int[] font = [0b111101101101111, 0b010110010010111, 0b111001111100111, 0b111001111001111, 0b101101111001001,
        0b111100111001111, 0b111100111101111, 0b111001001001001, 0b111101111101111, 0b111101111001111];
    var px = new byte[W * H * 3];
    Array.Fill(px, (byte)255);
    for (int i = 0; i < 300; i++) { var p = Random.Shared.Next(W * H) * 3; px[p] = px[p + 1] = px[p + 2] = (byte)Random.Shared.Next(100, 220); }
    for (int d = 0; d < code.Length; d++)
    {
        int g = font[code[d] - '0'], x0 = 8 + d * 23, y0 = 5 + Random.Shared.Next(8);
        for (int c = 0; c < 15; c++)
            if ((g >> (14 - c) & 1) == 1)
                for (int y = 0; y < 5; y++)
                    for (int x = 0; x < 5; x++) { var p = ((H - 1 - (y0 + c / 3 * 5 + y)) * W + x0 + c % 3 * 5 + x) * 3; px[p] = 120; px[p + 1] = 60; px[p + 2] = 0; }
    }
    var ms = new MemoryStream();
    var w = new BinaryWriter(ms);
    w.Write((ushort)0x4D42); w.Write(54 + px.Length); w.Write(0); w.Write(54);
    w.Write(40); w.Write(W); w.Write(H); w.Write((ushort)1); w.Write((ushort)24); w.Write(0); w.Write(px.Length); w.Write(2835); w.Write(2835); w.Write(0); w.Write(0);
    w.Write(px);
    return ms.ToArray();
}

