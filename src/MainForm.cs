/*
 * Runs the main window of a desktop client that chats with a team of agents, edits each agent's
 * settings and shows a live, controllable view of an agent's remote computer. Network calls run on
 * the thread pool through Bg, and every result or error is posted back to the UI thread through
 * Ui, so fields such as agents, team, msgs and the busy flags are changed in UI-thread code while
 * worker lambdas use ids copied beforehand. WinForms timers poll messages, the team and screen
 * frames, and batch typed characters. Selecting an agent shows cached messages, reloads them in
 * full and rebuilds whichever side panel is open.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace QualeNex {
    /// <summary>
    /// The form's fields hold all client state. Every refresh path, whether a timer tick, a dialog
    /// action or a finished request, ends by rebuilding the sidebar, the header and the open panel
    /// from that state.
    /// </summary>
    internal class MainForm : Form {
        /// <summary>
        /// Unicode P/Invoke with a string lParam, used only by SetCue. It is a static overload and
        /// is separate from the instance SendMessage() that posts chat text.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "SendMessage", CharSet = CharSet.Unicode)]
        private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wp, string lp);

        // State
        List<Agent> agents = new List<Agent>();
        /// <summary>
        /// Last team response. It is null until the first load, so BuildProfile and ShowNewAgent
        /// return early before then. BuildComputer and ShowVault read it and ShowVault writes to
        /// it.
        /// </summary>
        Dictionary<string, object> team;
        /// <summary>
        /// Id of the selected agent. Active resolves it against agents on every access, so an id
        /// that has left the team yields a null Active rather than an error.
        /// </summary>
        string activeId;
        /// <summary>
        /// Per-agent message cache keyed by agent id. Entries with Id 0 are local echoes that
        /// SendMessage adds before the server replies.
        /// </summary>
        Dictionary<string, List<Msg>> msgs = new Dictionary<string, List<Msg>>();
        /// <summary>
        /// Id of the last message received per agent. Incremental polls send it as the after value
        /// so only newer messages come back.
        /// </summary>
        Dictionary<string, int> lastIds = new Dictionary<string, int>();
        /// <summary>
        /// sending blocks a second send and pauses polling until the reply arrives. takeover means
        /// the user's mouse and keys go to the remote screen, and SelectAgent resets it to false
        /// for each newly selected agent.
        /// </summary>
        bool sending, takeover;
        string panelMode; // null|profile|computer
        Label inputPlaceholder;
        Label meLabel, meSubLabel;
        /// <summary>
        /// Linear search on every read. It is null when nothing is selected or the selected id is
        /// no longer in the list.
        /// </summary>
        Agent Active { get { return agents.FirstOrDefault(a => a.Id == activeId); } }

        // UI
        SidebarView sidebar;
        TextBox search;
        ChatView chat;
        TextBox input;
        Pill sendBtn, compBtn, profBtn;
        Panel header, sidePanel, sideBody;
        AvatarBox headAv;
        Label headName, headStatus, toastLbl;
        Pill tabProfile, tabComputer;
        ScreenBox screen;
        Label screenState;
        Pill controlBtn;
        Label controlLbl;

        /// <summary>
        /// These are WinForms timers, so every Tick handler below runs on the UI thread and may
        /// touch form state without marshalling.
        /// </summary>
        System.Windows.Forms.Timer msgTimer = new System.Windows.Forms.Timer();
        System.Windows.Forms.Timer teamTimer = new System.Windows.Forms.Timer();
        System.Windows.Forms.Timer frameTimer = new System.Windows.Forms.Timer();
        System.Windows.Forms.Timer toastTimer = new System.Windows.Forms.Timer();
        System.Windows.Forms.Timer typeTimer = new System.Windows.Forms.Timer();
        /// <summary>
        /// Busy guards that stop a slow request from overlapping the next timer tick. Both the
        /// success and fail callbacks clear them, so one error cannot stop polling for good.
        /// </summary>
        bool fetchingFrame, fetchingMsgs;
        /// <summary>
        /// Holds printable characters typed on the remote screen until FlushTyping sends them as
        /// one request.
        /// </summary>
        StringBuilder typeBuf = new StringBuilder();
        /// <summary>
        /// Stops several failed requests from stacking login dialogs. ShowDialog runs a nested
        /// message loop in which more auth failures can arrive.
        /// </summary>
        bool relogging;

        /// <summary>
        /// Builds the controls and wires the timers, but starts no network work. Polling begins in
        /// the Shown handler, after the window handle exists that BeginInvoke in Ui needs.
        /// </summary>
        public MainForm() {
            Text = "وزین ایجنت";
            Size = new Size(1440, 900);
            MinimumSize = new Size(1000, 640);
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = T.Bg;
            Font = T.F;
            Icon = T.AppIcon();
            KeyPreview = true;
            BuildLayout();
            // Messages are polled every 3 s and the team every 10 s. Each poll is skipped by its
            // own guards while a fetch is already running.
            msgTimer.Interval = 3000; msgTimer.Tick += (s, e) => LoadMessages(false);
            teamTimer.Interval = 10000; teamTimer.Tick += (s, e) => LoadTeam();
            // Screen frames are refreshed every 550 ms. OpenPanel starts this timer only for the
            // computer panel, and ClosePanel or a profile switch stops it.
            frameTimer.Interval = 550; frameTimer.Tick += (s, e) => FetchFrame();
            // The toast hides itself after 3.6 s. Toast restarts this timer, so a new message
            // always gets the full time.
            toastTimer.Interval = 3600; toastTimer.Tick += (s, e) => { toastLbl.Visible = false; toastTimer.Stop(); };
            // 160 ms of no key presses ends a typing burst. OnScreenKeyPress restarts this timer
            // on each character.
            typeTimer.Interval = 160; typeTimer.Tick += (s, e) => FlushTyping();
            // The first team load picks an agent through SelectAgent. The frame timer is left
            // stopped because no panel is open yet.
            Shown += (s, e) => { LoadTeam(); msgTimer.Start(); teamTimer.Start(); };
        }

        /// <summary>
        /// Builds three docked columns: the agent list on the right, the profile or computer panel
        /// on the left and chat in the middle. Within each container the Fill control is added
        /// first and edge-docked controls after it, because WinForms docks the last added control
        /// first, so edges claim their space before Fill takes what is left.
        /// </summary>
        void BuildLayout() {
            // ─── Right sidebar (agent list) ───
            Panel side = new Panel { Dock = DockStyle.Right, Width = 300, BackColor = T.Panel };
            // Draws a one-pixel divider down the sidebar's left edge, next to the chat.
            side.Paint += (s, e) => { using (Pen p = new Pen(T.Line)) e.Graphics.DrawLine(p, 0, 0, 0, side.Height); };

            Panel rail = new Panel { Dock = DockStyle.Top, Height = 56, BackColor = T.Panel };
            search = new TextBox { BorderStyle = BorderStyle.None, BackColor = T.Soft, Font = T.F, RightToLeft = RightToLeft.Yes };
            // The borderless TextBox sits at (10,8) inside a 228×34 wrapper of the same colour, so
            // the wrapper is what looks like the search field.
            Panel searchWrap = new Panel { BackColor = T.Soft, Bounds = new Rectangle(58, 12, 228, 34) };
            search.Bounds = new Rectangle(10, 8, 208, 20);
            searchWrap.Controls.Add(search);
            SetCue(search, "جستجوی ایجنت…");
            // Filters on every keystroke with trimmed text. An empty box gives an empty filter and
            // rebuilds the full list.
            search.TextChanged += (s, e) => { sidebar.Filter = search.Text.Trim(); sidebar.Rebuild(); };
            Pill plusBtn = Pill.Dark("＋", 36, 34);
            plusBtn.Location = new Point(14, 12);
            plusBtn.Radius = 12;
            plusBtn.Font = new Font("Segoe UI", 12f, FontStyle.Bold);
            plusBtn.Click += (s, e) => ShowNewAgent();
            rail.Controls.Add(searchWrap);
            rail.Controls.Add(plusBtn);

            Panel sideFoot = new Panel { Dock = DockStyle.Bottom, Height = 56, BackColor = T.Panel };
            sideFoot.Paint += (s, e) => { using (Pen p = new Pen(T.Line)) e.Graphics.DrawLine(p, 0, 0, sideFoot.Width, 0); };
            // Placeholder identity text. LoadTeam replaces both labels when the team response
            // carries the user object.
            meLabel = new Label { Text = "demo • وزین آیدی", Font = T.FB, AutoSize = false, TextAlign = ContentAlignment.MiddleRight, Bounds = new Rectangle(142, 8, 146, 20), Cursor = Cursors.Hand };
            meSubLabel = new Label { Text = "@demo_user", Font = T.FS, ForeColor = T.Muted, AutoSize = false, TextAlign = ContentAlignment.MiddleRight, Bounds = new Rectangle(142, 28, 146, 18), Cursor = Cursors.Hand };
            // Clicking either identity label opens the same login dialog as the ID button.
            meLabel.Click += (s, e) => ShowCalsazaIdDialog();
            meSubLabel.Click += (s, e) => ShowCalsazaIdDialog();
            Pill vaultBtn = new Pill("🔐", 36, 34); vaultBtn.Location = new Point(98, 11); vaultBtn.Radius = 12; vaultBtn.Border = Color.Empty; vaultBtn.Click += (s, e) => ShowVault();
            // Opens a fixed web address through the shell's default handler.
            Pill webBtn = new Pill("🌐", 36, 34); webBtn.Location = new Point(56, 11); webBtn.Radius = 12; webBtn.Border = Color.Empty; webBtn.Click += (s, e) => Process.Start("https://app.example");
            Pill idBtn = new Pill("🆔", 36, 34); idBtn.Location = new Point(14, 11); idBtn.Radius = 12; idBtn.Border = Color.Empty; idBtn.Click += (s, e) => ShowCalsazaIdDialog();
            sideFoot.Controls.AddRange(new Control[] { meLabel, meSubLabel, vaultBtn, webBtn, idBtn });

            // Added before sideFoot and rail so those two dock to the bottom and top first and the
            // list fills the 56 px gap between them.
            sidebar = new SidebarView { Dock = DockStyle.Fill };
            sidebar.AgentClicked += SelectAgent;
            side.Controls.Add(sidebar);
            side.Controls.Add(sideFoot);
            side.Controls.Add(rail);

            // ─── Profile/Computer side panel (left of chat) ───
            sidePanel = new Panel { Dock = DockStyle.Left, Width = 0, BackColor = T.Panel, Visible = false };
            sidePanel.Paint += (s, e) => { using (Pen p = new Pen(T.Line)) e.Graphics.DrawLine(p, sidePanel.Width - 1, 0, sidePanel.Width - 1, sidePanel.Height); };
            Panel spHead = new Panel { Dock = DockStyle.Top, Height = 60, BackColor = T.Panel };
            spHead.Paint += (s, e) => { using (Pen p = new Pen(T.Line)) e.Graphics.DrawLine(p, 0, 59, spHead.Width, 59); };
            tabProfile = new Pill("پروفایل", 84, 32); tabProfile.Border = Color.Empty;
            tabComputer = new Pill("کامپیوتر", 84, 32); tabComputer.Border = Color.Empty;
            Pill xBtn = new Pill("✕", 34, 32); xBtn.Border = Color.Empty; xBtn.Location = new Point(12, 14);
            Pill expand = new Pill("⤢", 34, 32); expand.Border = Color.Empty; expand.Location = new Point(50, 14);
            tabProfile.Click += (s, e) => OpenPanel("profile");
            tabComputer.Click += (s, e) => OpenPanel("computer");
            xBtn.Click += (s, e) => ClosePanel();
            // Acts only when the agent has a non-empty screen path, and then opens a fixed address
            // in the default browser.
            expand.Click += (s, e) => { var a = Active; if (a != null && a.ScreenPath != "") Process.Start("https://app.example/"); };
            spHead.Controls.AddRange(new Control[] { tabProfile, tabComputer, xBtn, expand });
            // Keeps the tabs pinned to the right edge, 98 and 188 px in from it, as the panel
            // width changes between modes.
            spHead.Resize += (s, e) => { tabProfile.Location = new Point(spHead.Width - 98, 14); tabComputer.Location = new Point(spHead.Width - 188, 14); };
            sideBody = new Panel { Dock = DockStyle.Fill, BackColor = T.Panel };
            sidePanel.Controls.Add(sideBody);
            sidePanel.Controls.Add(spHead);

            // ─── Main chat area ───
            Panel main = new Panel { Dock = DockStyle.Fill, BackColor = T.Bg };
            header = new Panel { Dock = DockStyle.Top, Height = 62, BackColor = Color.FromArgb(252, 252, 253) };
            header.Paint += (s, e) => { using (Pen p = new Pen(T.Line)) e.Graphics.DrawLine(p, 0, 61, header.Width, 61); };
            headAv = new AvatarBox(40);
            // Clicking the avatar, name or status opens the profile. The buttons toggle their
            // panel instead.
            headName = new Label { Font = T.FT, AutoSize = false, TextAlign = ContentAlignment.MiddleRight, RightToLeft = RightToLeft.Yes, Cursor = Cursors.Hand };
            headStatus = new Label { Font = T.FS, ForeColor = T.Muted, AutoSize = false, TextAlign = ContentAlignment.MiddleRight, RightToLeft = RightToLeft.Yes, AutoEllipsis = true, Cursor = Cursors.Hand };
            compBtn = new Pill("🖥  کامپیوتر", 110, 34); compBtn.Click += (s, e) => TogglePanel("computer");
            profBtn = new Pill("ⓘ", 40, 34); profBtn.Click += (s, e) => TogglePanel("profile");
            headName.Click += (s, e) => OpenPanel("profile");
            headStatus.Click += (s, e) => OpenPanel("profile");
            headAv.Click += (s, e) => OpenPanel("profile");
            header.Controls.AddRange(new Control[] { headAv, headName, headStatus, compBtn, profBtn });
            header.Resize += (s, e) => LayoutHeader();

            // Composer
            Panel composerWrap = new Panel { Dock = DockStyle.Bottom, Height = 86, BackColor = T.Bg };
            Panel composer = new Panel { BackColor = T.Bg };
            composer.Paint += (s, e) => {
                Graphics g = e.Graphics; g.SmoothingMode = SmoothingMode.AntiAlias;
                // Rounded rectangle with radius 26, inset by one pixel so the anti-aliased border
                // is not clipped at the edges.
                using (GraphicsPath p = T.Round(new RectangleF(1, 1, composer.Width - 3, composer.Height - 3), 26)) {
                    g.FillPath(Brushes.White, p);
                    using (Pen pen = new Pen(T.Line)) g.DrawPath(pen, p);
                }
            };
            input = new TextBox { BorderStyle = BorderStyle.None, Multiline = true, Font = new Font("Segoe UI", 10.5f), RightToLeft = RightToLeft.Yes, BackColor = Color.White };
            // Enter sends and Shift+Enter inserts a line break. SuppressKeyPress keeps the plain
            // Enter from adding a newline before the box is cleared.
            input.KeyDown += (s, e) => { if (e.KeyCode == Keys.Return && !e.Shift) { e.SuppressKeyPress = true; SendMessage(); } };
            sendBtn = new Pill("↑", 40, 40); sendBtn.Font = new Font("Segoe UI", 13f, FontStyle.Bold); sendBtn.Fore = Color.White; sendBtn.Border = Color.Empty;
            sendBtn.Click += (s, e) => SendMessage();
            Pill plus = new Pill("＋", 38, 38); plus.Border = Color.Empty; plus.Font = new Font("Segoe UI", 12f);
            ContextMenuStrip menu = new ContextMenuStrip { RightToLeft = RightToLeft.Yes, Font = T.F, ShowImageMargin = false };
            menu.Items.Add("🌐  باز کردن کروم روی کامپیوتر ایجنت", null, (s, e) => QuickAction("open_browser"));
            menu.Items.Add("💻  باز کردن ترمینال", null, (s, e) => QuickAction("open_terminal"));
            menu.Items.Add("🔐  ورود خودکار به سایت (گاوصندوق)", null, (s, e) => ShowVault());
            menu.Items.Add("🤝  پیام به ایجنت دیگر", null, (s, e) => OpenPanel("profile"));
            // Opens the menu upward and to the left from the plus button's top-right corner, so it
            // does not fall below the window.
            plus.Click += (s, e) => menu.Show(plus, new Point(plus.Width, 0), ToolStripDropDownDirection.AboveLeft);
            // A label laid over the input acts as its placeholder. The handlers below show it only
            // while the box is empty and unfocused.
            Label ph = new Label { Text = "پیام به ایجنت…  (Enter = ارسال)", ForeColor = Color.FromArgb(150, 150, 165), BackColor = Color.White, AutoSize = false, TextAlign = ContentAlignment.MiddleRight, Font = new Font("Segoe UI", 10f), RightToLeft = RightToLeft.Yes, Cursor = Cursors.IBeam };
            ph.Click += (s, e) => { ph.Visible = false; input.Focus(); };
            input.Enter += (s, e) => { ph.Visible = false; };
            input.Leave += (s, e) => { ph.Visible = input.Text.Length == 0; };
            // Also covers text set in code: clearing the box while focus is elsewhere shows the
            // placeholder again.
            input.TextChanged += (s, e) => ph.Visible = input.Text.Length == 0 && !input.Focused;
            composer.Controls.AddRange(new Control[] { ph, input, sendBtn, plus });
            inputPlaceholder = ph;
            // The send button sits on the left and the plus button on the right. The input spans
            // between them with a 58 px left and 56 px right margin, hence the width less 114. The
            // placeholder is raised above the input so it stays visible.
            composer.Resize += (s, e) => { sendBtn.Location = new Point(10, (composer.Height - 40) / 2); plus.Location = new Point(composer.Width - 46, (composer.Height - 38) / 2); input.Bounds = new Rectangle(58, 18, composer.Width - 114, 26); ph.Bounds = new Rectangle(58, 16, composer.Width - 114, 28); ph.BringToFront(); };
            composerWrap.Controls.Add(composer);
            // The composer is capped at 820 px and centred. For example, a 1000 px strip gives w =
            // 820 and x = 90, while a 700 px strip gives w = 660.
            composerWrap.Resize += (s, e) => { int w = Math.Min(820, composerWrap.Width - 40); composer.Bounds = new Rectangle((composerWrap.Width - w) / 2, 10, w, 60); };

            chat = new ChatView { Dock = DockStyle.Fill };

            // Not docked. PositionToast places it by hand and BringToFront keeps it above the chat
            // when it is shown.
            toastLbl = new Label { AutoSize = false, Visible = false, BackColor = T.Text, ForeColor = Color.White, TextAlign = ContentAlignment.MiddleCenter, Font = T.F, RightToLeft = RightToLeft.Yes };

            // The toast is added first so it starts in front. The chat (Fill) is added before the
            // composer and header so those two dock to the bottom and top first.
            main.Controls.Add(toastLbl);
            main.Controls.Add(chat);
            main.Controls.Add(composerWrap);
            main.Controls.Add(header);
            main.Resize += (s, e) => PositionToast();

            // main (Fill) is added before the left panel and the right sidebar so both edge
            // columns are docked first.
            Controls.Add(main);
            Controls.Add(sidePanel);
            Controls.Add(side);
        }

        /// <summary>
        /// Right-to-left header: the avatar hugs the right edge and the two buttons sit on the
        /// left. The text spans from x 170 to 66 px short of the right edge. For a 900 px header
        /// the name is 664 px wide and covers 170 to 834.
        /// </summary>
        void LayoutHeader() {
            int w = header.Width;
            headAv.Location = new Point(w - 56, 11);
            headName.Bounds = new Rectangle(170, 8, w - 236, 24);
            headStatus.Bounds = new Rectangle(170, 32, w - 236, 20);
            profBtn.Location = new Point(16, 14);
            compBtn.Location = new Point(62, 14);
        }

        /// <summary>
        /// Stops and restarts the timer so each new toast replaces the last one and gets the full
        /// display time.
        /// </summary>
        void Toast(string t) { toastLbl.Text = t; PositionToast(); toastLbl.Visible = true; toastLbl.BringToFront(); toastTimer.Stop(); toastTimer.Start(); }
        /// <summary>
        /// The width is the measured text plus 40, capped at the parent width less 40, and the
        /// label is centred 140 px above the bottom. A 200 px text in an 800 px parent gives w =
        /// 240 at x = 280.
        /// </summary>
        void PositionToast() {
            Control p = toastLbl.Parent;
            if (p == null) return;
            Size sz = TextRenderer.MeasureText(toastLbl.Text ?? "", T.F);
            int w = Math.Min(p.Width - 40, sz.Width + 40);
            toastLbl.Bounds = new Rectangle((p.Width - w) / 2, p.Height - 140, w, 36);
        }

        // ─── Multi-agent core ───
        void Ui(Action a) { if (IsDisposed) return; try { BeginInvoke(a); } catch { } }
        /// <summary>
        /// Runs work on a thread-pool thread. work posts its own results through Ui, and fail, when
        /// given, also runs on the UI thread.
        /// </summary>
        void Bg(Action work, Action<Exception> fail) {
            ThreadPool.QueueUserWorkItem(_ => {
                // Every error goes to the optional fail callback, so busy flags are cleared; when
                // fail is null it is silently dropped. An auth failure then also routes to a
                // single re-login on the UI thread, so the team load does not toast it.
                try { work(); } catch (AuthException ex) { Ui(() => { if (fail != null) fail(ex); Relogin(); }); } catch (Exception ex) { if (fail != null) Ui(() => fail(ex)); }
            });
        }
        /// <summary>
        /// Shows a modal login. If the user cancels, the main form closes. On success the flag
        /// clears and the team reloads with the new session.
        /// </summary>
        void Relogin() {
            if (relogging) return;
            relogging = true;
            using (var f = new LoginForm()) { if (f.ShowDialog(this) != DialogResult.OK) { Close(); return; } }
            relogging = false;
            LoadTeam();
        }

        /// <summary>
        /// Fetches and parses the team on a worker thread, then swaps it into state and refreshes
        /// the sidebar, header and profile panel on the UI thread. When nothing valid is selected,
        /// it hands off to SelectAgent, which does the rest of the refresh.
        /// </summary>
        void LoadTeam() {
            Bg(() => {
                var t = Api.Get("/api/dot/team");
                var list = J.L(t, "agents").Select(Agent.From).ToList();
                Ui(() => {
                    team = t;
                    agents = list;
                    var me = J.O(t, "calsaza_id_user");
                    if (me != null) {
                        // An empty name falls back to a fixed Persian label, and an empty username
                        // falls back to the public id shown without the @ prefix.
                        if (meLabel != null) meLabel.Text = (J.S(me, "name") != "" ? J.S(me, "name") : "وزین") + " • وزین آیدی";
                        if (meSubLabel != null) meSubLabel.Text = J.S(me, "username") != "" ? "@" + J.S(me, "username") : J.S(me, "public_id");
                    }
                    sidebar.Agents = agents;
                    // The categories value is enumerated untyped and each item is converted to a
                    // string for the sidebar.
                    sidebar.Categories = ((System.Collections.IEnumerable)t["categories"]).Cast<object>().Select(o => Convert.ToString(o)).ToList();
                    chat.AgentsById = agents.ToDictionary(a => a.Id, a => a);
                    // Runs on the first load or after the selected agent has left the team. The
                    // primary agent is preferred, else the first one. SelectAgent already rebuilds
                    // the sidebar and header, hence the early return.
                    if (activeId == null || Active == null) {
                        var first = agents.FirstOrDefault(a => a.Primary) ?? agents.FirstOrDefault();
                        if (first != null) { SelectAgent(first.Id); return; }
                    }
                    sidebar.ActiveId = activeId;
                    sidebar.Rebuild();
                    RenderHeader();
                    // The periodic refresh rebuilds the profile panel only when focus is outside
                    // it. Otherwise a combo box or message box the user is editing would be
                    // disposed mid-edit every 10 s.
                    if (panelMode == "profile" && !sideBody.ContainsFocus) BuildProfile();
                });
            }, ex => { if (!(ex is AuthException)) Toast("خطا در دریافت تیم: " + ex.Message); });
        }

        /// <summary>
        /// Fetches messages for the selected agent, either everything (full) or only those after
        /// the last known id, and merges them into the cache on the UI thread.
        /// </summary>
        void LoadMessages(bool full) {
            string id = activeId;
            // Skipped while a send is in flight, so a poll cannot replace the optimistic echo
            // early. SendMessage does a full load itself once the reply arrives.
            if (id == null || fetchingMsgs || sending) return;
            fetchingMsgs = true;
            // Incremental polls resume after the stored id. If lastIds holds 57 for this agent the
            // query asks for after=57, while a full load or an unseen agent asks for after=0.
            int after = !full && lastIds.ContainsKey(id) ? lastIds[id] : 0;
            Bg(() => {
                var r = Api.Get("/api/dot/agents/" + Uri.EscapeDataString(id) + "/messages?after=" + after);
                var got = J.L(r, "messages").Select(Msg.From).ToList();
                Ui(() => {
                    fetchingMsgs = false;
                    // A reply for an agent the user has since left is dropped. fetchingMsgs is
                    // cleared first so polling for the new agent is not blocked.
                    if (id != activeId) return;
                    if (full || !msgs.ContainsKey(id)) msgs[id] = new List<Msg>();
                    // Echoes with Id 0 are removed only when the reply brought messages, so an
                    // empty poll keeps the user's echo visible.
                    msgs[id].RemoveAll(m => m.Id == 0 && got.Count > 0); // replace optimistic echo
                    msgs[id].AddRange(got);
                    // Takes the last element of the reply as the newest id for the next
                    // incremental poll.
                    if (got.Count > 0) lastIds[id] = got[got.Count - 1].Id;
                    // Repaints only when something changed or a full reset was asked for, so quiet
                    // 3 s polls cost no redraw.
                    if (got.Count > 0 || full) chat.SetMessages(msgs[id], full);
                    var a = Active;
                    // Viewing the chat clears the unread badge locally. Only the sidebar is
                    // repainted, not rebuilt.
                    if (a != null && a.Unread > 0) { a.Unread = 0; sidebar.Invalidate(); }
                });
            }, ex => { fetchingMsgs = false; });
        }

        /// <summary>
        /// Switches the chat to another agent: it drops takeover, shows cached messages at once,
        /// then reloads them in full. An open panel is rebuilt for the new agent, falling back from
        /// the computer panel to the profile when the agent has none.
        /// </summary>
        void SelectAgent(string id) {
            activeId = id; takeover = false;
            sidebar.ActiveId = id; sidebar.Rebuild();
            chat.Agent = Active;
            chat.SetMessages(msgs.ContainsKey(id) ? msgs[id] : new List<Msg>(), true);
            RenderHeader();
            LoadMessages(true);
            if (panelMode != null) OpenPanel(panelMode == "computer" && Active != null && !Active.HasComputer ? "profile" : panelMode);
        }

        /// <summary>
        /// Maps the four known computer states to Persian labels. Any other state string is
        /// returned as it is.
        /// </summary>
        static string StateLabel(string s) {
            switch (s) { case "running": return "روشن و آماده"; case "exited": return "در حالت خواب"; case "not_provisioned": return "در انتظار ساخت"; case "created": return "در حال راه‌اندازی"; }
            return s;
        }

        /// <summary>
        /// Repaints the header for the active agent. The send button takes the agent's colour, with
        /// a hover fill 5% darker, and the toggle buttons reflect the open panel.
        /// </summary>
        void RenderHeader() {
            Agent a = Active; if (a == null) return;
            headAv.AColor = T.Hex(a.Color); headAv.State = a.HasComputer ? a.ComputerState : null; headAv.Invalidate();
            headName.Text = a.Name;
            headStatus.Text = a.Role + " — " + (a.HasComputer ? a.ComputerModeLabel + " • " + StateLabel(a.ComputerState) : "بدون کامپیوتر");
            sendBtn.Fill = T.Hex(a.Color); sendBtn.HoverFill = ControlPaint.Dark(T.Hex(a.Color), 0.05f); sendBtn.Invalidate();
            compBtn.Visible = a.HasComputer; compBtn.Toggled = panelMode == "computer"; compBtn.Invalidate();
            profBtn.Toggled = panelMode == "profile"; profBtn.Invalidate();
            chat.Agent = a; chat.Invalidate();
        }

        /// <summary>
        /// Posts the composer text to the active agent. A local echo with Id 0 and a typing
        /// indicator appear at once. When the reply arrives, the chat and team are fully reloaded
        /// so the echo is replaced by the server's copy.
        /// </summary>
        void SendMessage() {
            Agent a = Active;
            string text = input.Text.Trim();
            if (a == null || text == "" || sending) return;
            input.Text = ""; sending = true; sendBtn.Enabled = false; if (inputPlaceholder != null) inputPlaceholder.Visible = true;
            if (!msgs.ContainsKey(a.Id)) msgs[a.Id] = new List<Msg>();
            // The echo's time is Unix seconds in UTC, computed from the 1970-01-01 epoch.
            msgs[a.Id].Add(new Msg { Id = 0, Sender = "user", Text = text, At = (long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds });
            chat.Typing = true;
            chat.SetMessages(msgs[a.Id], true);
            string agentId = a.Id;
            Bg(() => {
                var r = Api.Post("/api/dot/team/chat", J.N("agent_id", agentId, "message", text), 120000);
                var res = J.O(r, "result");
                Ui(() => {
                    sending = false; sendBtn.Enabled = true; chat.Typing = false;
                    // Opens the computer panel only if the reply reports computer use and the same
                    // agent is still selected and has a computer.
                    if (J.B(res, "computer_used") && Active != null && Active.HasComputer && agentId == activeId) OpenPanel("computer");
                    var d = J.O(res, "delegation");
                    // Announces a delegation with a toast when the reply names the agent it went
                    // to.
                    if (d != null && J.S(d, "to_agent_name") != "") Toast("کار به «" + J.S(d, "to_agent_name") + "» ارجاع شد");
                    // A full reload replaces the echo with stored messages. The team reload picks
                    // up state the agent's work may have changed.
                    LoadMessages(true);
                    LoadTeam();
                });
            }, ex => { sending = false; sendBtn.Enabled = true; chat.Typing = false; chat.Invalidate(); Toast("خطا: " + ex.Message); });
        }

        /// <summary>
        /// Public entry that opens the profile or computer panel by mode name.
        /// </summary>
        public void SnapshotOpen(string mode) { OpenPanel(mode); }

        void TogglePanel(string mode) { if (panelMode == mode) ClosePanel(); else OpenPanel(mode); }

        /// <summary>
        /// Hides the panel and stops frame polling. Nulling screen makes FetchFrame and
        /// UpdateControlPill skip their screen work until the computer panel is built again.
        /// </summary>
        void ClosePanel() {
            panelMode = null;
            frameTimer.Stop();
            sidePanel.Visible = false; sidePanel.Width = 0;
            sideBody.Controls.Clear();
            screen = null;
            RenderHeader();
        }

        /// <summary>
        /// Shows the profile or computer panel for the active agent. A request for the computer
        /// panel on an agent without a computer becomes the profile.
        /// </summary>
        void OpenPanel(string mode) {
            Agent a = Active; if (a == null) return;
            if (mode == "computer" && !a.HasComputer) mode = "profile";
            panelMode = mode;
            sidePanel.Visible = true;
            // The computer panel takes half the client width less 120, kept between 520 and 680. A
            // 1440 px window gives 600, 1000 gives 520 and 2000 gives 680. The profile panel is a
            // fixed 380.
            sidePanel.Width = mode == "computer" ? Math.Max(520, Math.Min(680, ClientSize.Width / 2 - 120)) : 380;
            tabProfile.Toggled = mode == "profile"; tabComputer.Toggled = mode == "computer"; tabComputer.Visible = a.HasComputer;
            tabProfile.Invalidate(); tabComputer.Invalidate();
            // Fetches a frame at once rather than waiting 550 ms for the first tick.
            if (mode == "computer") { BuildComputer(); frameTimer.Start(); FetchFrame(); }
            else { frameTimer.Stop(); screen = null; BuildProfile(); }
            RenderHeader();
        }

        // ─── Profile panel (cards, computer and android modes, model, messaging) ───
        Pill Seg(string text, string sub, bool on, int w, Action click) {
            Pill b = new Pill(text + (string.IsNullOrEmpty(sub) ? "" : "\n" + sub), w, string.IsNullOrEmpty(sub) ? 36 : 50);
            b.Radius = 12; b.Toggled = on; b.Font = T.FS; b.Margin = new Padding(3);
            b.Click += (s, e) => click();
            return b;
        }

        /// <summary>
        /// Rebuilds the profile panel from team and the active agent: an identity block, computer
        /// preview, computer and Android mode pickers, model choice, agent-to-agent messaging and,
        /// for non-primary agents, promote and delete buttons.
        /// </summary>
        void BuildProfile() {
            Agent a = Active; if (a == null || team == null) return;
            // The old cards are disposed, not only removed, so a refresh frees their handles.
            sideBody.SuspendLayout(); foreach (Control c in sideBody.Controls.Cast<Control>().ToList()) c.Dispose();
            FlowLayoutPanel col = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true, Padding = new Padding(16, 14, 16, 16), BackColor = T.Panel };
            // Card width is the panel width less 52, so the 380 px profile panel gives 328 px
            // cards.
            int cw = sidePanel.Width - 52;

            Panel ident = new Panel { Size = new Size(cw, 150), Margin = new Padding(0, 0, 0, 10) };
            AvatarBox av = new AvatarBox(78) { AColor = T.Hex(a.Color), Primary = a.Primary, Location = new Point((cw - 78) / 2, 0) };
            Label nm = new Label { Text = a.Name, Font = T.FBig, AutoSize = false, TextAlign = ContentAlignment.MiddleCenter, Bounds = new Rectangle(0, 84, cw, 28) };
            Label rl = new Label { Text = a.Role, ForeColor = T.Muted, AutoSize = false, TextAlign = ContentAlignment.TopCenter, Bounds = new Rectangle(0, 114, cw, 36), RightToLeft = RightToLeft.Yes };
            ident.Controls.AddRange(new Control[] { av, nm, rl });
            col.Controls.Add(ident);

            if (a.HasComputer) {
                Card cc = new Card(null, cw, 68); cc.Cursor = Cursors.Hand;
                PictureBox th = new PictureBox { Bounds = new Rectangle(cw - 104, 10, 90, 48), SizeMode = PictureBoxSizeMode.Zoom, BackColor = Color.FromArgb(214, 221, 235) };
                // The thumbnail's image is disposed with its box, so a rebuild that disposes the
                // card also frees the image.
                th.Disposed += (s, e) => { if (th.Image != null) th.Image.Dispose(); };
                Label cn = new Label { Text = "کامپیوتر " + a.Name, Font = T.FB, AutoSize = false, TextAlign = ContentAlignment.MiddleRight, Bounds = new Rectangle(14, 12, cw - 128, 22), RightToLeft = RightToLeft.Yes, BackColor = Color.White };
                Label cs = new Label { Text = a.ComputerModeLabel + " • " + StateLabel(a.ComputerState), ForeColor = T.Muted, Font = T.FS, AutoSize = false, TextAlign = ContentAlignment.MiddleRight, Bounds = new Rectangle(14, 34, cw - 128, 20), RightToLeft = RightToLeft.Yes, BackColor = Color.White };
                cc.Controls.AddRange(new Control[] { th, cn, cs });
                EventHandler open = (s, e) => OpenPanel("computer");
                cc.Click += open; th.Click += open; cn.Click += open; cs.Click += open;
                col.Controls.Add(cc);
                // The thumbnail is fetched only for a running computer. Errors are ignored, and
                // the image is set only if the card still exists after the panel was rebuilt,
                // else it is disposed.
                if (a.ComputerState == "running") {
                    string aid = a.Id;
                    Bg(() => {
                        byte[] jpg = Api.Bytes("/api/dot/desktop/frame.jpg?agent=" + Uri.EscapeDataString(aid));
                        // The MemoryStream stays open, since Image.FromStream needs its stream for
                        // as long as the image lives.
                        Image img = Image.FromStream(new MemoryStream(jpg));
                        Ui(() => { if (!th.IsDisposed) th.Image = img; else img.Dispose(); });
                    }, null);
                }
            }

            var cmodes = J.O(team, "computer_modes");
            // keys and desc are parallel arrays in the same order. Button captions come from the
            // team's computer_modes by key, and desc supplies the second line.
            string[] keys = { "none", "shared", "browser_profile", "dedicated" };
            string[] desc = { "فقط چت — رایگان", "همه روی یک کامپیوتر", "کوکی و لاگین جدا", "سیستم‌عامل و منابع جدا" };
            // The card is taller for dedicated mode (186 vs 148) to make room for the wake and
            // sleep row at y 146.
            Card cm = new Card("کامپیوتر این ایجنت", cw, a.ComputerMode == "dedicated" ? 186 : 148);
            FlowLayoutPanel seg = new FlowLayoutPanel { Bounds = new Rectangle(10, 30, cw - 20, 116), BackColor = Color.White, RightToLeft = RightToLeft.Yes };
            // Two buttons per row, so a 328 px card gives 146 px buttons and the four modes make
            // two rows.
            int segw = (cw - 20) / 2 - 8;
            for (int i = 0; i < keys.Length; i++) {
                // A per-iteration copy, so each click lambda captures its own key rather than the
                // shared loop index.
                string k = keys[i];
                seg.Controls.Add(Seg(J.S(cmodes, k), desc[i], a.ComputerMode == k, segw, () => UpdateAgent(J.N("computer_mode", k), k == "dedicated" ? "در حال ساخت کامپیوتر اختصاصی…" : "ذخیره شد")));
            }
            cm.Controls.Add(seg);
            if (a.ComputerMode == "dedicated") {
                Pill wake = new Pill("⚡ بیدار", 80, 30); wake.Location = new Point(cw - 94, 146); wake.Font = T.FS;
                Pill sleep = new Pill("🌙 خواب", 80, 30); sleep.Location = new Point(cw - 180, 146); sleep.Font = T.FS;
                wake.Click += (s, e) => Power("wake"); sleep.Click += (s, e) => Power("sleep");
                // Shows the agent's cost when positive, otherwise a fixed 12.5.
                Label cost = new Label { Text = "≈ $" + (a.Cost > 0 ? a.Cost : 12.5) + "/ماه", ForeColor = T.Muted, Font = T.FS, AutoSize = true, Location = new Point(14, 152), BackColor = Color.White };
                cm.Controls.AddRange(new Control[] { wake, sleep, cost });
            }
            col.Controls.Add(cm);

            var amodes = J.O(team, "android_modes");
            string[] akeys = { "none", "shared", "dedicated" };
            // The card grows from 84 to 128 px when there is a note to show below the three mode
            // buttons.
            Card ca = new Card("اندروید", cw, string.IsNullOrEmpty(a.AndroidNote) ? 84 : 128);
            FlowLayoutPanel aseg = new FlowLayoutPanel { Bounds = new Rectangle(10, 30, cw - 20, 44), BackColor = Color.White, RightToLeft = RightToLeft.Yes };
            foreach (string k in akeys) aseg.Controls.Add(Seg(J.S(amodes, k), null, a.AndroidMode == k, (cw - 20) / 3 - 8, () => UpdateAgent(J.N("android_mode", k), "ذخیره شد")));
            ca.Controls.Add(aseg);
            if (!string.IsNullOrEmpty(a.AndroidNote)) ca.Controls.Add(new Label { Text = a.AndroidNote, ForeColor = T.Warn, Font = T.FS, AutoSize = false, Bounds = new Rectangle(12, 78, cw - 24, 44), RightToLeft = RightToLeft.Yes, BackColor = Color.White });
            col.Controls.Add(ca);

            Card cmod = new Card("مدل هوش مصنوعی", cw, 76);
            ComboBox model = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Bounds = new Rectangle(12, 34, cw - 24, 28), FlatStyle = FlatStyle.Flat };
            var models = J.L(team, "models");
            foreach (var o in models) model.Items.Add(J.S(o, "name"));
            // Selects the entry whose id matches the agent's model. With no match, nothing is
            // selected.
            int mi = models.FindIndex(m => J.S(m, "id") == a.Model);
            if (mi >= 0) model.SelectedIndex = mi;
            // SelectionChangeCommitted fires only on a user choice, so setting SelectedIndex above
            // does not send an update.
            model.SelectionChangeCommitted += (s, e) => { if (model.SelectedIndex >= 0) UpdateAgent(J.N("model", J.S(models[model.SelectedIndex], "id")), "مدل تغییر کرد"); };
            cmod.Controls.Add(model);
            col.Controls.Add(cmod);

            var others = agents.Where(x => x.Id != a.Id).ToList();
            if (others.Count > 0) {
                Card rs = new Card("🤝 پیام به ایجنت دیگر (از طرف " + a.Name + ")", cw, 132);
                ComboBox to = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Bounds = new Rectangle(12, 34, cw - 24, 28), FlatStyle = FlatStyle.Flat, RightToLeft = RightToLeft.Yes };
                foreach (var o in others) to.Items.Add(o.Name);
                // Safe because this card is built only when others is not empty. The items follow
                // others' order, so the index maps straight back to an agent.
                to.SelectedIndex = 0;
                TextBox tmsg = new TextBox { Bounds = new Rectangle(84, 70, cw - 96, 28), RightToLeft = RightToLeft.Yes, Font = T.F };
                Pill snd = Pill.Dark("ارسال", 64, 28); snd.Location = new Point(12, 70); snd.Font = T.FS;
                snd.Click += (s, e) => {
                    if (tmsg.Text.Trim() == "") return;
                    // Ids are read from the others list captured when the panel was built.
                    string toId = others[to.SelectedIndex].Id, from = a.Id, body = tmsg.Text.Trim();
                    tmsg.Text = "";
                    Toast("پیام ارسال شد؛ منتظر پاسخ " + others[to.SelectedIndex].Name + "…");
                    Bg(() => {
                        Api.Post("/api/dot/agents/talk", J.N("from_agent_id", from, "to_agent_id", toId, "message", body), 120000);
                        // Reloads the chat and team so the exchange shows in the conversations.
                        Ui(() => { LoadMessages(true); LoadTeam(); });
                    }, ex => Toast(ex.Message));
                };
                Label rsn = new Label { Text = "ایجنت‌ها خودشان هم در صورت نیاز کار را به همدیگر ارجاع می‌دهند.", ForeColor = T.Muted, Font = T.FS, AutoSize = false, Bounds = new Rectangle(12, 104, cw - 24, 20), RightToLeft = RightToLeft.Yes, BackColor = Color.White };
                rs.Controls.AddRange(new Control[] { to, tmsg, snd, rsn });
                col.Controls.Add(rs);
            }

            // Promote and delete appear only for non-primary agents, so the primary agent cannot
            // be deleted from here.
            if (!a.Primary) {
                Panel priRow = new Panel { Size = new Size(cw, 40) };
                Pill make = new Pill("★ ایجنت اصلی شود", 140, 34); make.Location = new Point(cw - 140, 2); make.Font = T.FS;
                Pill del = new Pill("حذف ایجنت", 100, 34); del.Location = new Point(cw - 250, 2); del.Fore = T.Danger; del.Font = T.FS;
                make.Click += (s, e) => UpdateAgent(J.N("is_primary", true), "ایجنت اصلی تغییر کرد");
                del.Click += (s, e) => {
                    if (MessageBox.Show(this, "ایجنت «" + a.Name + "» حذف شود؟", "حذف", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
                    string id = a.Id;
                    Bg(() => {
                        Api.Post("/api/dot/agents/" + id + "/delete", J.N(), 120000);
                        // Clearing activeId makes LoadTeam's fallback pick the primary or first
                        // agent.
                        Ui(() => { activeId = null; ClosePanel(); LoadTeam(); });
                    }, ex => Toast(ex.Message));
                };
                priRow.Controls.AddRange(new Control[] { make, del });
                col.Controls.Add(priRow);
            }

            sideBody.Controls.Add(col);
            sideBody.ResumeLayout();
        }

        /// <summary>
        /// Sends a partial update for the agent selected at call time. The toast shows before the
        /// request, and a warning in the reply replaces it. The team and panel are then reloaded to
        /// show the saved values.
        /// </summary>
        void UpdateAgent(Dictionary<string, object> body, string msg) {
            string id = activeId;
            Toast(msg);
            Bg(() => {
                var r = Api.Post("/api/dot/agents/" + id + "/update", body, 120000);
                Ui(() => {
                    if (J.S(r, "warning") != "") Toast(J.S(r, "warning"));
                    ReloadTeamThenPanel();
                });
            }, ex => Toast(ex.Message));
        }

        /// <summary>
        /// Reloads the team like LoadTeam but skips identity labels, categories and the selection
        /// fallback, then reopens the open panel so it is rebuilt from fresh data. With no fail
        /// callback, errors other than auth are dropped.
        /// </summary>
        void ReloadTeamThenPanel() {
            Bg(() => {
                var t = Api.Get("/api/dot/team");
                var list = J.L(t, "agents").Select(Agent.From).ToList();
                Ui(() => { team = t; agents = list; sidebar.Agents = agents; chat.AgentsById = agents.ToDictionary(x => x.Id, x => x); sidebar.Rebuild(); RenderHeader(); if (panelMode != null) OpenPanel(panelMode); });
            }, null);
        }

        /// <summary>
        /// Sends a wake or sleep action for the selected agent's computer, then reloads so the new
        /// state shows in the header and panel.
        /// </summary>
        void Power(string action) {
            string id = activeId;
            Toast(action == "wake" ? "در حال بیدار کردن کامپیوتر…" : "کامپیوتر به خواب می‌رود…");
            Bg(() => { Api.Post("/api/dot/agents/" + id + "/computer", J.N("action", action), 120000); Ui(() => ReloadTeamThenPanel()); }, ex => Toast(ex.Message));
        }

        // ─── Computer panel (live screen + keyboard/mouse control) ───
        void BuildComputer() {
            Agent a = Active; if (a == null) return;
            sideBody.SuspendLayout(); sideBody.Controls.Clear();
            Panel col = new Panel { Dock = DockStyle.Fill, BackColor = Color.FromArgb(244, 245, 248), Padding = new Padding(16) };

            // Vault bar
            Panel vb = new Panel { Dock = DockStyle.Top, Height = 46, BackColor = Color.FromArgb(244, 245, 248) };
            ComboBox vsel = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, FlatStyle = FlatStyle.Flat, RightToLeft = RightToLeft.Yes, Font = T.F };
            var vault = J.L(team, "vault");
            foreach (var c in vault) vsel.Items.Add("🔐 " + J.S(c, "title") + " — " + J.S(c, "username"));
            // When the vault is empty a placeholder item is shown. fill checks vault.Count first,
            // so the placeholder is never treated as a credential.
            if (vsel.Items.Count > 0) vsel.SelectedIndex = 0; else vsel.Items.Add("رمزی ذخیره نشده");
            Pill login = Pill.Dark("ورود خودکار", 100, 32); login.Font = T.FS;
            Pill vu = new Pill("👤", 36, 32), vp = new Pill("🔑", 36, 32), vm = new Pill("⚙", 36, 32);
            // Asks the server to act on the active agent's computer with the chosen credential.
            // The mode picks the full login or typing just the username or password. With no
            // credential it opens the vault dialog instead.
            Action<string> fill = mode => {
                if (vault.Count == 0 || vsel.SelectedIndex < 0) { ShowVault(); return; }
                string cid = J.S(vault[vsel.SelectedIndex], "id"), aid = a.Id;
                Bg(() => {
                    var r = Api.Post("/api/dot/vault/autofill", J.N("agent_id", aid, "cred_id", cid, "mode", mode), 120000);
                    Ui(() => Toast(J.S(r, "action")));
                }, ex => Toast(ex.Message));
            };
            login.Click += (s, e) => fill("open_and_fill");
            vu.Click += (s, e) => fill("type_username");
            vp.Click += (s, e) => fill("type_password");
            vm.Click += (s, e) => ShowVault();
            vb.Controls.AddRange(new Control[] { vsel, login, vu, vp, vm });
            vb.Resize += (s, e) => {
                // Icon buttons are packed from the left in 40 px steps, and the combo box fills
                // the rest from x 228.
                vm.Location = new Point(0, 6); vp.Location = new Point(40, 6); vu.Location = new Point(80, 6); login.Location = new Point(120, 6);
                vsel.Bounds = new Rectangle(228, 9, vb.Width - 228, 28);
            };

            // Screen
            ScreenFrame frame = new ScreenFrame { Dock = DockStyle.Fill };
            screen = new ScreenBox { Dock = DockStyle.Fill, SizeMode = PictureBoxSizeMode.Zoom, BackColor = Color.FromArgb(233, 236, 243) };
            screenState = new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter, Font = T.FB, ForeColor = Color.FromArgb(71, 85, 105), BackColor = Color.FromArgb(233, 236, 243), Visible = false, Cursor = Cursors.Hand };
            screenState.Click += (s, e) => Power("wake");
            screen.MouseDown += OnScreenMouse;
            // Double-click toggles nothing while control is held. Without control, the first
            // double-click takes control. With control, it is sent as a remote double-click at the
            // mapped point.
            screen.MouseDoubleClick += (s, e) => { if (!takeover) { takeover = true; UpdateControlPill(); } else { Point p = screen.ToRemote(e.Location); if (p.X >= 0) SendInput(J.N("kind", "dblclick", "x", p.X, "y", p.Y)); } };
            // Scrolling down (negative Delta) sends dy 1 and scrolling up sends -1. One step is
            // sent per wheel event, whatever its size.
            screen.MouseWheel += (s, e) => { if (!takeover) return; Point p = screen.ToRemote(e.Location); if (p.X >= 0) SendInput(J.N("kind", "scroll", "x", p.X, "y", p.Y, "dy", e.Delta < 0 ? 1 : -1)); };
            screen.KeyDown += OnScreenKeyDown;
            screen.KeyPress += OnScreenKeyPress;
            // The overlay is added first so it sits in front of the screen and covers it whenever
            // it is visible.
            frame.Controls.Add(screenState);
            frame.Controls.Add(screen);

            // Control pill and quick tools
            Panel bottom = new Panel { Dock = DockStyle.Bottom, Height = 118, BackColor = Color.FromArgb(244, 245, 248) };
            Panel pill = new Panel { Size = new Size(360, 46), BackColor = Color.FromArgb(244, 245, 248) };
            pill.Paint += (s, e) => { Graphics g = e.Graphics; g.SmoothingMode = SmoothingMode.AntiAlias; using (GraphicsPath p = T.Round(new RectangleF(1, 1, pill.Width - 3, pill.Height - 3), 22)) { g.FillPath(Brushes.White, p); using (Pen pen = new Pen(T.Line)) g.DrawPath(pen, p); } };
            controlLbl = new Label { AutoSize = false, TextAlign = ContentAlignment.MiddleRight, Font = T.F, RightToLeft = RightToLeft.Yes, BackColor = Color.White, Bounds = new Rectangle(150, 10, 196, 26) };
            controlBtn = Pill.Dark("", 136, 34); controlBtn.Location = new Point(6, 6); controlBtn.Font = T.FS;
            // Toggles control and says who holds it. Focus moves to the screen on takeover so key
            // presses go straight to the remote handlers.
            controlBtn.Click += (s, e) => { takeover = !takeover; UpdateControlPill(); Toast(takeover ? "کنترل ماوس و کیبورد دست شماست" : "کنترل به ایجنت برگشت"); if (takeover && screen != null) screen.Focus(); };
            pill.Controls.AddRange(new Control[] { controlLbl, controlBtn });
            FlowLayoutPanel tools = new FlowLayoutPanel { Size = new Size(420, 42), FlowDirection = FlowDirection.RightToLeft, BackColor = Color.FromArgb(244, 245, 248) };
            Pill br = new Pill("🌐 کروم", 86, 34); br.Font = T.FS; br.Click += (s, e) => QuickAction("open_browser");
            Pill tm = new Pill("💻 ترمینال", 92, 34); tm.Font = T.FS; tm.Click += (s, e) => QuickAction("open_terminal");
            Pill fl = new Pill("📁 فایل‌ها", 86, 34); fl.Font = T.FS; fl.Click += (s, e) => QuickAction("open_files");
            tools.Controls.AddRange(new Control[] { br, tm, fl });
            if (a.ComputerMode == "dedicated") { Pill sl = new Pill("🌙 خواب", 80, 34); sl.Font = T.FS; sl.Click += (s, e) => Power("sleep"); tools.Controls.Add(sl); }
            bottom.Controls.AddRange(new Control[] { pill, tools });
            // The pill and tools are centred. The tools strip is sized to its preferred width so
            // the three or four buttons stay centred.
            bottom.Resize += (s, e) => { pill.Location = new Point((bottom.Width - pill.Width) / 2, 10); tools.Location = new Point((bottom.Width - tools.PreferredSize.Width) / 2, 66); tools.Width = tools.PreferredSize.Width; };

            // Top-docked controls added later dock first, so vb sits at the very top, topSpace
            // just below it, bottom at the foot and frame fills the rest.
            Panel topSpace = new Panel { Dock = DockStyle.Top, Height = 10, BackColor = Color.FromArgb(244, 245, 248) };
            col.Controls.Add(frame);
            col.Controls.Add(topSpace);
            col.Controls.Add(vb);
            col.Controls.Add(bottom);
            sideBody.Controls.Add(col);
            sideBody.ResumeLayout();
            UpdateControlPill();
            UpdateScreenState();
        }

        /// <summary>
        /// Shows the click-to-act overlay whenever the computer is not running. exited and
        /// not_provisioned get their own text, and any other state, such as created, shows a waking
        /// message.
        /// </summary>
        void UpdateScreenState() {
            Agent a = Active;
            if (a == null || screenState == null) return;
            bool run = a.ComputerState == "running";
            screenState.Visible = !run;
            screenState.Text = a.ComputerState == "exited" ? "😴  کامپیوتر در حالت خواب است — برای روشن کردن کلیک کنید"
                : a.ComputerState == "not_provisioned" ? "کامپیوتر اختصاصی هنوز ساخته نشده — برای ساخت کلیک کنید"
                : "در حال بیدار شدن…";
        }

        /// <summary>
        /// Restyles the control pill for who holds control: a dark button while the agent does, a
        /// light one while the user does. The screen cursor switches between cross and no-entry to
        /// match.
        /// </summary>
        void UpdateControlPill() {
            Agent a = Active;
            if (a == null || controlLbl == null) return;
            controlLbl.Text = takeover ? "شما کنترل را در دست دارید" : a.Name + " کنترل را در دست دارد";
            controlBtn.Text = takeover ? "بازگرداندن به ایجنت" : "در دست گرفتن کنترل";
            controlBtn.Fill = takeover ? Color.White : T.Text;
            controlBtn.Fore = takeover ? T.Text : Color.White;
            controlBtn.Border = takeover ? T.Line : T.Text;
            controlBtn.HoverFill = takeover ? T.Hover : Color.FromArgb(55, 55, 66);
            controlBtn.Invalidate();
            if (screen != null) screen.Cursor = takeover ? Cursors.Cross : Cursors.No;
        }

        /// <summary>
        /// Takes focus for later key presses. Without takeover it only explains how to take
        /// control. With it, the click is sent with button 1 for left or other, 2 for middle and 3
        /// for right.
        /// </summary>
        void OnScreenMouse(object sender, MouseEventArgs e) {
            if (screen == null) return;
            screen.Focus();
            if (!takeover) { Toast("برای کار با کامپیوتر، «در دست گرفتن کنترل» را بزنید"); return; }
            Point p = screen.ToRemote(e.Location);
            // A negative X from ToRemote marks a point with no remote position, and such clicks
            // are dropped.
            if (p.X < 0) return;
            int btn = e.Button == MouseButtons.Right ? 3 : e.Button == MouseButtons.Middle ? 2 : 1;
            SendInput(J.N("kind", "click", "x", p.X, "y", p.Y, "button", btn));
        }

        /// <summary>
        /// Sends special keys by name (Return, Prior, Next and so on) and Ctrl+letter chords.
        /// Printable characters go through OnScreenKeyPress instead.
        /// </summary>
        void OnScreenKeyDown(object sender, KeyEventArgs e) {
            if (!takeover) return;
            string k = null;
            switch (e.KeyCode) {
                case Keys.Enter: k = "Return"; break;
                case Keys.Back: k = "BackSpace"; break;
                case Keys.Tab: k = "Tab"; break;
                case Keys.Escape: k = "Escape"; break;
                case Keys.Delete: k = "Delete"; break;
                case Keys.Left: k = "Left"; break;
                case Keys.Right: k = "Right"; break;
                case Keys.Up: k = "Up"; break;
                case Keys.Down: k = "Down"; break;
                case Keys.Home: k = "Home"; break;
                case Keys.End: k = "End"; break;
                case Keys.PageUp: k = "Prior"; break;
                case Keys.PageDown: k = "Next"; break;
                case Keys.F5: k = "F5"; break;
            }
            // Ctrl+letter overrides any mapping above, so Ctrl+C is sent as "ctrl+c".
            if (e.Control && e.KeyCode >= Keys.A && e.KeyCode <= Keys.Z) k = "ctrl+" + e.KeyCode.ToString().ToLower();
            // Pending text is flushed first so order is kept: typing "ab" then Enter sends type
            // "ab" before key Return.
            if (k != null) { FlushTyping(); SendInput(J.N("kind", "key", "key", k)); e.Handled = true; e.SuppressKeyPress = true; }
        }

        /// <summary>
        /// Buffers printable characters and restarts the timer, so a burst such as "hello" becomes
        /// one type request 160 ms after the last key. Control characters are left to
        /// OnScreenKeyDown.
        /// </summary>
        void OnScreenKeyPress(object sender, KeyPressEventArgs e) {
            if (!takeover || char.IsControl(e.KeyChar)) return;
            typeBuf.Append(e.KeyChar);
            typeTimer.Stop();
            typeTimer.Start();
            e.Handled = true;
        }

        /// <summary>
        /// Sends the buffered text as one type request. An empty buffer only stops the timer.
        /// </summary>
        void FlushTyping() {
            typeTimer.Stop();
            if (typeBuf.Length == 0) return;
            string t = typeBuf.ToString();
            typeBuf.Clear();
            SendInput(J.N("kind", "type", "text", t));
        }

        /// <summary>
        /// Tags the input with the selected agent's id and posts it with a shorter time limit than
        /// other calls. A frame is fetched straight after, so the user sees the result without
        /// waiting for the next tick. Errors are dropped.
        /// </summary>
        void SendInput(Dictionary<string, object> body) {
            body["agent_id"] = activeId;
            Bg(() => { Api.Post("/api/dot/desktop/input", body, 15000); Ui(() => FetchFrame()); }, null);
        }

        /// <summary>
        /// Fetches one screen frame for the active agent. It does nothing without a built screen,
        /// while a fetch is running, when another panel is open or while the window is minimized.
        /// </summary>
        void FetchFrame() {
            Agent a = Active;
            if (screen == null || a == null || fetchingFrame) return;
            if (panelMode != "computer" || WindowState == FormWindowState.Minimized) return;
            // A computer that is not running gets the overlay instead of a request.
            if (a.ComputerState != "running") { UpdateScreenState(); return; }
            fetchingFrame = true;
            string id = a.Id;
            Bg(() => {
                byte[] jpg = Api.Bytes("/api/dot/desktop/frame.jpg?agent=" + Uri.EscapeDataString(id));
                Image img = Image.FromStream(new MemoryStream(jpg));
                Ui(() => {
                    fetchingFrame = false;
                    // A frame for a closed panel or a different agent is discarded. Otherwise the
                    // old image is disposed after the swap so the box never shows a disposed
                    // image.
                    if (screen == null || screen.IsDisposed || id != activeId) { img.Dispose(); return; }
                    Image old = screen.Image;
                    screen.Image = img;
                    if (old != null) old.Dispose();
                    if (screenState != null) screenState.Visible = false;
                });
            }, ex => { fetchingFrame = false; });
        }

        /// <summary>
        /// Opens an app on the active agent's computer and shows the computer panel. Agents without
        /// a computer get a toast and the profile panel instead.
        /// </summary>
        void QuickAction(string action) {
            Agent a = Active; if (a == null) return;
            if (!a.HasComputer) { Toast("این ایجنت کامپیوتر ندارد؛ از پروفایل برایش کامپیوتر فعال کنید"); OpenPanel("profile"); return; }
            OpenPanel("computer");
            string aid = a.Id;
            Bg(() => { Api.Post("/api/dot/desktop/quick-action", J.N("agent_id", aid, "action", action), 120000); Ui(() => Toast("روی کامپیوتر باز شد")); }, ex => Toast(ex.Message));
        }

        // ─── Dialogs ───
        Form Dialog(string title, int w, int h) {
            return new Form { Text = title, Size = new Size(w, h), StartPosition = FormStartPosition.CenterParent, FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false, BackColor = Color.White, Font = T.F, RightToLeft = RightToLeft.Yes, RightToLeftLayout = true, ShowInTaskbar = false, Icon = this.Icon };
        }
        /// <summary>
        /// Bold field caption at a given position and width, always 20 px high.
        /// </summary>
        Label L(string t, int x, int y, int w) { return new Label { Text = t, Font = T.FB, ForeColor = Color.FromArgb(80, 80, 92), Location = new Point(x, y), Size = new Size(w, 20) }; }

        /// <summary>
        /// Modal form that creates an agent. Defaults and choices come from team. On success the
        /// new agent is selected and its chat is loaded.
        /// </summary>
        void ShowNewAgent() {
            if (team == null) return;
            Form f = Dialog("ایجنت جدید", 560, 640);
            List<string> palette = ((System.Collections.IEnumerable)team["palette"]).Cast<object>().Select(o => Convert.ToString(o)).ToList();
            // The default colour cycles through the palette by agent count. Seven agents and a
            // six-colour palette give index 1.
            string color = palette[agents.Count % palette.Count];
            string comp = "shared", android = "none";
            AvatarBox av = new AvatarBox(64) { AColor = T.Hex(color), Location = new Point(20, 16) };
            f.Controls.Add(L("نام ایجنت", 100, 18, 400));
            TextBox name = new TextBox { Location = new Point(100, 42), Size = new Size(420, 28), Font = new Font("Segoe UI", 10.5f) };
            f.Controls.Add(L("نقش و وظیفه", 20, 92, 500));
            TextBox role = new TextBox { Location = new Point(20, 116), Size = new Size(500, 28), Font = T.F };
            f.Controls.Add(L("دسته", 20, 156, 240));
            ComboBox cat = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Location = new Point(20, 180), Size = new Size(240, 28) };
            // One category is skipped by its exact name, so it cannot be chosen for a new agent.
            foreach (var c in (System.Collections.IEnumerable)team["categories"]) if (Convert.ToString(c) != "اصلی") cat.Items.Add(Convert.ToString(c));
            cat.SelectedIndex = 0;
            f.Controls.Add(L("مدل", 280, 156, 240));
            ComboBox model = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Location = new Point(280, 180), Size = new Size(240, 28) };
            var models = J.L(team, "models");
            foreach (var m in models) model.Items.Add(J.S(m, "name"));
            model.SelectedIndex = 0;
            f.Controls.Add(L("رنگ", 20, 220, 200));
            FlowLayoutPanel colors = new FlowLayoutPanel { Location = new Point(20, 242), Size = new Size(500, 36) };
            foreach (string c in palette) {
                Panel sw = new Panel { Size = new Size(28, 28), Margin = new Padding(4), Cursor = Cursors.Hand, BackColor = Color.White };
                // Each swatch fills a circle in its colour and draws a ring when it is the current
                // choice.
                sw.Paint += (s, e) => { e.Graphics.SmoothingMode = SmoothingMode.AntiAlias; using (SolidBrush b = new SolidBrush(T.Hex(c))) e.Graphics.FillEllipse(b, 2, 2, 23, 23); if (c == color) using (Pen p = new Pen(T.Text, 2f)) e.Graphics.DrawEllipse(p, 1, 1, 25, 25); };
                // Updates the captured choice and the preview avatar, then repaints every swatch
                // so the ring moves to the new one.
                sw.Click += (s, e) => { color = c; av.AColor = T.Hex(c); av.Invalidate(); foreach (Control ch in colors.Controls) ch.Invalidate(); };
                colors.Controls.Add(sw);
            }
            f.Controls.Add(L("کامپیوتر", 20, 288, 200));
            FlowLayoutPanel compSeg = new FlowLayoutPanel { Location = new Point(20, 310), Size = new Size(510, 112) };
            string[] cmKeys = { "none", "shared", "browser_profile", "dedicated" };
            string[] cmDesc = { "فقط چت — رایگان", "همه روی یک کامپیوتر", "کوکی و لاگین جدا", "سیستم‌عامل و منابع جدا" };
            var cm = J.O(team, "computer_modes");
            ComboBox plan = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Location = new Point(20, 430), Size = new Size(320, 28), Visible = false };
            // Only presets that come with a computer are offered as plans.
            var presets = J.L(team, "presets").Where(p => J.B(p, "has_computer")).ToList();
            foreach (var p in presets) plan.Items.Add(J.S(p, "name") + " — $" + J.S(p, "calsaza_cloud_monthly_usd") + "/ماه");
            if (plan.Items.Count > 0) plan.SelectedIndex = 0;
            ComboBox osImg = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Location = new Point(350, 430), Size = new Size(170, 28), Visible = false };
            var images = J.L(team, "os_images");
            foreach (var im in images) osImg.Items.Add(J.S(im, "name"));
            if (osImg.Items.Count > 0) osImg.SelectedIndex = 0;
            // Declared as null first so the lambda can call itself. Each click stores the mode and
            // rebuilds the buttons, so only the chosen one is toggled.
            Action renderComp = null;
            renderComp = () => {
                compSeg.Controls.Clear();
                for (int i = 0; i < cmKeys.Length; i++) { string k = cmKeys[i]; compSeg.Controls.Add(Seg(J.S(cm, k), cmDesc[i], comp == k, 244, () => { comp = k; renderComp(); })); }
                // The plan and image pickers show only for dedicated mode.
                plan.Visible = osImg.Visible = comp == "dedicated";
            };
            renderComp();
            f.Controls.Add(L("اندروید", 20, 466, 200));
            FlowLayoutPanel andSeg = new FlowLayoutPanel { Location = new Point(20, 488), Size = new Size(510, 44) };
            var am = J.O(team, "android_modes");
            string[] amKeys = { "none", "shared", "dedicated" };
            Action renderAnd = null;
            renderAnd = () => { andSeg.Controls.Clear(); foreach (string k in amKeys) andSeg.Controls.Add(Seg(J.S(am, k), null, android == k, 160, () => { android = k; renderAnd(); })); };
            renderAnd();
            Pill create = Pill.Dark("ساخت ایجنت", 500, 42);
            create.Location = new Point(20, 546);
            create.Click += (s, e) => {
                // A blank name blocks creation and returns focus to the name box.
                if (name.Text.Trim() == "") { name.Focus(); return; }
                create.Enabled = false; create.Text = comp == "dedicated" ? "در حال ساخت ایجنت و کامپیوتر…" : "در حال ساخت…";
                // Math.Max(0, …) turns an unselected -1 into the first entry. Empty preset or
                // image lists fall back to fixed ids.
                var body = J.N("name", name.Text.Trim(), "role_title", role.Text.Trim(), "category", Convert.ToString(cat.SelectedItem),
                    "model", J.S(models[Math.Max(0, model.SelectedIndex)], "id"), "avatar_color", color, "computer_mode", comp, "android_mode", android,
                    "plan_id", presets.Count > 0 ? J.S(presets[Math.Max(0, plan.SelectedIndex)], "plan_id") : "vc2-1c-2gb",
                    "image_id", images.Count > 0 ? J.S(images[Math.Max(0, osImg.SelectedIndex)], "image_id") : "calsaza-os-default");
                Bg(() => {
                    var r = Api.Post("/api/dot/team/create", body, 120000);
                    Ui(() => {
                        f.Close();
                        if (J.S(r, "warning") != "") Toast(J.S(r, "warning"));
                        // The new id becomes the selection before LoadTeam runs, so its fallback
                        // keeps this agent, and the full message load starts at once.
                        activeId = J.S(r, "agent_id");
                        LoadTeam();
                        LoadMessages(true);
                    });
                }, ex => { create.Enabled = true; create.Text = "ساخت ایجنت"; MessageBox.Show(f, ex.Message); });
            };
            f.Controls.AddRange(new Control[] { av, name, role, cat, model, colors, compSeg, plan, osImg, andSeg, create });
            // The using block disposes the dialog once its modal loop ends.
            using (f) f.ShowDialog(this);
        }

        // ─── Vault ───
        void ShowVault() {
            Form f = Dialog("گاوصندوق رمزها", 600, 560);
            Label note = new Label { Text = "رمزها روی سرور رمزنگاری می‌شوند و هرگز به چت یا مدل هوش مصنوعی داده نمی‌شوند. «ورود» سایت را در کروم کامپیوتر ایجنت فعلی باز و نام کاربری و رمز را تایپ می‌کند.", ForeColor = T.Muted, Location = new Point(20, 14), Size = new Size(545, 40) };
            ListView lv = new ListView { View = View.Details, FullRowSelect = true, Location = new Point(20, 60), Size = new Size(545, 220), RightToLeftLayout = true, HeaderStyle = ColumnHeaderStyle.Nonclickable, BorderStyle = BorderStyle.FixedSingle };
            lv.Columns.Add("عنوان", 190); lv.Columns.Add("نام کاربری", 160); lv.Columns.Add("آدرس", 180);
            // items keeps the same order as the list view rows, so a selected row index maps
            // straight into it.
            List<Dictionary<string, object>> items = new List<Dictionary<string, object>>();
            // Reloads the list and also stores it in team["vault"], so the next computer panel
            // built picks up the change.
            Action reload = () => Bg(() => {
                var r = Api.Get("/api/dot/vault");
                var list = J.L(r, "credentials");
                Ui(() => {
                    items.Clear(); items.AddRange(list);
                    lv.Items.Clear();
                    foreach (var c in list) lv.Items.Add(new ListViewItem(new[] { J.S(c, "title"), J.S(c, "username"), J.S(c, "site_url") }));
                    if (team != null) team["vault"] = list;
                });
            }, ex => MessageBox.Show(f, ex.Message));
            Pill go = Pill.Dark("🚀 ورود در کروم ایجنت فعلی", 220, 36);
            go.Location = new Point(345, 288);
            go.Font = T.FS;
            go.Click += (s, e) => {
                if (lv.SelectedIndices.Count == 0) return;
                Agent a = Active;
                if (a == null) return;
                if (!a.HasComputer) { MessageBox.Show(f, "ایجنت فعلی کامپیوتر ندارد."); return; }
                // Ids are copied before the dialog closes. The request then runs while the
                // computer panel shows the result.
                string cid = J.S(items[lv.SelectedIndices[0]], "id"), aid = a.Id;
                f.Close();
                OpenPanel("computer");
                Bg(() => {
                    var r = Api.Post("/api/dot/vault/autofill", J.N("agent_id", aid, "cred_id", cid, "mode", "open_and_fill"), 120000);
                    Ui(() => Toast(J.S(r, "action")));
                }, ex => Toast(ex.Message));
            };
            Pill del = new Pill("حذف", 80, 36);
            del.Location = new Point(258, 288);
            del.Fore = T.Danger;
            del.Font = T.FS;
            del.Click += (s, e) => {
                if (lv.SelectedIndices.Count == 0) return;
                string cid = J.S(items[lv.SelectedIndices[0]], "id");
                // Deletes the selected credential and then reloads, so the list and items stay in
                // step.
                Bg(() => { Api.Post("/api/dot/vault/delete", J.N("cred_id", cid), 120000); Ui(() => reload()); }, ex => MessageBox.Show(f, ex.Message));
            };
            Card nc = new Card("افزودن رمز جدید", 545, 150);
            nc.Location = new Point(20, 336);
            TextBox vt = new TextBox { Location = new Point(276, 34), Size = new Size(255, 26) };
            TextBox vu = new TextBox { Location = new Point(12, 34), Size = new Size(255, 26), RightToLeft = RightToLeft.No };
            TextBox vn = new TextBox { Location = new Point(276, 70), Size = new Size(255, 26), RightToLeft = RightToLeft.No };
            TextBox vp = new TextBox { Location = new Point(12, 70), Size = new Size(255, 26), UseSystemPasswordChar = true, RightToLeft = RightToLeft.No };
            SetCue(vt, "عنوان (مثلاً اینستاگرام برند)"); SetCue(vu, "https://site.com/login"); SetCue(vn, "نام کاربری / ایمیل"); SetCue(vp, "رمز عبور");
            Pill save = Pill.Dark("🔒 ذخیره رمزنگاری‌شده", 519, 34);
            save.Location = new Point(12, 106);
            save.Font = T.FS;
            save.Click += (s, e) => {
                // Title, address and username are trimmed, but the password is sent exactly as
                // typed.
                var body = J.N("title", vt.Text.Trim(), "site_url", vu.Text.Trim(), "username", vn.Text.Trim(), "password", vp.Text);
                // The fields are cleared only after a successful save, so a failed save keeps the
                // input for another try.
                Bg(() => { Api.Post("/api/dot/vault", body, 120000); Ui(() => { vt.Text = vu.Text = vn.Text = vp.Text = ""; reload(); }); }, ex => MessageBox.Show(f, ex.Message));
            };
            nc.Controls.AddRange(new Control[] { vt, vu, vn, vp, save });
            f.Controls.AddRange(new Control[] { note, lv, go, del, nc });
            // The first load starts before the dialog opens. Its callback is handled by the modal
            // loop of ShowDialog.
            reload();
            using (f) f.ShowDialog(this);
        }

        /// <summary>
        /// Opens the login dialog on request. OK reloads the team and confirms with a toast, and a
        /// cancel changes nothing.
        /// </summary>
        void ShowCalsazaIdDialog() {
            using (var f = new LoginForm()) {
                if (f.ShowDialog(this) == DialogResult.OK) {
                    LoadTeam();
                    Toast("حساب یکپارچه وزین آیدی متصل شد");
                }
            }
        }

        // EM_SETCUEBANNER
        static void SetCue(TextBox tb, string cue) {
            // Sent once the handle exists, since the message needs a live window. wParam 1 keeps
            // the cue visible while the box has focus and is still empty.
            tb.HandleCreated += (s, e) => SendMessage(tb.Handle, 0x1501, (IntPtr)1, cue);
        }
    }
}
