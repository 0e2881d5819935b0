using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using QualeNex;
using Xunit;

namespace Tests {
  /// <summary>One short test for each job in shared/JOBS.md, through the real window.</summary>
  public class JobTests {
    static void SignIn(Form f, string user, string pass) {
      Harness.Field<TextBox>(f, "user").Text = user;
      Harness.Field<TextBox>(f, "pass").Text = pass;
      Harness.Click(Harness.Pill(f, "ورود"));
    }

    [Fact]
    public void J01_StartAsksOnceAndSignsIn() {
      using (var h = new Harness(signIn: false)) {
        int dialogs = 0; var seen = new List<string>();
        h.OnDialog(f => {
          if (!(f is LoginForm)) return false;
          dialogs++;
          SignIn(f, "demo", ""); seen.Add(Harness.Field<Label>(f, "err").Text);
          SignIn(f, "demo", "wrong"); seen.Add(Harness.Field<Label>(f, "err").Text);
          SignIn(f, "demo", "secret");
          return true;
        });
        h.Until(() => h.Agents.Count == 5 && h.Active != null);
        h.Pump(300);
        Assert.Equal(1, dialogs);
        Assert.Equal("نام کاربری و رمز عبور را وارد کنید", seen[0]);
        Assert.Equal("نام کاربری یا رمز عبور اشتباه است", seen[1]);
        Assert.True(h.Active.Primary);
      }
    }

    [Fact]
    public void J02_AccountDialogReloadsAndShowsTheAccount() {
      using (var h = new Harness()) {
        h.OnDialog(f => { SignIn(f, "demo", "secret"); return true; });
        Harness.Click(h.Get<Label>("meSubLabel"));
        h.Until(() => h.Get<Label>("meSubLabel").Text == "@demo");
        Assert.Equal("demo • وزین آیدی", h.Get<Label>("meLabel").Text);
        Assert.Equal("حساب یکپارچه وزین آیدی متصل شد", h.Toast);
      }
    }
  }
}
