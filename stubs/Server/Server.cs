// STAND-IN for the agent service that the client talks to (agents, their computers, the
// password vault, sign-in). The real service can't be had here, so this small server takes its
// place: it keeps everything in memory, listens on 127.0.0.1 only and answers every call in
// shared/API.md. It runs no AI and no real computer: replies are computed from the message, and
// each computer is a 1280x720 picture drawn from the windows, text and input it was sent.
// A dedicated computer is a paid plan and the stand-in answers unpaid; only a test sets Paid.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace Stub {
  public class Screen {
    public string State;
    public List<string> Windows = new List<string>(), Keys = new List<string>();
    public StringBuilder Typed = new StringBuilder();
    public string Pointer = "";
    public int X = -1, Y = -1;
  }

  public class Server {
    class Agent { public string Id, Name, Role, Color, Category, Mode = "none", Android = "none", Model = "fast-1"; public bool Primary; public int Unread; public double Cost; public Screen Own; }
    class Msg { public int Id; public long At; public string Sender, Text, Action = "", Output = "", FromId = "", FromName = ""; }
    class Fail : Exception { public int Status; public Fail(int status, string m) : base(m) { Status = status; } }

    /// <summary>The account has not paid for dedicated computers; only a test's own call sets this.</summary>
    public bool Paid;
    readonly string user, pass;
    string token;
    readonly List<Agent> agents = new List<Agent>();
    readonly Dictionary<string, List<Msg>> chats = new Dictionary<string, List<Msg>>();
    readonly List<Dictionary<string, object>> vault = new List<Dictionary<string, object>>();
    readonly Screen shared = new Screen { State = "running" };
    int nextMsg = 1, nextAgent = 1, nextCred = 1;
    HttpListener http;
    readonly JavaScriptSerializer js = new JavaScriptSerializer();

    static readonly string[] Categories = { "اصلی", "فروش", "پشتیبانی", "فنی" };
    static readonly string[] Palette = { "#6366f1", "#0ea5e9", "#10b981", "#f59e0b", "#ef4444", "#ec4899", "#8b5cf6", "#14b8a6" };
    static readonly Dictionary<string, object> CompModes = N("none", "بدون کامپیوتر", "shared", "کامپیوتر مشترک", "browser_profile", "پروفایل مرورگر جدا", "dedicated", "کامپیوتر اختصاصی");
    static readonly Dictionary<string, object> AndModes = N("none", "بدون اندروید", "shared", "اندروید مشترک", "dedicated", "اندروید اختصاصی");
    static readonly object[] Models = { N("id", "fast-1", "name", "مدل سریع"), N("id", "deep-1", "name", "مدل دقیق") };
    static readonly Dictionary<string, object>[] Presets = {
      N("name", "بدون کامپیوتر", "has_computer", false, "calsaza_cloud_monthly_usd", 0, "plan_id", ""),
      N("name", "پایه", "has_computer", true, "calsaza_cloud_monthly_usd", 12.5, "plan_id", "plan-basic"),
      N("name", "حرفه‌ای", "has_computer", true, "calsaza_cloud_monthly_usd", 24, "plan_id", "plan-pro") };
    static readonly object[] Images = { N("name", "Ubuntu دسکتاپ", "image_id", "ubuntu-desktop"), N("name", "Debian دسکتاپ", "image_id", "debian-desktop") };

    public Server(string user, string pass) {
      this.user = user; this.pass = pass;
      Add("سارا", "مدیر تیم و هماهنگ‌کننده کارها", "اصلی", "shared").Primary = true;
      Add("نیما", "کارشناس فروش و پیگیری مشتری", "فروش", "browser_profile");
      Add("مینا", "پاسخ به پیام‌های مشتریان", "پشتیبانی", "none");
      Add("کاوه", "برنامه‌نویس و نگهداری سایت", "فنی", "shared");
      Add("لیلا", "تولید محتوا برای شبکه‌های اجتماعی", "محتوا", "browser_profile");
    }

    public static void Main(string[] args) {
      if (args.Length < 3) { Console.Error.WriteLine("usage: Server.exe PORT USERNAME PASSWORD"); Environment.Exit(2); }
      new Server(args[1], args[2]).Start(int.Parse(args[0]));
      Console.WriteLine("stand-in service on http://127.0.0.1:" + args[0] + "/  sign in as " + args[1] + " / " + args[2]);
      Thread.Sleep(Timeout.Infinite);
    }

    public void Start(int port) {
      http = new HttpListener();
      http.Prefixes.Add("http://127.0.0.1:" + port + "/");
      http.Start();
      new Thread(() => {
        while (http.IsListening) {
          HttpListenerContext ctx;
          try { ctx = http.GetContext(); } catch (Exception) { return; }
          ThreadPool.QueueUserWorkItem(_ => Handle(ctx));
        }
      }) { IsBackground = true }.Start();
    }
    public void Stop() { http.Close(); }

    /// <summary>The picture state of an agent's computer (null when it has none).</summary>
    public Screen ScreenOf(string agentId) { lock (this) return ScreenOf(Find(agentId)); }

    static Dictionary<string, object> N(params object[] kv) {
      var d = new Dictionary<string, object>();
      for (int i = 0; i + 1 < kv.Length; i += 2) d[(string)kv[i]] = kv[i + 1];
      return d;
    }
    static string S(Dictionary<string, object> o, string k) { object v; return o.TryGetValue(k, out v) && v != null ? Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture) : ""; }

    void Handle(HttpListenerContext ctx) {
      int status = 200;
      string type = "application/json; charset=utf-8";
      byte[] bytes;
      try {
        string body = new StreamReader(ctx.Request.InputStream, Encoding.UTF8).ReadToEnd();
        var b = body.Trim() == "" ? new Dictionary<string, object>() : js.Deserialize<Dictionary<string, object>>(body);
        object res;
        lock (this) res = Route(ctx.Request.HttpMethod, ctx.Request.Url.AbsolutePath, ctx.Request.QueryString, ctx.Request.Headers["Authorization"], b);
        bytes = res as byte[];
        if (bytes != null) type = "image/jpeg"; else bytes = Encoding.UTF8.GetBytes(js.Serialize(res));
      } catch (Exception ex) {
        Fail f = ex as Fail;
        status = f != null ? f.Status : 500;
        bytes = Encoding.UTF8.GetBytes(js.Serialize(N("error", ex.Message)));
      }
      try {
        ctx.Response.StatusCode = status; ctx.Response.ContentType = type; ctx.Response.ContentLength64 = bytes.Length;
        ctx.Response.OutputStream.Write(bytes, 0, bytes.Length); ctx.Response.Close();
      } catch (Exception) { }
    }

    object Route(string method, string path, NameValueCollection q, string auth, Dictionary<string, object> b) {
      if (method == "POST" && path == "/api/auth/login") {
        if (S(b, "username") != user || S(b, "password") != pass) throw new Fail(401, "نام کاربری یا رمز عبور اشتباه است");
        token = Guid.NewGuid().ToString("N");
        return N("token", token);
      }
      if (token == null || auth != "Bearer " + token) throw new Fail(401, "وارد نشده‌اید");
      switch (method + " " + path) {
        case "GET /api/dot/team": return Team();
        case "POST /api/dot/team/chat": return Chat(Find(S(b, "agent_id")), S(b, "message"));
        case "POST /api/dot/team/create": return Create(b);
        case "POST /api/dot/agents/talk": return Talk(Find(S(b, "from_agent_id")), Find(S(b, "to_agent_id")), S(b, "message"));
        case "GET /api/dot/vault": return N("credentials", vault.Select(Public).ToList());
        case "POST /api/dot/vault":
          string id = "c" + nextCred++;
          vault.Add(N("id", id, "title", S(b, "title"), "site_url", S(b, "site_url"), "username", S(b, "username"), "password", S(b, "password")));
          return N("id", id);
        case "POST /api/dot/vault/delete": vault.RemoveAll(c => S(c, "id") == S(b, "cred_id")); return N("ok", true);
        case "POST /api/dot/vault/autofill": return Autofill(Find(S(b, "agent_id")), S(b, "cred_id"), S(b, "mode"));
        case "GET /api/dot/desktop/frame.jpg": return Frame(Find(q["agent"]));
        case "POST /api/dot/desktop/quick-action": return QuickAction(Find(S(b, "agent_id")), S(b, "action"));
        case "POST /api/dot/desktop/input": return Input(Running(Find(S(b, "agent_id"))), b);
      }
      string[] p = path.Trim('/').Split('/');
      if (p.Length == 5 && p[0] == "api" && p[1] == "dot" && p[2] == "agents") {
        Agent a = Find(Uri.UnescapeDataString(p[3]));
        switch (method + " " + p[4]) {
          case "GET messages":
            int after; int.TryParse(q["after"], out after);
            a.Unread = 0;
            return N("messages", Msgs(a).Where(m => m.Id > after).Select(ToJson).ToList());
          case "POST update": return Update(a, b);
          case "POST delete": agents.Remove(a); chats.Remove(a.Id); return N("ok", true);
          case "POST computer": return Power(a, S(b, "action"));
        }
      }
      throw new Fail(404, "no such call: " + method + " " + path);
    }

    Agent Add(string name, string role, string category, string mode) {
      var a = new Agent { Id = "a" + nextAgent++, Name = name, Role = role, Category = category, Color = Palette[agents.Count % Palette.Length] };
      agents.Add(a);
      SetMode(a, mode);
      return a;
    }
    Agent Find(string id) {
      Agent a = agents.FirstOrDefault(x => x.Id == id);
      if (a == null) throw new Fail(404, "ایجنت پیدا نشد");
      return a;
    }
    List<Msg> Msgs(Agent a) {
      List<Msg> l;
      if (!chats.TryGetValue(a.Id, out l)) chats[a.Id] = l = new List<Msg>();
      return l;
    }
    Screen ScreenOf(Agent a) { return a.Mode == "none" ? null : a.Mode == "dedicated" ? a.Own : shared; }
    Screen Running(Agent a) {
      Screen s = ScreenOf(a);
      if (s == null || s.State != "running") throw new Fail(409, "کامپیوتر این ایجنت روشن نیست");
      return s;
    }

    /// <summary>A dedicated computer is only built for a paid account; otherwise a warning comes back.</summary>
    string SetMode(Agent a, string mode) {
      a.Mode = mode;
      if (mode != "dedicated") return "";
      a.Own = new Screen { State = Paid ? "running" : "not_provisioned" };
      return Paid ? "" : "کامپیوتر اختصاصی پلن پولی است و پرداخت نشده؛ کامپیوتر ساخته نشد.";
    }

    Dictionary<string, object> ToJson(Agent a) {
      Msg last = Msgs(a).LastOrDefault();
      Screen s = ScreenOf(a);
      return N("id", a.Id, "name", a.Name, "role_title", a.Role, "avatar_color", a.Color, "category", a.Category, "is_primary", a.Primary,
        "computer_mode", a.Mode, "computer_mode_label", CompModes[a.Mode], "computer_state", s == null ? "" : s.State,
        "android_mode", a.Android, "android_note", a.Android == "none" ? "" : "دستگاه اندرویدی وصل نیست؛ این حالت ذخیره شد ولی اجرا نمی‌شود.",
        "model", a.Model, "last_message", last == null ? "" : last.Text, "last_sender", last == null ? "" : last.Sender, "unread", a.Unread,
        "screen_path", s == null ? "" : "/desktop/" + a.Id, "monthly_cost_usd", a.Mode == "dedicated" ? a.Cost : 0);
    }
    static Dictionary<string, object> ToJson(Msg m) {
      return N("id", m.Id, "sender", m.Sender, "text", m.Text, "at", m.At, "action", m.Action, "output", m.Output, "from_id", m.FromId, "from_name", m.FromName);
    }
    static Dictionary<string, object> Public(Dictionary<string, object> c) { return N("id", c["id"], "title", c["title"], "username", c["username"], "site_url", c["site_url"]); }

    object Team() {
      return N("agents", agents.Select(ToJson).ToList(), "categories", Categories, "palette", Palette, "models", Models, "computer_modes", CompModes,
        "android_modes", AndModes, "presets", Presets, "os_images", Images, "vault", vault.Select(Public).ToList(),
        "calsaza_id_user", N("name", user, "username", user, "public_id", "ID-" + user.Length + "0417"));
    }

    void Post(Agent a, Msg m, bool unread) {
      m.Id = nextMsg++; m.At = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
      Msgs(a).Add(m);
      if (unread) a.Unread++;
    }
    static string Reply(Agent a, string text) {
      int words = text.Split(new[] { ' ', '\n', '\t' }, StringSplitOptions.RemoveEmptyEntries).Length;
      return a.Name + " هستم (" + a.Role + "). پیام " + words + " کلمه‌ای «" + text + "» را گرفتم و انجامش می‌دهم.";
    }

    /// <summary>
    /// A message naming another agent is handed on to it; otherwise an agent with a running
    /// computer runs it there, and any other agent answers in chat.
    /// </summary>
    object Chat(Agent a, string text) {
      if (text.Trim() == "") throw new Fail(400, "پیام خالی است");
      Post(a, new Msg { Sender = "user", Text = text }, false);
      var result = N("computer_used", false);
      Agent to = agents.FirstOrDefault(o => o != a && text.Contains(o.Name));
      Screen s = ScreenOf(a);
      if (to != null) {
        Post(to, new Msg { Sender = "agent", Text = text, FromId = a.Id, FromName = a.Name }, true);
        Post(a, new Msg { Sender = "assistant", Text = "این کار را به «" + to.Name + "» ارجاع دادم." }, false);
        result["delegation"] = N("to_agent_id", to.Id, "to_agent_name", to.Name);
      } else if (s != null && s.State == "running") {
        s.Windows.Add("Terminal — " + a.Name);
        s.Typed.Append("echo " + text + "\n");
        Post(a, new Msg { Sender = "assistant", Text = "روی کامپیوترم اجرا کردم.", Action = "echo " + text, Output = text }, false);
        result["computer_used"] = true;
      } else Post(a, new Msg { Sender = "assistant", Text = Reply(a, text) }, false);
      return N("result", result);
    }

    object Talk(Agent from, Agent to, string text) {
      if (text.Trim() == "") throw new Fail(400, "پیام خالی است");
      string answer = Reply(to, text);
      Post(from, new Msg { Sender = "assistant", Text = "به «" + to.Name + "»: " + text }, false);
      Post(to, new Msg { Sender = "agent", Text = text, FromId = from.Id, FromName = from.Name }, true);
      Post(to, new Msg { Sender = "assistant", Text = answer }, false);
      Post(from, new Msg { Sender = "agent", Text = answer, FromId = to.Id, FromName = to.Name }, false);
      return N("answer", answer);
    }

    object Create(Dictionary<string, object> b) {
      if (S(b, "name").Trim() == "") throw new Fail(400, "نام ایجنت لازم است");
      Agent a = Add(S(b, "name").Trim(), S(b, "role_title"), S(b, "category"), "none");
      a.Color = S(b, "avatar_color"); a.Model = S(b, "model"); a.Android = S(b, "android_mode");
      var plan = Presets.FirstOrDefault(p => S(p, "plan_id") == S(b, "plan_id"));
      a.Cost = plan == null ? 0 : Convert.ToDouble(plan["calsaza_cloud_monthly_usd"]);
      return N("agent_id", a.Id, "warning", SetMode(a, S(b, "computer_mode")));
    }

    object Update(Agent a, Dictionary<string, object> b) {
      string warning = "";
      if (b.ContainsKey("computer_mode")) warning = SetMode(a, S(b, "computer_mode"));
      if (b.ContainsKey("android_mode")) a.Android = S(b, "android_mode");
      if (b.ContainsKey("model")) a.Model = S(b, "model");
      if (S(b, "is_primary") == "True") foreach (var o in agents) o.Primary = o == a;
      return N("warning", warning);
    }

    object Power(Agent a, string action) {
      Screen s = ScreenOf(a);
      if (s == null) throw new Fail(400, "این ایجنت کامپیوتر ندارد");
      if (action == "wake") {
        if (a.Mode == "dedicated" && !Paid) throw new Fail(402, "پلن کامپیوتر اختصاصی پرداخت نشده است");
        s.State = "running";
      } else if (action == "sleep") s.State = "exited";
      return N("state", s.State);
    }

    object QuickAction(Agent a, string action) {
      Screen s = Running(a);
      s.Windows.Add(action == "open_browser" ? "Chrome" : action == "open_terminal" ? "Terminal" : "Files");
      return N("ok", true);
    }

    object Autofill(Agent a, string credId, string mode) {
      var c = vault.FirstOrDefault(x => S(x, "id") == credId);
      if (c == null) throw new Fail(404, "رمز پیدا نشد");
      Screen s = Running(a);
      string masked = new string('•', S(c, "password").Length);
      if (mode == "type_username") { s.Typed.Append(S(c, "username")); return N("action", "نام کاربری " + S(c, "title") + " تایپ شد"); }
      if (mode == "type_password") { s.Typed.Append(masked); return N("action", "رمز " + S(c, "title") + " تایپ شد"); }
      s.Windows.Add("Chrome — " + S(c, "site_url"));
      s.Typed.Append(S(c, "username") + "\t" + masked + "\n");
      return N("action", "صفحه ورود " + S(c, "title") + " باز شد و نام کاربری و رمز وارد شد");
    }

    object Input(Screen s, Dictionary<string, object> b) {
      string kind = S(b, "kind");
      if (kind == "key") s.Keys.Add(S(b, "key"));
      else if (kind == "type") s.Typed.Append(S(b, "text"));
      else {
        s.X = (int)Convert.ToDouble(b["x"]); s.Y = (int)Convert.ToDouble(b["y"]);
        s.Pointer = kind + (kind == "click" ? " " + S(b, "button") : kind == "scroll" ? " " + S(b, "dy") : "") + " @ " + s.X + "," + s.Y;
      }
      return N("ok", true);
    }

    byte[] Frame(Agent a) {
      Screen s = Running(a);
      using (Bitmap bmp = new Bitmap(1280, 720))
      using (Graphics g = Graphics.FromImage(bmp))
      using (Font f = new Font(FontFamily.GenericSansSerif, 15f))
      using (MemoryStream ms = new MemoryStream()) {
        g.Clear(Color.FromArgb(52, 78, 120));
        g.FillRectangle(Brushes.Black, 0, 680, 1280, 40);
        g.DrawString((a.Mode == "dedicated" ? "computer of " + a.Name : "shared computer") + "   " + DateTime.Now.ToString("HH:mm:ss"), f, Brushes.White, 12, 688);
        var wins = s.Windows.Skip(Math.Max(0, s.Windows.Count - 4)).ToList();
        Rectangle top = new Rectangle(40, 40, 1200, 600);
        for (int i = 0; i < wins.Count; i++) {
          top = new Rectangle(60 + i * 60, 40 + i * 40, 900, 480);
          g.FillRectangle(Brushes.White, top);
          g.FillRectangle(Brushes.Gainsboro, top.X, top.Y, top.Width, 34);
          g.DrawString(wins[i], f, Brushes.Black, top.X + 10, top.Y + 6);
        }
        string typed = s.Typed.ToString();
        if (typed.Length > 600) typed = typed.Substring(typed.Length - 600);
        g.DrawString(typed + "\nkeys: " + string.Join(" ", s.Keys.Skip(Math.Max(0, s.Keys.Count - 12))), f, wins.Count > 0 ? Brushes.Black : Brushes.White,
          new RectangleF(top.X + 12, top.Y + 44, top.Width - 24, top.Height - 56));
        if (s.X >= 0) {
          using (Pen p = new Pen(Color.Red, 3f)) g.DrawEllipse(p, s.X - 10, s.Y - 10, 20, 20);
          g.DrawString(s.Pointer, f, Brushes.Red, s.X + 14, s.Y + 8);
        }
        bmp.Save(ms, ImageFormat.Jpeg);
        return ms.ToArray();
      }
    }
  }
}
