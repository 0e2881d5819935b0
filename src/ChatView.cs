/*
 * Draws a scrolling chat transcript in a custom control, plus two small controls for a remote
 * screen view. SetMessages swaps in a list, and LayoutMessages stores each message's Top, Bubble,
 * ActRect and Height in content coordinates, along with the total contentH. OnPaint and the mouse
 * handlers then work only from those cached rectangles, shifted by scroll. So any change to
 * Messages, Width or an Expanded flag must be followed by a relayout before painting. ScreenBox
 * maps clicks from a letterboxed 1280×720 frame to remote pixels, and ScreenFrame paints the
 * rounded gradient behind it.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;

namespace QualeNex {
  /// <summary>کادر گفت‌وگو — حباب‌های پیام، رد عملیات روی کامپیوتر (قابل باز شدن)، نشانگر در حال تایپ.</summary>
  class ChatView : Control {
    public List<Msg> Messages = new List<Msg>();
    public Dictionary<string, Agent> AgentsById = new Dictionary<string, Agent>();
    public Agent Agent;
    public bool Typing;
    int scroll = 0, contentH = 0, typingPhase = 0;
    System.Windows.Forms.Timer anim = new System.Windows.Forms.Timer();

    const TextFormatFlags WRAP = TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak | TextFormatFlags.RightToLeft | TextFormatFlags.Right;

    public ChatView() {
      SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
      BackColor = T.Bg;
      // While Typing is set, the timer advances the highlighted dot through 0, 1, 2 and back to 0
      // every 350 ms. Otherwise it ticks without repainting.
      anim.Interval = 350; anim.Tick += delegate { if (Typing) { typingPhase = (typingPhase + 1) % 3; Invalidate(); } };
      anim.Start();
    }
    protected override void Dispose(bool disposing) { if (disposing) anim.Dispose(); base.Dispose(disposing); }

    public void SetMessages(List<Msg> list, bool stickBottom) {
      // The check uses the old contentH and counts anything within 120 px of the end as the
      // bottom. For example, with contentH 2000 and Height 600 the bottom is 1400, so any scroll
      // of 1280 or more follows new messages.
      bool wasBottom = scroll >= contentH - Height - 120;
      Messages = list;
      LayoutMessages();
      if (stickBottom || wasBottom) ScrollToBottom();
      Invalidate();
    }
    public void ScrollToBottom() { scroll = Math.Max(0, contentH - Height); Invalidate(); }

    void LayoutMessages() {
      // The column is capped at 820 px and centred, and bubbles take at most 78% of it. With Width
      // 1000, col is 820, left is 90 and maxBub is 639.
      int col = Math.Min(820, Width - 40);
      int left = (Width - col) / 2;
      int maxBub = (int)(col * 0.78);
      float y = 24;
      using (Graphics g = CreateGraphics()) {
        foreach (var m in Messages) {
          m.Top = y;
          bool user = m.Sender == "user";
          // Forwarded agent messages reserve 20 px above the bubble for the sender line that
          // OnPaint draws at m.Top.
          if (m.Sender == "agent") y += 20;
          // Empty text is measured as a space so the bubble keeps one line of height. Text wraps
          // 38 px inside maxBub, and the bubble then adds 44 px of width and 22 px of height.
          Size sz = TextRenderer.MeasureText(g, string.IsNullOrEmpty(m.Text) ? " " : m.Text, T.F, new Size(maxBub - 38, int.MaxValue), WRAP);
          float bw = Math.Min(maxBub, sz.Width + 44), bh = sz.Height + 22;
          // User bubbles hug the right edge of the column. All other bubbles start at its left
          // edge.
          float bx = user ? left + col - bw : left;
          m.Bubble = new RectangleF(bx, y, bw, bh);
          y += bh + 4;
          if (!string.IsNullOrEmpty(m.Action)) {
            // A collapsed action box is one 26 px header line, 90% of the bubble limit wide,
            // always placed at the column's left.
            float h = 26, w = maxBub * 0.9f;
            if (m.Expanded) {
              // The expanded record is measured with the same text, width and flags used to draw
              // it, so the box fits the output.
              Size os = TextRenderer.MeasureText(g, ActText(m), T.FS, new Size((int)w - 24, int.MaxValue), TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak);
              h += os.Height + 10;
            }
            m.ActRect = new RectangleF(left, y, w, h);
            y += h + 4;
          } else m.ActRect = RectangleF.Empty;
          y += 18; // فضا برای زمان
          // Height covers the bubble, the action box and the time strip, and OnPaint places the
          // time at Top + Height − 20.
          m.Height = y - m.Top;
          y += 4;
        }
      }
      contentH = (int)y + 50; // جا برای نشانگر تایپ
    }
    /// <summary>
    /// Builds the action record: the command after "$ ", then a blank line and the output cut to
    /// its first 900 characters, if there is any output. Layout and paint both call it, so the
    /// measured and drawn text stay identical.
    /// </summary>
    static string ActText(Msg m) { return "$ " + m.Action + (string.IsNullOrEmpty(m.Output) ? "" : "\r\n\r\n" + (m.Output.Length > 900 ? m.Output.Substring(0, 900) : m.Output)); }

    /// <summary>
    /// Very narrow sizes skip relayout. Otherwise the scroll is clamped again because contentH
    /// changes as text rewraps.
    /// </summary>
    protected override void OnResize(EventArgs e) { base.OnResize(e); if (Width > 50) { LayoutMessages(); scroll = Math.Max(0, Math.Min(scroll, contentH - Height)); } }
    /// <summary>
    /// Wheel-up gives a positive Delta and so lowers scroll. The result is clamped to between 0 and
    /// contentH − Height, never below 0.
    /// </summary>
    protected override void OnMouseWheel(MouseEventArgs e) { scroll = Math.Max(0, Math.Min(Math.Max(0, contentH - Height), scroll - e.Delta)); Invalidate(); }
    protected override void OnMouseClick(MouseEventArgs e) {
      // Mouse points are moved into content coordinates so they can be compared with the cached
      // rectangles.
      PointF p = new PointF(e.X, e.Y + scroll);
      // Only the first action box hit is toggled. The relayout pushes every later message down or
      // up.
      foreach (var m in Messages) if (!m.ActRect.IsEmpty && m.ActRect.Contains(p)) { m.Expanded = !m.Expanded; LayoutMessages(); Invalidate(); return; }
    }
    protected override void OnMouseMove(MouseEventArgs e) {
      PointF p = new PointF(e.X, e.Y + scroll);
      Cursor = Messages.Any(m => !m.ActRect.IsEmpty && m.ActRect.Contains(p)) ? Cursors.Hand : Cursors.Default;
    }

    protected override void OnPaint(PaintEventArgs e) {
      Graphics g = e.Graphics;
      g.SmoothingMode = SmoothingMode.AntiAlias;
      // Nothing is drawn until an Agent is assigned, not even the messages.
      if (Agent == null) return;
      Color ac = T.Hex(Agent.Color);

      // An empty, idle chat shows the agent's avatar, name and role centred instead of a
      // transcript.
      if (Messages.Count == 0 && !Typing) {
        // خوشامد
        int av = 76;
        T.Avatar(g, new RectangleF((Width - av) / 2f, Height / 2f - 110, av, av), ac, null, false);
        TextRenderer.DrawText(g, Agent.Name, T.FBig, new Rectangle(0, Height / 2 - 26, Width, 30), T.Text, TextFormatFlags.HorizontalCenter);
        TextRenderer.DrawText(g, Agent.Role, T.F, new Rectangle(40, Height / 2 + 8, Width - 80, 44), T.Muted, TextFormatFlags.HorizontalCenter | TextFormatFlags.WordBreak);
        return;
      }
      // Shapes are drawn through this translated Graphics, while every TextRenderer rectangle
      // below subtracts scroll itself. Keep both offsets in step when moving anything.
      g.TranslateTransform(0, -scroll);
      foreach (var m in Messages) {
        // Messages more than 40 px outside the visible band are skipped.
        if (m.Top + m.Height < scroll - 40 || m.Top > scroll + Height + 40) continue;
        bool user = m.Sender == "user";
        if (m.Sender == "agent") {
          // A null FromId is looked up as an empty key. An unknown sender gets no avatar, but the
          // label still appears with a fallback name.
          Agent from; AgentsById.TryGetValue(m.FromId ?? "", out from);
          if (from != null) T.Avatar(g, new RectangleF(m.Bubble.Right - 16, m.Top + 1, 16, 16), T.Hex(from.Color), null, false);
          TextRenderer.DrawText(g, "↩ از طرف " + (string.IsNullOrEmpty(m.FromName) ? "ایجنت دیگر" : m.FromName), T.FS,
            new Rectangle((int)m.Bubble.X, (int)m.Top - scroll, (int)m.Bubble.Width - 20, 18), T.Muted, T.RTL);
        }
        RectangleF b = m.Bubble;
        using (GraphicsPath path = T.Round(b, 18)) {
          if (user) using (SolidBrush br = new SolidBrush(ac)) g.FillPath(br, path);
          else {
            // Forwarded agent messages get an off-white fill and a dashed outline. Other non-user
            // messages are white with a solid outline.
            using (SolidBrush br = new SolidBrush(m.Sender == "agent" ? Color.FromArgb(251, 251, 253) : Color.White)) g.FillPath(br, path);
            using (Pen p = new Pen(T.Line)) { if (m.Sender == "agent") p.DashStyle = DashStyle.Dash; g.DrawPath(p, path); }
          }
        }
        TextRenderer.DrawText(g, m.Text, T.F,
          Rectangle.Round(new RectangleF(b.X + 15, b.Y + 10 - scroll, b.Width - 30, b.Height - 14)),
          user ? Color.White : T.Text, WRAP);
        // رد عملیات
        if (!m.ActRect.IsEmpty) {
          RectangleF ar = m.ActRect;
          using (GraphicsPath path = T.Round(ar, 10)) using (SolidBrush br = new SolidBrush(T.Soft)) g.FillPath(br, path);
          TextRenderer.DrawText(g, "🖥  روی کامپیوتر اجرا شد — " + (m.Expanded ? "بستن" : "جزئیات"), T.FS,
            new Rectangle((int)ar.X + 10, (int)ar.Y + 5 - scroll, (int)ar.Width - 20, 18), Color.FromArgb(70, 70, 82), T.RTL);
          // The output starts 28 px below the box top, beneath the header line, and uses the same
          // width as the measurement in LayoutMessages.
          if (m.Expanded) TextRenderer.DrawText(g, ActText(m), T.FS,
            new Rectangle((int)ar.X + 12, (int)ar.Y + 28 - scroll, (int)ar.Width - 24, (int)ar.Height - 30), Color.FromArgb(51, 65, 85),
            TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak);
        }
        // زمان پیام کنار حباب
        string tm = m.At > 0 ? new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(m.At).ToLocalTime().ToString("HH:mm") : "";
        float ty = m.Top + m.Height - 20;
        // At is read as Unix seconds in UTC and shown as local HH:mm. A zero or negative value
        // leaves the label blank. The time is right-aligned under user bubbles and left-aligned
        // otherwise.
        TextRenderer.DrawText(g, tm, T.FS, new Rectangle((int)b.X + 6, (int)ty - scroll, (int)b.Width - 12, 16),
          Color.FromArgb(163, 163, 178), user ? TextFormatFlags.Right : TextFormatFlags.Left);
      }
      // نشانگر در حال تایپ
      if (Typing) {
        // Recomputes the same column as LayoutMessages so the indicator lines up with agent
        // bubbles.
        int col = Math.Min(820, Width - 40), left = (Width - col) / 2;
        // The indicator sits in the 50 px that LayoutMessages reserves below the last message.
        RectangleF box = new RectangleF(left, contentH - 46, 64, 34);
        using (GraphicsPath path = T.Round(box, 17)) {
          g.FillPath(Brushes.White, path);
          using (Pen p = new Pen(T.Line)) g.DrawPath(p, path);
        }
        // The dot whose index equals typingPhase is drawn darker.
        for (int i = 0; i < 3; i++)
          using (SolidBrush br = new SolidBrush(i == typingPhase ? Color.FromArgb(120, 120, 135) : Color.FromArgb(210, 210, 220)))
            g.FillEllipse(br, box.X + 15 + i * 13, box.Y + 13, 8, 8);
      }
    }
  }

  /// <summary>نمایشگر تصویر صفحه کامپیوتر ایجنت — تبدیل مختصات کلیک‌ها و صفحه‌کلید.</summary>
  class ScreenBox : PictureBox {
    /// <summary>
    /// Making the box selectable lets it take focus and receive keyboard input.
    /// </summary>
    public ScreenBox() { SetStyle(ControlStyles.Selectable, true); TabStop = true; }
    /// <summary>
    /// Claiming every key as an input key keeps arrows and Tab reaching this control instead of
    /// moving focus.
    /// </summary>
    protected override bool IsInputKey(Keys keyData) { return true; }
    public Rectangle ImageRect() {
      // Fits a 16:9 frame inside the control and centres it. With a 1000×700 control, sc is
      // 0.78125, giving 1000×562 at y 69.
      float sc = Math.Min(Width / 1280f, Height / 720f);
      int w = (int)(1280 * sc), h = (int)(720 * sc);
      return new Rectangle((Width - w) / 2, (Height - h) / 2, w, h);
    }
    public Point ToRemote(Point p) {
      Rectangle r = ImageRect();
      // Returns (−1, −1) when the control has no area or the point falls in the letterbox bars.
      if (r.Width <= 0 || r.Height <= 0) return new Point(-1, -1);
      if (!r.Contains(p)) return new Point(-1, -1);
      // Scales the offset back to 1280×720. In the 1000×562 example, a click at (500, 350) maps to
      // (640, 360).
      return new Point((int)((p.X - r.X) * 1280.0 / r.Width), (int)((p.Y - r.Y) * 720.0 / r.Height));
    }
  }

  /// <summary>پس‌زمینه گرادیانی نمایشگر.</summary>
  class ScreenFrame : Panel {
    public ScreenFrame() { SetStyle(ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true); Padding = new Padding(14); }
    protected override void OnPaintBackground(PaintEventArgs e) {
      Graphics g = e.Graphics;
      g.SmoothingMode = SmoothingMode.AntiAlias;
      T.ParentBack(this, g);
      // Shrinking by one pixel keeps the rounded edge inside the client area.
      using (GraphicsPath path = T.Round(new RectangleF(0, 0, Width - 1, Height - 1), 18))
      using (LinearGradientBrush gb = new LinearGradientBrush(ClientRectangle, Color.FromArgb(205, 214, 232), Color.FromArgb(159, 176, 207), 60f))
        g.FillPath(gb, path);
    }
  }
}
