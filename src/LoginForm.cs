using System;
using System.Drawing;
using System.Windows.Forms;

namespace QualeNex {
  /// <summary>ورود با نام کاربری و رمز؛ توکن در Api می‌ماند.</summary>
  class LoginForm : Form {
    TextBox user, pass;
    Label err;

    public LoginForm() {
      Text = "ورود به وزین آیدی"; Size = new Size(380, 290); StartPosition = FormStartPosition.CenterParent; FormBorderStyle = FormBorderStyle.FixedDialog;
      MaximizeBox = false; MinimizeBox = false; BackColor = Color.White; Font = T.F; RightToLeft = RightToLeft.Yes; RightToLeftLayout = true; ShowInTaskbar = false; Icon = T.AppIcon();
      user = new TextBox { Location = new Point(20, 42), Size = new Size(325, 26), RightToLeft = RightToLeft.No };
      pass = new TextBox { Location = new Point(20, 100), Size = new Size(325, 26), RightToLeft = RightToLeft.No, UseSystemPasswordChar = true };
      err = new Label { ForeColor = T.Danger, Font = T.FS, Location = new Point(20, 134), Size = new Size(325, 36) };
      Pill ok = Pill.Dark("ورود", 160, 38); ok.Location = new Point(185, 180);
      Pill cancel = new Pill("انصراف", 100, 38); cancel.Location = new Point(20, 180);
      ok.Click += (s, e) => Submit();
      cancel.Click += (s, e) => { DialogResult = DialogResult.Cancel; };
      pass.KeyDown += (s, e) => { if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; Submit(); } };
      Controls.AddRange(new Control[] {
        new Label { Text = "نام کاربری", Font = T.FB, Location = new Point(20, 18), Size = new Size(325, 20) }, user,
        new Label { Text = "رمز عبور", Font = T.FB, Location = new Point(20, 76), Size = new Size(325, 20) }, pass, err, ok, cancel });
    }

    /// <summary>An empty field is not sent; a refusal keeps the dialog open with the server's text.</summary>
    void Submit() {
      string u = user.Text.Trim(), p = pass.Text;
      if (u == "" || p == "") { err.Text = "نام کاربری و رمز عبور را وارد کنید"; return; }
      try { Api.Token = J.S(Api.Post("/api/auth/login", J.N("username", u, "password", p), 30000), "token"); }
      catch (Exception ex) { err.Text = ex.Message; return; }
      DialogResult = DialogResult.OK;
    }
  }
}
