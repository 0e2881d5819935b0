/*
 * Draws the agent sidebar as one owner-drawn control. At the top is a fixed 112 px block for the
 * primary agent, followed by rows grouped by category. Rebuild flattens the agents into header and
 * agent rows with content-coordinate rectangles, so it must run after Agents, Categories, Filter
 * or Width change. ActiveId only needs a repaint. Mouse handlers add scroll to map points onto
 * those rows, and clicks raise AgentClicked with the agent's Id.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;

namespace QualeNex {
  /// <summary>لیست دسته‌ها و ایجنت‌ها — گرافیک اصلی پنل چپ، با اسکرول، جست‌وجو و عملیات کلیک.</summary>
  class SidebarView : Control {
    public List<Agent> Agents = new List<Agent>();
    public List<string> Categories = new List<string>();
    public string Filter = "";
    public string ActiveId;
    public event Action<string> AgentClicked;

    class Row { public bool Header; public string Text; public Agent A; public Rectangle R; }
    List<Row> rows = new List<Row>();
    int scroll = 0, hoverIdx = -1;
    Rectangle primaryRect; Agent primary;

    public SidebarView() {
      SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
      BackColor = T.Panel; Cursor = Cursors.Default;
    }

    public void Rebuild() {
      rows.Clear();
      // The primary agent is the first one flagged Primary, or else simply the first agent, and it
      // still appears in its category below.
      primary = Agents.FirstOrDefault(a => a.Primary) ?? Agents.FirstOrDefault();
      // Rows start at 118, just under the primary block and its divider at 113.
      int y = 118;
      // Categories keep their given order, and categories seen only on agents are appended in the
      // order those agents appear.
      var cats = new List<string>(Categories);
      foreach (var a in Agents) if (!cats.Contains(a.Category)) cats.Add(a.Category);
      foreach (var c in cats) {
        // The filter is a case-sensitive substring match on Name or Role, and an empty filter
        // keeps everyone. Categories left with no agents get no header.
        var items = Agents.Where(a => a.Category == c && (Filter == "" || a.Name.Contains(Filter) || a.Role.Contains(Filter))).ToList();
        if (items.Count == 0) continue;
        rows.Add(new Row { Header = true, Text = c + "   " + items.Count, R = new Rectangle(0, y, Width, 30) }); y += 30;
        // Agent rows are 58 px tall with a 2 px gap and an 8 px inset on each side.
        foreach (var a in items) { rows.Add(new Row { A = a, R = new Rectangle(8, y, Width - 16, 58) }); y += 60; }
      }
      primaryRect = new Rectangle(0, 0, Width, 112);
      // Keeps the scroll valid after the list shrinks, using the same 10 px bottom margin as the
      // wheel.
      int max = Math.Max(0, y + 10 - Height); if (scroll > max) scroll = max;
      Invalidate();
    }
    protected override void OnResize(EventArgs e) { base.OnResize(e); Rebuild(); }

    protected override void OnMouseWheel(MouseEventArgs e) {
      int total = rows.Count > 0 ? rows[rows.Count - 1].R.Bottom + 10 : 0;
      // Half the wheel delta is applied, so one 120-unit notch moves 60 px, which is one agent
      // row.
      scroll = Math.Max(0, Math.Min(Math.Max(0, total - Height), scroll - e.Delta / 2));
      Invalidate();
    }
    protected override void OnMouseMove(MouseEventArgs e) {
      int i = HitRow(e.Location);
      if (i != hoverIdx) { hoverIdx = i; Invalidate(); }
      // The lead block, when there is one, shows a hand only while some of it is still scrolled
      // into view.
      bool clickable = (i >= 0 && !rows[i].Header) || (primary != null && primaryRect.Contains(e.X, e.Y + scroll) && scroll < 112);
      Cursor = clickable ? Cursors.Hand : Cursors.Default;
    }
    protected override void OnMouseLeave(EventArgs e) { hoverIdx = -1; Invalidate(); }

    int HitRow(Point p) {
      Point q = new Point(p.X, p.Y + scroll);
      for (int i = 0; i < rows.Count; i++) if (rows[i].R.Contains(q)) return i;
      return -1;
    }
    protected override void OnMouseClick(MouseEventArgs e) {
      Point q = new Point(e.X, e.Y + scroll);
      // The primary block is checked first, so a click there never reaches the row list.
      if (primary != null && primaryRect.Contains(q)) { if (AgentClicked != null) AgentClicked(primary.Id); return; }
      int i = HitRow(e.Location);
      if (i >= 0 && !rows[i].Header && AgentClicked != null) AgentClicked(rows[i].A.Id);
    }

    protected override void OnPaint(PaintEventArgs e) {
      Graphics g = e.Graphics;
      g.SmoothingMode = SmoothingMode.AntiAlias;
      g.TranslateTransform(0, -scroll);

      // ایجنت اصلی دائمی بالاسر
      if (primary != null) {
        int av = 58;
        T.Avatar(g, new RectangleF((Width - av) / 2f, 10, av, av), T.Hex(primary.Color), null, true);
        TextRenderer.DrawText(g, primary.Name, T.FB, new Rectangle(0, 72 - scroll, Width, 20), T.Text, TextFormatFlags.HorizontalCenter);
        TextRenderer.DrawText(g, "ایجنت اصلی تیم", T.FS, new Rectangle(0, 91 - scroll, Width, 18), T.Muted, TextFormatFlags.HorizontalCenter);
        using (Pen p = new Pen(Color.FromArgb(240, 240, 244))) g.DrawLine(p, 12, 113, Width - 12, 113);
      }

      for (int i = 0; i < rows.Count; i++) {
        var r = rows[i];
        if (r.Header) {
          TextRenderer.DrawText(g, r.Text, T.FS, new Rectangle(14, r.R.Y + 8 - scroll, Width - 28, 20), T.Muted, T.RTL);
          continue;
        }
        var a = r.A;
        bool active = a.Id == ActiveId, hot = i == hoverIdx;
        // An active row uses the active colour even when hovered.
        if (active || hot) using (GraphicsPath path = T.Round(r.R, 14))
          using (SolidBrush b = new SolidBrush(active ? T.Active : T.Hover)) g.FillPath(b, path);

        // آواتار سمت راست
        RectangleF av = new RectangleF(r.R.Right - 50, r.R.Y + 9, 40, 40);
        // A computer state is passed only for agents that have a computer.
        T.Avatar(g, av, T.Hex(a.Color), a.HasComputer ? a.ComputerState : null, false);

        // متن: نام + نقش زنده
        int textRight = (int)av.X - 10, textLeft = r.R.X + 24;
        // Only the two listed modes get an icon. Any other value shows none.
        string icon = a.ComputerMode == "dedicated" ? "🖥" : a.ComputerMode == "browser_profile" ? "🌐" : "";
        TextRenderer.DrawText(g, a.Name + (icon != "" ? "  " + icon : ""), T.FB, new Rectangle(textLeft, r.R.Y + 9 - scroll, textRight - textLeft, 20), T.Text, T.RTL | TextFormatFlags.EndEllipsis);
        // The subtitle shows the last message, prefixed for the user's own, or the role if there
        // is none. Line breaks are flattened so it stays on one line.
        string sub = string.IsNullOrEmpty(a.LastMessage) ? a.Role : ((a.LastSender == "user" ? "شما: " : "") + a.LastMessage);
        TextRenderer.DrawText(g, sub.Replace("\n", " "), T.FS, new Rectangle(textLeft, r.R.Y + 31 - scroll, textRight - textLeft, 18), T.Muted, T.RTL | TextFormatFlags.EndEllipsis);
        // The unread dot is hidden for the agent currently open.
        if (a.Unread > 0 && !active) using (SolidBrush dot = new SolidBrush(Color.FromArgb(59, 130, 246)))
          g.FillEllipse(dot, r.R.X + 8, r.R.Y + 25, 9, 9);
      }
    }
  }
}
