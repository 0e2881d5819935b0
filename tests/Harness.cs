using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using QualeNex;
using Xunit;

namespace Tests {
  /// <summary>
  /// One stand-in service on a loopback port and one MainForm, created as Program creates it;
  /// the test pumps the form's messages until what it waits for shows.
  /// </summary>
  sealed class Harness : IDisposable {
    const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;
    internal readonly Stub.Server Server;
    internal readonly MainForm Form;
    readonly List<Exception> errors = new List<Exception>();
    readonly ThreadExceptionEventHandler onError;

    public Harness(bool signIn = true) {
      int port;
      TcpListener l = new TcpListener(IPAddress.Loopback, 0); l.Start(); port = ((IPEndPoint)l.LocalEndpoint).Port; l.Stop();
      Server = new Stub.Server("demo", "secret");
      Server.Start(port);
      Api.Base = "http://127.0.0.1:" + port;
      Api.Token = signIn ? J.S(Api.Post("/api/auth/login", J.N("username", "demo", "password", "secret"), 5000), "token") : null;
      // As in Program: an exception in a handler is reported and the program goes on. The
      // missing user32 entry point of SetCue is expected under Mono; anything else fails the test.
      onError = (s, e) => { if (!(e.Exception is EntryPointNotFoundException)) errors.Add(e.Exception); };
      Application.ThreadException += onError;
      Form = new MainForm();
      Form.Show();
      if (signIn) Until(() => Agents.Count > 0 && Get<string>("activeId") != null);
    }

    public void Dispose() {
      if (!Form.IsDisposed) Form.Dispose();
      Application.ThreadException -= onError;
      Server.Stop();
      Assert.Empty(errors);
    }

    public void Until(Func<bool> done, int ms = 15000) {
      Stopwatch sw = Stopwatch.StartNew();
      while (!done()) {
        if (sw.ElapsedMilliseconds > ms) throw new TimeoutException("the window did not show the result in time");
        Application.DoEvents();
        Thread.Sleep(15);
      }
    }
    public void Pump(int ms) { Stopwatch sw = Stopwatch.StartNew(); Until(() => sw.ElapsedMilliseconds > ms); }

    /// <summary>Runs act on each modal dialog that opens over the form until act returns true.</summary>
    public void OnDialog(Func<Form, bool> act) {
      System.Windows.Forms.Timer t = new System.Windows.Forms.Timer { Interval = 100 };
      t.Tick += (s, e) => {
        Form f = Application.OpenForms.Cast<Form>().LastOrDefault(x => x != Form && x.Visible);
        if (f != null && act(f)) { t.Stop(); t.Dispose(); }
      };
      t.Start();
    }

    public T Get<T>(string field) { return Field<T>(Form, field); }
    public static T Field<T>(object o, string field) {
      for (Type t = o.GetType(); t != null; t = t.BaseType) { FieldInfo f = t.GetField(field, Any); if (f != null) return (T)f.GetValue(o); }
      throw new MissingFieldException(field);
    }
    public object Call(string method, params object[] args) { return Invoke(Form, method, args); }
    /// <summary>Calls a method as the control's own event would, e.g. Invoke(pill, "OnClick", EventArgs.Empty).</summary>
    public static object Invoke(object o, string method, params object[] args) {
      for (Type t = o.GetType(); t != null; t = t.BaseType) {
        MethodInfo m = t.GetMethods(Any).FirstOrDefault(x => x.Name == method && x.GetParameters().Length == args.Length);
        if (m != null) return m.Invoke(o, args);
      }
      throw new MissingMethodException(method);
    }
    public static void Click(Control c) { Invoke(c, "OnClick", EventArgs.Empty); }

    public static IEnumerable<Control> All(Control root) {
      foreach (Control c in root.Controls) { yield return c; foreach (Control d in All(c)) yield return d; }
    }
    public static Pill Pill(Control root, string text) { return All(root).OfType<Pill>().First(p => p.Text == text); }
    public Pill Pill(string text) { return Pill(Form, text); }

    public List<Agent> Agents { get { return Get<List<Agent>>("agents"); } }
    public Agent Agent(string name) { return Agents.First(a => a.Name == name); }
    public Agent Active { get { return Agents.FirstOrDefault(a => a.Id == Get<string>("activeId")); } }
    public List<Msg> Chat { get { return Get<ChatView>("chat").Messages; } }
    public string Toast { get { Label t = Get<Label>("toastLbl"); return t.Visible ? t.Text : ""; } }
    public Stub.Screen Screen(string name) { return Server.ScreenOf(Agent(name).Id); }

    /// <summary>The sidebar's rows as the user sees them: headers as text, cards as agent names.</summary>
    public static List<string> Rows(SidebarView sb, bool headers) {
      return Field<System.Collections.IList>(sb, "rows").Cast<object>().Where(r => Field<bool>(r, "Header") == headers)
        .Select(r => headers ? Field<string>(r, "Text") : Field<Agent>(r, "A").Name).ToList();
    }
    public Panel Body { get { return Get<Panel>("sideBody"); } }

    public void Select(string name) {
      Call("SelectAgent", Agent(name).Id);
      Until(() => !Get<bool>("fetchingMsgs"));
    }
    public void Send(string text) {
      Get<TextBox>("input").Text = text;
      Click(Get<Pill>("sendBtn"));
    }
  }
}
