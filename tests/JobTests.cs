/*
 * Drives the real main window through Harness, with one test for each user job. Each test starts a
 * stub server and a form, acts by calling the controls' own event methods through reflection, and
 * uses Harness.Until to pump messages until the expected state shows. Harness.Dispose fails the
 * test if any handler exception was reported. A modal dialog is answered by an OnDialog callback
 * registered before the click that opens it, because the timer tick inside the modal loop is what
 * fills the dialog in and submits it. Some tests post to the stub through Api directly, to make
 * server-side changes that the window must pick up on its own.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Drawing;
using System.Windows.Forms;
using QualeNex;
using Xunit;

namespace Tests {
  /// <summary>One short test for each job in shared/JOBS.md, through the real window.</summary>
  public class JobTests {
    /// <summary>
    /// Fills the dialog's user and pass boxes and clicks the pill that carries the sign-in caption.
    /// Callers read the err label straight afterwards, so they expect validation and server errors
    /// to be set before Click returns.
    /// </summary>
    static void SignIn(Form f, string user, string pass) {
      Harness.Field<TextBox>(f, "user").Text = user;
      Harness.Field<TextBox>(f, "pass").Text = pass;
      Harness.Click(Harness.Pill(f, "ورود"));
    }

    /// <summary>
    /// With signIn false the Harness leaves Api.Token null and does not wait for agents, so the
    /// form itself must open LoginForm. The callback returns false for any other form and keeps
    /// polling.
    /// </summary>
    [Fact]
    public void J01_StartAsksOnceAndSignsIn() {
      using (var h = new Harness(signIn: false)) {
        int dialogs = 0; var seen = new List<string>();
        // All three attempts are made inside one dialog. Counting dialogs checks that failed
        // attempts reuse the open dialog rather than opening a new one.
        h.OnDialog(f => {
          if (!(f is LoginForm)) return false;
          dialogs++;
          SignIn(f, "demo", ""); seen.Add(Harness.Field<Label>(f, "err").Text);
          SignIn(f, "demo", "wrong"); seen.Add(Harness.Field<Label>(f, "err").Text);
          SignIn(f, "demo", "secret");
          return true;
        });
        h.Until(() => h.Agents.Count == 5 && h.Active != null);
        // Gives a second dialog time to appear before the count is checked.
        h.Pump(300);
        Assert.Equal(1, dialogs);
        Assert.Equal("نام کاربری و رمز عبور را وارد کنید", seen[0]);
        Assert.Equal("نام کاربری یا رمز عبور اشتباه است", seen[1]);
        // After signing in, the first agent selected must be the lead.
        Assert.True(h.Active.Primary);
      }
    }

    [Fact]
    public void J02_AccountDialogReloadsAndShowsTheAccount() {
      using (var h = new Harness()) {
        // The callback handles whatever form opens first, which is expected to be the sign-in
        // dialog that opens after clicking the account line.
        h.OnDialog(f => { SignIn(f, "demo", "secret"); return true; });
        Harness.Click(h.Get<Label>("meSubLabel"));
        h.Until(() => h.Get<Label>("meSubLabel").Text == "@demo");
        Assert.Equal("demo • وزین آیدی", h.Get<Label>("meLabel").Text);
        Assert.Equal("حساب یکپارچه وزین آیدی متصل شد", h.Toast);
      }
    }

    [Fact]
    public void J03_TeamListShowsLeadAndCategoriesAndRefreshes() {
      using (var h = new Harness()) {
        var sb = h.Get<SidebarView>("sidebar");
        // Header rows read "category, three spaces, count". With one agent in each category, every
        // count is 1.
        Assert.Equal(new[] { "اصلی   1", "فروش   1", "پشتیبانی   1", "فنی   1", "محتوا   1" }, Harness.Rows(sb, true));
        Assert.Equal("سارا", Harness.Field<Agent>(sb, "primary").Name);
        // The agent is created on the server, not through the window. The wait below shows that
        // the window reloads the team by itself, within 13 seconds.
        Api.Post("/api/dot/team/create", J.N("name", "رضا", "role_title", "تست", "category", "فنی", "avatar_color", "#10b981", "computer_mode", "none"), 5000);
        h.Until(() => h.Agents.Count == 6, 13000);
        Assert.Contains("فنی   2", Harness.Rows(sb, true));
      }
    }

    [Fact]
    public void J04_SearchFiltersByNameOrRole() {
      using (var h = new Harness()) {
        var sb = h.Get<SidebarView>("sidebar");
        // Setting Text raises TextChanged, and the rows are checked with no wait, so the filter
        // applies at once. The query has spaces on both ends and still matches a role, so the
        // filter is expected to ignore them.
        h.Get<TextBox>("search").Text = " برنامه‌نویس ";
        Assert.Equal(new[] { "کاوه" }, Harness.Rows(sb, false));
        h.Get<TextBox>("search").Text = "نیما";
        Assert.Equal(new[] { "نیما" }, Harness.Rows(sb, false));
      }
    }

    [Fact]
    public void J05_ClickingACardOrTheLeadOpensTheChat() {
      using (var h = new Harness()) {
        var sb = h.Get<SidebarView>("sidebar");
        // Finds the card row for the chosen agent and reads its rectangle R, which is in the
        // sidebar's own coordinates, to click 30,20 inside it.
        var card = Harness.Field<System.Collections.IList>(sb, "rows").Cast<object>().First(r => !Harness.Field<bool>(r, "Header") && Harness.Field<Agent>(r, "A").Name == "مینا");
        Rectangle r0 = Harness.Field<Rectangle>(card, "R");
        Harness.Invoke(sb, "OnMouseClick", new MouseEventArgs(MouseButtons.Left, 1, r0.X + 30, r0.Y + 20, 0));
        h.Until(() => !h.Get<bool>("fetchingMsgs"));
        Assert.Equal("مینا", h.Get<Label>("headName").Text);
        Assert.Equal("پاسخ به پیام‌های مشتریان — بدون کامپیوتر", h.Get<Label>("headStatus").Text);
        Assert.Empty(h.Chat);
        // The point 150,40 is expected to land on the lead shown above the list. No wait is needed
        // because the header changes before the click returns.
        Harness.Invoke(sb, "OnMouseClick", new MouseEventArgs(MouseButtons.Left, 1, 150, 40, 0));
        Assert.Equal("سارا", h.Get<Label>("headName").Text);
        Assert.EndsWith("کامپیوتر مشترک • روشن و آماده", h.Get<Label>("headStatus").Text);
      }
    }

    [Fact]
    public void J06_SendShowsEchoThenStoredMessageAndReply() {
      using (var h = new Harness()) {
        h.Select("مینا");
        // The echo appears at once with Id 0 and the typing indicator on. The wait below then
        // requires exactly two messages with server ids, so the echo must be replaced, not kept
        // beside the stored copy.
        h.Send("سلام تیم");
        Assert.Equal(0, h.Chat.Single().Id);
        Assert.True(h.Get<ChatView>("chat").Typing);
        h.Until(() => h.Chat.Count == 2 && h.Chat.All(m => m.Id > 0));
        Assert.False(h.Get<ChatView>("chat").Typing);
        Assert.Equal("سلام تیم", h.Chat[0].Text);
        Assert.Contains("«سلام تیم»", h.Chat[1].Text);
      }
    }

    [Fact]
    public void J07_PollBringsForwardedMessagesAndActionRecordsToggle() {
      using (var h = new Harness()) {
        h.Select("مینا");
        // A message forwarded from one agent to the open chat. The open chat must show two
        // messages through polling alone, with the forwarded one first.
        Api.Post("/api/dot/agents/talk", J.N("from_agent_id", h.Agent("کاوه").Id, "to_agent_id", h.Agent("مینا").Id, "message", "گزارش آماده است"), 5000);
        h.Until(() => h.Chat.Count == 2, 8000);
        Assert.Equal("agent", h.Chat[0].Sender);
        Assert.Equal("کاوه", h.Chat[0].FromName);

        h.Select("سارا");
        // A long shell command repeated 30 times is expected to produce a reply that carries an
        // action record and switches the side panel to the computer.
        h.Send(string.Join(" ", Enumerable.Repeat("ls -la /home/sara/reports", 30)));
        h.Until(() => h.Chat.Any(m => !string.IsNullOrEmpty(m.Action)));
        Assert.Equal("computer", h.Get<string>("panelMode"));
        var chat = h.Get<ChatView>("chat");
        Msg rec = h.Chat.First(m => !string.IsNullOrEmpty(m.Action));
        // ActRect is in content coordinates, so the chat's scroll offset is subtracted to get a
        // point 20,10 inside the record as the control sees it. The same point collapses the
        // record again later.
        Func<MouseEventArgs> at = () => new MouseEventArgs(MouseButtons.Left, 1, (int)rec.ActRect.X + 20, (int)rec.ActRect.Y + 10 - Harness.Field<int>(chat, "scroll"), 0);
        Harness.Invoke(chat, "OnMouseClick", at());
        Assert.True(rec.Expanded);
        // The output, drawn 24 pixels narrower than the record, fits the 30 pixels less than its height.
        Size drawn = TextRenderer.MeasureText("$ " + rec.Action + "\r\n\r\n" + rec.Output, T.FS, new Size((int)rec.ActRect.Width - 24, int.MaxValue), TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak);
        // On failure, the message shows both heights.
        Assert.True(drawn.Height <= rec.ActRect.Height - 30, drawn.Height + " > " + (rec.ActRect.Height - 30));
        Harness.Invoke(chat, "OnMouseClick", at());
        Assert.False(rec.Expanded);
      }
    }

    [Fact]
    public void J08_DelegationToastsAndLandsInTheOtherChat() {
      using (var h = new Harness()) {
        // Naming another agent in a message to the lead delegates the work. The test expects a
        // toast, one unread message on that agent, and a single message from the lead in its chat.
        h.Send("نیما لطفا گزارش فروش را بفرست");
        h.Until(() => h.Toast == "کار به «نیما» ارجاع شد");
        h.Until(() => h.Agent("نیما").Unread == 1);
        h.Select("نیما");
        Assert.Equal("سارا", h.Chat.Single().FromName);
      }
    }

    [Fact]
    public void J09_NewAgentDialogCreatesAndSelects() {
      using (var h = new Harness()) {
        bool emptySent = true;
        // The first click with an empty name must leave the create pill enabled, so nothing is
        // sent. The name is then filled in, the dedicated-computer option is picked, and the agent
        // is created.
        h.OnDialog(f => {
          Pill create = Harness.Pill(f, "ساخت ایجنت");
          Harness.Click(create);
          emptySent = !create.Enabled;
          f.Controls.OfType<TextBox>().First().Text = "رضا";
          Harness.Click(Harness.Pill(f, "کامپیوتر اختصاصی\nسیستم‌عامل و منابع جدا"));
          Harness.Click(create);
          return true;
        });
        // More than one pill has this caption. The last one in control-tree order is the one that
        // opens the new-agent dialog.
        Harness.Click(Harness.All(h.Form).OfType<Pill>().Last(p => p.Text == "＋"));
        h.Until(() => h.Active != null && h.Active.Name == "رضا");
        Assert.False(emptySent);
        Assert.Equal(6, h.Agents.Count);
        // A new dedicated computer starts unprovisioned, and the toast explains that it is a paid
        // plan.
        Assert.Equal("not_provisioned", h.Active.ComputerState);
        Assert.StartsWith("کامپیوتر اختصاصی پلن پولی است", h.Toast);
      }
    }

    [Fact]
    public void J10_ProfilePanelChangesAndDeletes() {
      using (var h = new Harness()) {
        h.Select("نیما");
        Harness.Click(h.Get<Pill>("profBtn"));
        Assert.Equal("profile", h.Get<string>("panelMode"));
        // Waits for the profile's avatar image to load before the panel is rebuilt.
        h.Until(() => Harness.All(h.Body).OfType<PictureBox>().Any(p => p.Image != null));
        Control cards = h.Body.Controls[0];
        h.Call("LoadTeam");
        // After LoadTeam the panel is rebuilt. The old content must be disposed and replaced, not
        // stacked, so one child remains.
        h.Until(() => h.Body.Controls[0] != cards);
        Assert.True(cards.IsDisposed);
        Assert.Single(h.Body.Controls);
        Harness.Click(Harness.Pill(h.Body, "اندروید مشترک"));
        h.Until(() => Harness.All(h.Body).OfType<Label>().Any(l => l.Text.StartsWith("دستگاه اندرویدی وصل نیست")));
        ComboBox model = Harness.All(h.Body).OfType<ComboBox>().First();
        model.SelectedIndex = 1;
        // Setting SelectedIndex in code does not raise SelectionChangeCommitted, so the test
        // raises it the way a user's choice would.
        Harness.Invoke(model, "OnSelectionChangeCommitted", EventArgs.Empty);
        h.Until(() => h.Agent("نیما").Model == "deep-1");
        Harness.Click(Harness.Pill(h.Body, "★ ایجنت اصلی شود"));
        h.Until(() => h.Agent("نیما").Primary && !h.Agent("سارا").Primary);

        h.Select("کاوه");
        // Setting DialogResult on the confirmation closes it as Yes. After the delete, the lead
        // made above becomes active and the side panel closes.
        h.OnDialog(f => { f.DialogResult = DialogResult.Yes; return true; });
        Harness.Click(Harness.Pill(h.Body, "حذف ایجنت"));
        h.Until(() => h.Agents.Count == 4 && h.Active.Name == "نیما");
        Assert.Null(h.Get<string>("panelMode"));
      }
    }

    [Fact]
    public void J11_MessageAnotherAgentFromTheProfile() {
      using (var h = new Harness()) {
        // Clicking the chat header's name opens the profile panel. Its last combo box lists the
        // other agents by name.
        Harness.Click(h.Get<Label>("headName"));
        ComboBox to = Harness.All(h.Body).OfType<ComboBox>().Last();
        to.SelectedIndex = to.Items.IndexOf("مینا");
        Harness.All(h.Body).OfType<TextBox>().Single().Text = "وضعیت پیام‌ها؟";
        Harness.Click(Harness.Pill(h.Body, "ارسال"));
        h.Until(() => h.Chat.Any(m => m.Sender == "agent" && m.FromName == "مینا"));
        // The recipient's stored messages begin with the one sent from the lead, with the same
        // text.
        var theirs = J.L(Api.Get("/api/dot/agents/" + h.Agent("مینا").Id + "/messages?after=0"), "messages");
        Assert.Equal("سارا", J.S(theirs[0], "from_name"));
        Assert.Equal("وضعیت پیام‌ها؟", J.S(theirs[0], "text"));
      }
    }

    [Fact]
    public void J12_ComputerPanelShowsStateWakesAndStreams() {
      using (var h = new Harness()) {
        // The computer is put to sleep on the server, and LoadTeam is called so the window sees
        // the new state without waiting for its own refresh.
        Api.Post("/api/dot/agents/" + h.Active.Id + "/computer", J.N("action", "sleep"), 5000);
        h.Call("LoadTeam");
        h.Until(() => h.Active.ComputerState == "exited");
        Harness.Click(h.Get<Pill>("compBtn"));
        Label state = h.Get<Label>("screenState");
        Assert.True(state.Visible);
        Assert.StartsWith("😴", state.Text);
        // The state label must be the topmost child at its own centre, so nothing covers it and a
        // click reaches it.
        Assert.Same(state, state.Parent.GetChildAtPoint(new Point(state.Width / 2, state.Height / 2)));
        Harness.Click(state);
        h.Until(() => h.Get<ScreenBox>("screen").Image != null && !h.Get<Label>("screenState").Visible);
        Image first = h.Get<ScreenBox>("screen").Image;
        // Streaming means the image keeps changing, not just that one frame arrived.
        h.Until(() => h.Get<ScreenBox>("screen").Image != first, 3000);
        // A session that expires while frames stream: after signing in again they stream on.
        Api.Token = "expired";
        h.OnDialog(f => { SignIn(f, "demo", "secret"); return true; });
        h.Until(() => Api.Token != "expired" && !h.Get<bool>("relogging"));
        first = h.Get<ScreenBox>("screen").Image;
        h.Until(() => h.Get<ScreenBox>("screen").Image != first, 3000);
        // Closing the panel drops the screen control and hides the side panel.
        Harness.Click(Harness.Pill(h.Form, "✕"));
        Assert.Null(h.Get<ScreenBox>("screen"));
        Assert.False(h.Get<Panel>("sidePanel").Visible);
      }
    }

    [Fact]
    public void J13_RemoteControlReachesTheComputer() {
      using (var h = new Harness()) {
        Harness.Click(h.Get<Pill>("compBtn"));
        ScreenBox screen = h.Get<ScreenBox>("screen");
        // A point a quarter of the way across the drawn image and halfway down. Its remote
        // position is computed up front so the stub's records can be matched to it.
        Rectangle img = screen.ImageRect();
        Point at = new Point(img.X + img.Width / 4, img.Y + img.Height / 2), remote = screen.ToRemote(at);
        Harness.Invoke(screen, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, at.X, at.Y, 0));
        // Before control is taken, a click only shows a toast.
        Assert.Equal("برای کار با کامپیوتر، «در دست گرفتن کنترل» را بزنید", h.Toast);
        Harness.Click(h.Get<Pill>("controlBtn"));
        Stub.Screen s = h.Screen("سارا");
        Harness.Invoke(screen, "OnMouseDown", new MouseEventArgs(MouseButtons.Right, 1, at.X, at.Y, 0));
        // The right button reaches the computer as button 3 at the mapped point.
        h.Until(() => s.Pointer == "click 3 @ " + remote.X + "," + remote.Y);
        Harness.Invoke(screen, "OnMouseDoubleClick", new MouseEventArgs(MouseButtons.Left, 2, at.X, at.Y, 0));
        h.Until(() => s.Pointer.StartsWith("dblclick @ " + remote.X));
        Harness.Invoke(screen, "OnMouseWheel", new MouseEventArgs(MouseButtons.None, 0, at.X, at.Y, -120));
        h.Until(() => s.Pointer.StartsWith("scroll 1 @ "));
        Harness.Invoke(screen, "OnKeyPress", new KeyPressEventArgs('o'));
        Harness.Invoke(screen, "OnKeyPress", new KeyPressEventArgs('k'));
        h.Until(() => s.Typed.ToString().EndsWith("ok"));
        Harness.Invoke(screen, "OnKeyDown", new KeyEventArgs(Keys.Enter));
        Harness.Invoke(screen, "OnKeyDown", new KeyEventArgs(Keys.Control | Keys.C));
        h.Until(() => s.Keys.Contains("Return") && s.Keys.Contains("ctrl+c"));
        // Clicking the control pill again gives control back.
        Harness.Click(h.Get<Pill>("controlBtn"));
        Assert.False(h.Get<bool>("takeover"));
      }
    }

    [Fact]
    public void J14_QuickActionsOpenOnTheComputerOrAskForOne() {
      using (var h = new Harness()) {
        h.Select("مینا");
        // An agent with no computer gets a toast, and the profile panel opens instead.
        h.Call("QuickAction", "open_browser");
        Assert.StartsWith("این ایجنت کامپیوتر ندارد", h.Toast);
        Assert.Equal("profile", h.Get<string>("panelMode"));
        h.Select("سارا");
        h.Call("QuickAction", "open_terminal");
        Assert.Equal("computer", h.Get<string>("panelMode"));
        h.Until(() => h.Screen("سارا").Windows.Contains("Terminal") && h.Toast == "روی کامپیوتر باز شد");
        Harness.Click(Harness.Pill(h.Body, "📁 فایل‌ها"));
        h.Until(() => h.Screen("سارا").Windows.Contains("Files"));
      }
    }

    [Fact]
    public void J15_VaultAddsDeletesAndLogsIn() {
      using (var h = new Harness()) {
        int step = 0;
        // Each tick moves one step only once the list shows the result of the step before, so a
        // save or delete is never made against a stale list. The boxes are filled in order: title,
        // address, user name and password.
        h.OnDialog(f => {
          ListView lv = f.Controls.OfType<ListView>().Single();
          var box = Harness.All(f).OfType<TextBox>().ToList();
          Action<string, string, string> add = (t, u, p) => { box[0].Text = t; box[1].Text = "https://" + t; box[2].Text = u; box[3].Text = p; Harness.Click(Harness.Pill(f, "🔒 ذخیره رمزنگاری‌شده")); };
          if (step == 0) { add("bank", "ali", "p1"); step = 1; }
          else if (step == 1 && lv.Items.Count == 1) { add("mail", "sara", "p2"); step = 2; }
          else if (step == 2 && lv.Items.Count == 2) { lv.Items[1].Selected = true; Harness.Click(Harness.Pill(f, "حذف")); step = 3; }
          else if (step == 3 && lv.Items.Count == 1) { lv.Items[0].Selected = true; Harness.Click(Harness.Pill(f, "🚀 ورود در کروم ایجنت فعلی")); return true; }
          return false;
        });
        Harness.Click(h.Pill("🔐"));
        Stub.Screen s = h.Screen("سارا");
        // The stub's typed log is expected to hold the user name, a tab and masked characters,
        // never the stored password.
        h.Until(() => s.Typed.ToString().Contains("ali\t••"));
        Assert.Equal("computer", h.Get<string>("panelMode"));
        h.Until(() => h.Toast.StartsWith("صفحه ورود bank"));
        Harness.Click(Harness.Pill(h.Body, "👤"));
        h.Until(() => s.Typed.ToString().EndsWith("ali"));
        // The vault listing from the server must not contain the password in plain text.
        Assert.DoesNotContain("p1", J.Json(Api.Get("/api/dot/vault")));
      }
    }

    /// <summary>
    /// The address goes to the system's opener (xdg-open). Debian's Mono 6.8 finds it but does not
    /// run it and throws "Cannot find the specified file" from Process.Start: either outcome shows
    /// that the buttons ask for the web app.
    /// </summary>
    [Fact]
    public void J16_WebAppOpensInTheSystemBrowser() {
      string dir = Path.Combine(Path.GetTempPath(), "opener" + Guid.NewGuid().ToString("N")), log = Path.Combine(dir, "opened");
      Directory.CreateDirectory(dir);
      File.WriteAllText(Path.Combine(dir, "xdg-open"), "#!/bin/sh\necho \"$@\" >> " + log + "\n");
      System.Diagnostics.Process.Start("chmod", "+x " + Path.Combine(dir, "xdg-open")).WaitForExit();
      Environment.SetEnvironmentVariable("PATH", dir + ":" + Environment.GetEnvironmentVariable("PATH"));
      using (var h = new Harness()) {
        Harness.Click(h.Get<Pill>("compBtn"));
        foreach (string b in new[] { "🌐", "⤢" }) {
          try { Harness.Click(h.Pill(b)); }
          catch (System.Reflection.TargetInvocationException e) { Assert.Contains("Process.Start", e.InnerException.StackTrace); continue; }
          h.Until(() => File.Exists(log) && File.ReadAllText(log).Contains("https://app.example"));
        }
      }
    }
  }
}
