/*
 * Checks the rules behind the jobs. Some tests build a SidebarView or ScreenBox alone at a fixed
 * size and read its private fields, some call J and Api directly, and the rest run the full window
 * through Harness to reach error paths, polling, send guards and key mapping. The numbers in the
 * assertions follow from the sizes and data that each test sets.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using QualeNex;
using Xunit;

namespace Tests {
  /// <summary>The rules, branches and error paths that the jobs rest on.</summary>
  public class RuleTests {
    /// <summary>
    /// An agent with a fixed colour and no computer, which is enough for the sidebar to lay out a
    /// card.
    /// </summary>
    static Agent A(string id, string name, string role, string cat, bool primary = false) {
      return new Agent { Id = id, Name = name, Role = role, Category = cat, Primary = primary, Color = "#6366f1", ComputerMode = "none" };
    }

    [Fact]
    public void SidebarFilterCategoryOrderAndScroll() {
      var sb = new SidebarView { Size = new Size(300, 400) };
      sb.Agents = new List<Agent> { A("1", "Sara", "Lead", "Main", true), A("2", "Nima", "Sales rep", "Sales"), A("3", "Kave", "dev", "Extra"), A("4", "Lili", "dev ops", "Sales") };
      sb.Categories = new List<string> { "Sales", "Main", "Empty" };
      sb.Rebuild();
      // Headers follow the Categories order. "Empty" has no agents, so it gets no header, and
      // "Extra" is missing from the list, so it comes last.
      Assert.Equal(new[] { "Sales   2", "Main   1", "Extra   1" }, Harness.Rows(sb, true));
      sb.Filter = "nima"; sb.Rebuild();
      // The lower-case query matches no card, so the test expects the filter to be case-sensitive.
      Assert.Empty(Harness.Rows(sb, false));
      sb.Filter = "dev"; sb.Rebuild();
      // Counts reflect only the matching cards, so "Main" disappears. Sorting makes the assertion
      // independent of header order.
      Assert.Equal(new[] { "Extra   1", "Sales   1" }, Harness.Rows(sb, true).OrderBy(x => x));
      Assert.Equal(new[] { "Kave", "Lili" }, Harness.Rows(sb, false).OrderBy(x => x));

      sb.Filter = ""; sb.Size = new Size(300, 200); sb.Rebuild();
      Harness.Invoke(sb, "OnMouseWheel", new MouseEventArgs(MouseButtons.None, 0, 10, 10, -120));
      // One wheel notch of -120 scrolls 60 pixels.
      Assert.Equal(60, Harness.Field<int>(sb, "scroll"));
      Harness.Invoke(sb, "OnMouseWheel", new MouseEventArgs(MouseButtons.None, 0, 10, 10, -12000));
      // The scroll is clamped to the content height minus the 200-pixel view. With three headers
      // and four cards that is 118 + 90 + 240 - 2 + 10 - 200 = 256.
      Assert.Equal(118 + 3 * 30 + 4 * 60 - 2 + 10 - 200, Harness.Field<int>(sb, "scroll"));
      Harness.Invoke(sb, "OnMouseWheel", new MouseEventArgs(MouseButtons.None, 0, 10, 10, 12000));
      Assert.Equal(0, Harness.Field<int>(sb, "scroll"));
    }

    [Fact]
    public void ScreenToRemoteMapsTheImageAndRefusesTheLetterbox() {
      var s = new ScreenBox { Size = new Size(800, 600) };
      // The image is 16:9 and letterboxed in 800x600: 450 pixels high from y = 75. The centre maps
      // to 400/800*1280 = 640 and (300-75)/450*720 = 360.
      Assert.Equal(new Point(640, 360), s.ToRemote(new Point(400, 300)));
      Assert.Equal(new Point(0, 0), s.ToRemote(new Point(0, 75)));
      // y = 60 is above the image and y = 530 is below its end at 525, so both give -1,-1.
      Assert.Equal(new Point(-1, -1), s.ToRemote(new Point(400, 60)));
      Assert.Equal(new Point(-1, -1), s.ToRemote(new Point(400, 530)));
      s.Size = new Size(0, 0);
      Assert.Equal(new Point(-1, -1), s.ToRemote(new Point(0, 0)));
    }

    [Fact]
    public void JReadsMissingKeysAsEmptyAndNumbersInvariant() {
      CultureInfo was = Thread.CurrentThread.CurrentCulture;
      // German formatting uses a decimal comma, so this checks that numbers are still written with
      // a point.
      Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
      try {
        var o = J.Parse("{\"n\": 2.5, \"b\": true, \"o\": \"text\", \"l\": [{\"id\": \"c1\"}, 3]}");
        Assert.Equal("2.5", J.S(o, "n"));
        Assert.Equal("", J.S(o, "none"));
        Assert.Equal("", J.S(null, "n"));
        Assert.True(J.B(o, "b"));
        Assert.False(J.B(o, "none"));
        Assert.False(J.B(null, "b"));
        Assert.Null(J.O(o, "o"));
        Assert.Null(J.O(null, "o"));
        // The non-object 3 in the list is dropped, so only the one object remains.
        Assert.Equal("c1", J.S(J.L(o, "l").Single(), "id"));
        Assert.Empty(J.L(o, "none"));
        Assert.Empty(J.L(null, "l"));
        // J.L also reads a typed list stored into the dictionary after parsing.
        o["l"] = new List<Dictionary<string, object>> { J.N("id", "c2") };
        Assert.Equal("c2", J.S(J.L(o, "l").Single(), "id"));
      } finally { Thread.CurrentThread.CurrentCulture = was; }
    }

    [Fact]
    public void ApiTurns401IntoAuthExceptionAndCarriesTheServersError() {
      using (var h = new Harness()) {
        // A name of one space is rejected by the server, and its error text becomes the exception
        // message.
        var ex = Assert.Throws<Exception>(() => Api.Post("/api/dot/team/create", J.N("name", " "), 5000));
        Assert.Equal("نام ایجنت لازم است", ex.Message);
        Api.Token = "stale";
        Assert.Equal("وارد نشده‌اید", Assert.Throws<AuthException>(() => Api.Get("/api/dot/team")).Message);
        Api.Token = null;
        // With no token at all, image requests also raise AuthException.
        Assert.Throws<AuthException>(() => Api.Bytes("/api/dot/desktop/frame.jpg?agent=a1"));
      }
    }

    [Fact]
    public void CancellingTheLoginClosesTheProgram() {
      using (var h = new Harness(signIn: false)) {
        h.OnDialog(f => { Harness.Click(Harness.Pill(f, "انصراف")); return true; });
        // The wait for disposal is the only check. Harness.Dispose skips disposing a form that has
        // already closed.
        h.Until(() => h.Form.IsDisposed);
      }
    }

    [Fact]
    public void PollingAsksOnlyForNewerMessagesAndKeepsTheEchoUntilTheyCome() {
      using (var h = new Harness()) {
        h.Select("مینا");
        string mina = h.Agent("مینا").Id, kave = h.Agent("کاوه").Id;
        Api.Post("/api/dot/agents/talk", J.N("from_agent_id", kave, "to_agent_id", mina, "message", "یک"), 5000);
        h.Call("LoadMessages", false);
        h.Until(() => h.Chat.Count == 2);
        // lastIds keeps the highest id seen for each agent, so the next poll asks only for newer
        // messages and adds nothing.
        Assert.Equal(h.Chat[1].Id, h.Get<Dictionary<string, int>>("lastIds")[mina]);
        h.Call("LoadMessages", false);
        h.Until(() => !h.Get<bool>("fetchingMsgs"));
        Assert.Equal(2, h.Chat.Count);

        h.Chat.Add(new Msg { Id = 0, Sender = "user", Text = "echo" });
        h.Call("LoadMessages", false);
        h.Until(() => !h.Get<bool>("fetchingMsgs"));
        // An echo with Id 0 survives a poll that brings nothing new.
        Assert.Contains(h.Chat, m => m.Id == 0);
        Api.Post("/api/dot/agents/talk", J.N("from_agent_id", kave, "to_agent_id", mina, "message", "دو"), 5000);
        h.Call("LoadMessages", false);
        h.Until(() => h.Chat.Count == 4);
        // Once new messages arrive the echo is dropped, and no id appears twice.
        Assert.DoesNotContain(h.Chat, m => m.Id == 0);
        Assert.Equal(h.Chat.Select(m => m.Id).Distinct().Count(), h.Chat.Count);
      }
    }

    [Fact]
    public void SendIgnoresShiftEnterEmptyTextAndASecondSendAndToastsErrors() {
      using (var h = new Harness()) {
        h.Select("مینا");
        TextBox input = h.Get<TextBox>("input");
        h.Send("   ");
        input.Text = "x";
        // Shift+Return must not send.
        Harness.Invoke(input, "OnKeyDown", new KeyEventArgs(Keys.Return | Keys.Shift));
        Assert.Empty(h.Chat);
        Harness.Invoke(input, "OnKeyDown", new KeyEventArgs(Keys.Return));
        // A send made while the previous one is pending is ignored, so only the echo of "x" shows.
        h.Send("y");
        Assert.Single(h.Chat);
        h.Until(() => !h.Get<bool>("sending") && h.Chat.Count == 2);
        Assert.Equal("x", h.Chat[0].Text);

        // Deleting the open agent on the server makes the next send fail with a toast, and the
        // send button must be usable again afterwards.
        Api.Post("/api/dot/agents/" + h.Agent("مینا").Id + "/delete", J.N(), 5000);
        h.Send("z");
        h.Until(() => h.Toast == "خطا: ایجنت پیدا نشد");
        Assert.True(h.Get<Pill>("sendBtn").Enabled);
      }
    }

    [Fact]
    public void ScreenKeysAreSentByTheirRemoteNames() {
      using (var h = new Harness()) {
        Harness.Click(h.Get<Pill>("compBtn"));
        ScreenBox screen = h.Get<ScreenBox>("screen");
        Harness.Invoke(screen, "OnKeyDown", new KeyEventArgs(Keys.PageUp));
        Stub.Screen s = h.Screen("سارا");
        h.Pump(300);
        // Keys pressed before taking control reach nothing.
        Assert.Empty(s.Keys);
        Harness.Click(h.Get<Pill>("controlBtn"));
        foreach (Keys k in new[] { Keys.PageUp, Keys.PageDown, Keys.Back, Keys.Escape, Keys.A, Keys.Control | Keys.Z })
          Harness.Invoke(screen, "OnKeyDown", new KeyEventArgs(k));
        // Six keys are pressed but five arrive, because the plain letter is not sent as a named
        // key. The pump afterwards checks that no sixth one follows.
        h.Until(() => s.Keys.Count == 5);
        h.Pump(300);
        // Remote names such as Prior and Next stand for the page keys. An ordinal sort makes the
        // check independent of arrival order.
        Assert.Equal(new[] { "BackSpace", "Escape", "Next", "Prior", "ctrl+z" }, s.Keys.OrderBy(k => k, StringComparer.Ordinal));
      }
    }

    [Fact]
    public void DedicatedComputerIsUnpaidUntilTheAccountPays() {
      using (var h = new Harness()) {
        h.Select("کاوه");
        Harness.Click(h.Get<Label>("headStatus"));
        Harness.Click(Harness.Pill(h.Body, "کامپیوتر اختصاصی\nسیستم‌عامل و منابع جدا"));
        // Switching to a dedicated computer shows the paid-plan toast and a monthly price, and
        // leaves the computer unprovisioned.
        h.Until(() => h.Toast.StartsWith("کامپیوتر اختصاصی پلن پولی است") && h.Agent("کاوه").ComputerMode == "dedicated");
        Assert.Equal("not_provisioned", h.Agent("کاوه").ComputerState);
        Assert.Contains(Harness.All(h.Body).OfType<Label>(), l => l.Text == "≈ $12.5/ماه");
        Harness.Click(Harness.Pill(h.Body, "⚡ بیدار"));
        h.Until(() => h.Toast == "پلن کامپیوتر اختصاصی پرداخت نشده است");
        Assert.Equal("not_provisioned", h.Agent("کاوه").ComputerState);

        // Only after the stub marks the account as paid does waking succeed and sleep work.
        h.Server.Paid = true;
        Harness.Click(Harness.Pill(h.Body, "⚡ بیدار"));
        h.Until(() => h.Agent("کاوه").ComputerState == "running");
        Harness.Click(Harness.Pill(h.Body, "🌙 خواب"));
        h.Until(() => h.Agent("کاوه").ComputerState == "exited");
      }
    }

    [Fact]
    public void VaultBarWithNothingSavedOpensTheVault() {
      using (var h = new Harness()) {
        Harness.Click(h.Get<Pill>("compBtn"));
        bool opened = false;
        h.OnDialog(f => { opened = f.Text == "گاوصندوق رمزها"; f.Close(); return true; });
        Harness.Click(Harness.Pill(h.Body, "🔑"));
        // Click returns only after the modal vault dialog has closed, so the flag can be checked
        // at once.
        Assert.True(opened);
        Assert.Equal(0, h.Screen("سارا").Typed.Length);
      }
    }
  }
}
