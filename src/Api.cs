using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;

namespace QualeNex {
  /// <summary>سرور پاسخ 401 داد: کاربر وارد نشده است.</summary>
  class AuthException : Exception { public AuthException(string m) : base(m) { } }

  /// <summary>خواندن JSON تجزیه‌شده (شیء = Dictionary) و ساختن بدنه درخواست.</summary>
  static class J {
    static readonly JavaScriptSerializer js = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
    public static Dictionary<string, object> Parse(string s) { return js.Deserialize<Dictionary<string, object>>(s); }
    public static string Json(object o) { return js.Serialize(o); }

    static object V(Dictionary<string, object> o, string k) { object v; return o != null && o.TryGetValue(k, out v) ? v : null; }
    public static string S(Dictionary<string, object> o, string k) { return Convert.ToString(V(o, k), CultureInfo.InvariantCulture) ?? ""; }
    public static bool B(Dictionary<string, object> o, string k) { return V(o, k) as bool? ?? false; }
    public static double D(Dictionary<string, object> o, string k) { double d; double.TryParse(S(o, k), NumberStyles.Float, CultureInfo.InvariantCulture, out d); return d; }
    public static Dictionary<string, object> O(Dictionary<string, object> o, string k) { return V(o, k) as Dictionary<string, object>; }
    public static List<Dictionary<string, object>> L(Dictionary<string, object> o, string k) {
      IEnumerable v = V(o, k) as IEnumerable;
      return v == null ? new List<Dictionary<string, object>>() : v.OfType<Dictionary<string, object>>().ToList();
    }
    /// <summary>N("a", 1, "b", "x") → {a: 1, b: "x"}.</summary>
    public static Dictionary<string, object> N(params object[] kv) {
      var d = new Dictionary<string, object>();
      for (int i = 0; i + 1 < kv.Length; i += 2) d[(string)kv[i]] = kv[i + 1];
      return d;
    }
  }

  /// <summary>
  /// Every call to the service. The base address comes from the API_BASE environment variable,
  /// else the web app's address; the token from sign-in goes with every call.
  /// </summary>
  static class Api {
    public static string Base = Environment.GetEnvironmentVariable("API_BASE") ?? "https://app.example";
    public static string Token;

    public static Dictionary<string, object> Get(string path) { return J.Parse(Encoding.UTF8.GetString(Send("GET", path, null, 30000))); }
    public static Dictionary<string, object> Post(string path, Dictionary<string, object> body, int timeoutMs) {
      return J.Parse(Encoding.UTF8.GetString(Send("POST", path, J.Json(body), timeoutMs)));
    }
    public static byte[] Bytes(string path) { return Send("GET", path, null, 30000); }

    static byte[] Send(string method, string path, string body, int timeoutMs) {
      HttpWebRequest req = (HttpWebRequest)WebRequest.Create(Base.TrimEnd('/') + path);
      req.Method = method; req.Timeout = req.ReadWriteTimeout = timeoutMs;
      if (Token != null) req.Headers["Authorization"] = "Bearer " + Token;
      if (body != null) {
        byte[] b = Encoding.UTF8.GetBytes(body);
        req.ContentType = "application/json; charset=utf-8";
        using (Stream s = req.GetRequestStream()) s.Write(b, 0, b.Length);
      }
      try { using (WebResponse r = req.GetResponse()) return Read(r); }
      catch (WebException ex) {
        HttpWebResponse r = ex.Response as HttpWebResponse;
        if (r == null) throw;
        string text = Encoding.UTF8.GetString(Read(r)), err;
        try { err = J.S(J.Parse(text), "error"); } catch (ArgumentException) { err = ""; }
        if (err == "") err = (int)r.StatusCode + " " + r.StatusDescription;
        if (r.StatusCode == HttpStatusCode.Unauthorized) throw new AuthException(err);
        throw new Exception(err);
      }
    }
    static byte[] Read(WebResponse r) {
      using (r) using (Stream s = r.GetResponseStream()) using (MemoryStream m = new MemoryStream()) { s.CopyTo(m); return m.ToArray(); }
    }
  }

  class Agent {
    public string Id, Name, Role, Color, Category, ComputerMode, ComputerModeLabel, ComputerState, AndroidMode, AndroidNote, Model, LastMessage, LastSender, ScreenPath;
    public bool Primary;
    public int Unread;
    public double Cost;
    public bool HasComputer { get { return ComputerMode != "none"; } }

    public static Agent From(Dictionary<string, object> o) {
      return new Agent {
        Id = J.S(o, "id"), Name = J.S(o, "name"), Role = J.S(o, "role_title"), Color = J.S(o, "avatar_color"), Category = J.S(o, "category"),
        Primary = J.B(o, "is_primary"), ComputerMode = J.S(o, "computer_mode"), ComputerModeLabel = J.S(o, "computer_mode_label"),
        ComputerState = J.S(o, "computer_state"), AndroidMode = J.S(o, "android_mode"), AndroidNote = J.S(o, "android_note"), Model = J.S(o, "model"),
        LastMessage = J.S(o, "last_message"), LastSender = J.S(o, "last_sender"), Unread = (int)J.D(o, "unread"), ScreenPath = J.S(o, "screen_path"),
        Cost = J.D(o, "monthly_cost_usd")
      };
    }
  }

  class Msg {
    public int Id;
    public string Sender, Text, Action, Output, FromId, FromName;
    public long At;
    // Layout, set by ChatView.
    public float Top, Height;
    public RectangleF Bubble, ActRect;
    public bool Expanded;

    public static Msg From(Dictionary<string, object> o) {
      return new Msg {
        Id = (int)J.D(o, "id"), Sender = J.S(o, "sender"), Text = J.S(o, "text"), At = (long)J.D(o, "at"), Action = J.S(o, "action"),
        Output = J.S(o, "output"), FromId = J.S(o, "from_id"), FromName = J.S(o, "from_name")
      };
    }
  }
}
