using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

namespace WelreNix.PsaTray
{
    // Internal chat with colleagues.
    internal sealed class TeamChatForm : Form
    {
        private readonly Settings settings;
        private int open, lastMessage;
        private bool busy;
        private volatile bool loading;

        private bool dark;
        private Button moon;
        /// <summary>
        /// Kept in a field so the same delegate instance can be removed from ThemePrefs.Changed on
        /// close.
        /// </summary>
        private readonly Action onThemeChanged;
        private Color ThemeFormBg { get { return TrayTheme.Bg; } }
        private Color ThemeSaidBg { get { return TrayTheme.Surface; } }
        private Color ThemeInk { get { return TrayTheme.Ink; } }
        private Color ThemeMuted { get { return TrayTheme.Sub; } }
        private Color ThemeChipBg { get { return TrayTheme.Surface2; } }
        private Color ThemeChipBorder { get { return TrayTheme.IsCyber ? TrayTheme.Cyan : TrayTheme.Line; } }
        private Color ThemeInputBg { get { return TrayTheme.Surface2; } }

        private readonly ListBox chats = new ListBox();
        private readonly RichTextBox said = new RichTextBox();
        private readonly RichTextBox write = new RichTextBox();
        private readonly Button send = new Button(), linkTicket = new Button(), shareArticle = new Button(), attach = new Button(), startChat = new Button();
        private readonly Label heading = new Label();
        private readonly System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();

        private readonly List<Dictionary<string, object>> rows = new List<Dictionary<string, object>>();
        private Panel foot, format, buttons, side, sendGap;

        // Ink is read at render time, so a theme change applies to new messages.
        private Color inkColor = Brand.Ink, mutedColor = Brand.Grey;

        public TeamChatForm(Settings settings, int openChat)
        {
            this.settings = settings;
            this.open = openChat;
            this.dark = ThemePrefs.Dark;
            this.onThemeChanged = delegate
            {
                try
                {
                    // BeginInvoke needs a live handle; the catch covers the form closing between
                    // this check and the call.
                    if (IsDisposed || !IsHandleCreated) return;
                    BeginInvoke(new MethodInvoker(delegate
                    {
                        dark = ThemePrefs.Dark;
                        ApplyTheme();
                        // Already-appended text keeps the colours it was written with, so the
                        // thread is cleared and reloaded to repaint it.
                        if (open > 0) { said.Clear(); lastMessage = 0; Refresh(true); }
                    }));
                }
                catch { }
            };
            Text = "Chat to colleagues · " + Brand.Name;
            Icon = Brand.AppIcon(new Size(32, 32));
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(Brand.S(900), Brand.S(560));
            MinimumSize = new Size(Brand.S(700), Brand.S(420));
            BackColor = Color.White;
            Font = new Font("Segoe UI", 9.75f);

            chats.Dock = DockStyle.Left; chats.Width = Brand.S(240);
            chats.BorderStyle = BorderStyle.None; chats.IntegralHeight = false;
            chats.BackColor = Color.White; chats.Font = new Font("Segoe UI", 9.75f);
            chats.SelectedIndexChanged += delegate { Chose(); };

            heading.Dock = DockStyle.Top; heading.Height = Brand.S(40);
            heading.TextAlign = ContentAlignment.MiddleLeft;
            heading.Font = new Font("Segoe UI", 11.5f, FontStyle.Bold);
            heading.ForeColor = Brand.Ink; heading.BackColor = Color.White;
            heading.Padding = new Padding(Brand.S(12), 0, 0, 0);

            said.Dock = DockStyle.Fill; said.ReadOnly = true;
            said.BorderStyle = BorderStyle.None; said.BackColor = Color.FromArgb(246, 247, 249);
            said.DetectUrls = true;
            said.LinkClicked += delegate(object sender, LinkClickedEventArgs e) { Api.Open(settings.Server, e.LinkText); };

            foot = new Panel();
            foot.Dock = DockStyle.Bottom; foot.Height = Brand.S(172);
            foot.Padding = new Padding(Brand.S(10));
            foot.BackColor = Color.White;

            write.Multiline = true; write.Dock = DockStyle.Fill;
            write.Font = new Font("Segoe UI", 10f);
            write.ScrollBars = RichTextBoxScrollBars.Vertical;
            write.KeyDown += delegate(object sender, KeyEventArgs e)
            {
                // Enter sends and Shift+Enter adds a line; SuppressKeyPress keeps handled keys
                // from reaching the box.
                if (e.KeyCode == Keys.Return && !e.Shift) { e.SuppressKeyPress = true; Say(); }
                else if (e.Control && e.KeyCode == Keys.B) { e.SuppressKeyPress = true; ToggleStyle(FontStyle.Bold); }
                else if (e.Control && e.KeyCode == Keys.I) { e.SuppressKeyPress = true; ToggleStyle(FontStyle.Italic); }
                else if (e.Control && e.KeyCode == Keys.U) { e.SuppressKeyPress = true; ToggleStyle(FontStyle.Underline); }
            };

            format = new Panel();
            format.Dock = DockStyle.Top; format.Height = Brand.S(30);
            format.BackColor = Color.White;
            Action<Button> chip = delegate(Button b)
            {
                b.Dock = DockStyle.Left; b.FlatStyle = FlatStyle.Flat;
                b.FlatAppearance.BorderSize = 0;
                b.FlatAppearance.MouseOverBackColor = Color.FromArgb(238, 241, 248);
                b.BackColor = Color.White; b.ForeColor = Brand.Ink;
                b.Cursor = Cursors.Hand;
            };
            Button list = new Button(); list.Text = "• List"; list.Width = Brand.S(56); chip(list);
            list.Click += delegate { write.SelectionBullet = !write.SelectionBullet; write.Focus(); };
            Button under = new Button(); under.Text = "U"; under.Width = Brand.S(34); chip(under);
            under.Font = new Font("Segoe UI", 9.75f, FontStyle.Underline);
            under.Click += delegate { ToggleStyle(FontStyle.Underline); };
            Button slant = new Button(); slant.Text = "I"; slant.Width = Brand.S(34); chip(slant);
            slant.Font = new Font("Segoe UI", 9.75f, FontStyle.Italic);
            slant.Click += delegate { ToggleStyle(FontStyle.Italic); };
            Button heavy = new Button(); heavy.Text = "B"; heavy.Width = Brand.S(34); chip(heavy);
            heavy.Font = new Font("Segoe UI", 9.75f, FontStyle.Bold);
            heavy.Click += delegate { ToggleStyle(FontStyle.Bold); };
            // Last added docks leftmost, so the row reads B, I, U, List.
            format.Controls.Add(list); format.Controls.Add(under); format.Controls.Add(slant); format.Controls.Add(heavy);

            buttons = new Panel();
            buttons.Dock = DockStyle.Right; buttons.Width = Brand.S(178);
            buttons.Padding = new Padding(Brand.S(10), 0, 0, 0);

            send.Text = "Send"; send.Dock = DockStyle.Top; send.Height = Brand.S(40);
            send.BackColor = Brand.Orange; send.ForeColor = Color.White;
            send.Font = new Font("Segoe UI", 10.5f, FontStyle.Bold);
            send.FlatStyle = FlatStyle.Flat; send.FlatAppearance.BorderSize = 0;
            send.FlatAppearance.MouseOverBackColor = Color.FromArgb(209, 78, 29);
            send.FlatAppearance.MouseDownBackColor = Color.FromArgb(184, 69, 25);
            send.Cursor = Cursors.Hand;
            send.Click += delegate { Say(); };

            Action<Button, string> act = delegate(Button b, string label)
            {
                b.Text = label; b.Dock = DockStyle.Top; b.Height = Brand.S(30);
                b.BackColor = Color.White; b.ForeColor = Brand.Ink;
                b.Font = new Font("Segoe UI", 9.75f);
                b.FlatStyle = FlatStyle.Flat; b.FlatAppearance.BorderSize = 1;
                b.FlatAppearance.BorderColor = Brand.Line;
                b.FlatAppearance.MouseOverBackColor = Color.FromArgb(253, 239, 232);
                b.Cursor = Cursors.Hand;
            };
            act(linkTicket, "Link a ticket");
            act(shareArticle, "Share an article");
            act(attach, "📎 Attach a document / image");
            linkTicket.Click += delegate { LinkTicket(); };
            shareArticle.Click += delegate { ShareArticle(); };
            attach.Click += delegate { Attach(); };

            sendGap = new Panel(); sendGap.Dock = DockStyle.Top; sendGap.Height = Brand.S(8);
            sendGap.BackColor = Color.White;
            // Added bottom-up: the last one added docks highest, giving send, gap, link, share,
            // attach from the top.
            buttons.Controls.Add(attach);
            buttons.Controls.Add(shareArticle);
            buttons.Controls.Add(linkTicket);
            buttons.Controls.Add(sendGap);
            buttons.Controls.Add(send);
            // buttons is added last so it claims the right edge before format and the filling
            // write box.
            foot.Controls.Add(write); foot.Controls.Add(format); foot.Controls.Add(buttons);

            startChat.Text = "✚ New chat";
            startChat.Dock = DockStyle.Bottom; startChat.Height = Brand.S(36);
            startChat.FlatStyle = FlatStyle.Flat;
            startChat.FlatAppearance.BorderSize = 1;
            startChat.FlatAppearance.BorderColor = Brand.Orange;
            startChat.FlatAppearance.MouseOverBackColor = Color.FromArgb(253, 239, 232);
            startChat.BackColor = Color.White; startChat.ForeColor = Brand.Orange;
            startChat.Font = new Font("Segoe UI", 9.75f, FontStyle.Bold);
            startChat.Cursor = Cursors.Hand;
            startChat.Click += delegate { StartChat(); };

            side = new Panel();
            side.Dock = DockStyle.Left; side.Width = Brand.S(240);
            side.Controls.Add(chats); side.Controls.Add(startChat);

            // Docking is laid out from the last-added control first: side takes the left edge,
            // heading the top, foot the bottom, and said fills what is left, so said must be added
            // first.
            Controls.Add(said); Controls.Add(foot); Controls.Add(heading); Controls.Add(side);
            moon = new Button();
            moon.Size = new Size(Brand.S(30), Brand.S(30));
            moon.FlatStyle = FlatStyle.Flat;
            moon.FlatAppearance.BorderSize = 1;
            moon.Font = new Font("Segoe UI Symbol", 12f);
            moon.TabStop = false;
            moon.Cursor = Cursors.Hand;
            moon.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            moon.Location = new Point(ClientSize.Width - Brand.S(42), Brand.S(6));
            moon.Click += delegate { TrayTheme.Cycle(); };
            new ToolTip().SetToolTip(moon, "Light or dark mode");
            Controls.Add(moon);
            // Brought in front of the docked heading so it stays visible; the anchor keeps it
            // top-right when resized.
            moon.BringToFront();
            // Runs after every control exists; ApplyTheme still guards the panels against null.
            ApplyTheme();
            
            // Every 5 seconds only newer messages are fetched.
            timer.Interval = 5000; timer.Tick += delegate { Refresh(false); };
            timer.Start();
            Shown += delegate { Refresh(true); };
            ThemePrefs.Changed += onThemeChanged;
            // Unsubscribe so the event no longer reaches a closed form.
            FormClosed += delegate { timer.Stop(); ThemePrefs.Changed -= onThemeChanged; };
        }

        private void ApplyTheme()
        {
            inkColor = ThemeInk; mutedColor = ThemeMuted;
            BackColor = ThemeFormBg;
            heading.ForeColor = ThemeInk; heading.BackColor = ThemeFormBg;
            said.BackColor = ThemeSaidBg; said.ForeColor = ThemeInk;
            chats.BackColor = ThemeFormBg; chats.ForeColor = ThemeInk;
            write.BackColor = ThemeInputBg; write.ForeColor = ThemeInk;
            if (foot != null) { foot.BackColor = ThemeFormBg; }
            if (buttons != null) { buttons.BackColor = ThemeFormBg; }
            if (side != null) { side.BackColor = ThemeFormBg; }
            if (sendGap != null) { sendGap.BackColor = ThemeFormBg; }
            if (format != null)
            {
                format.BackColor = ThemeFormBg;
                foreach (Control c in format.Controls)
                {
                    var b = c as Button; if (b == null) continue;
                    b.BackColor = ThemeFormBg; b.ForeColor = ThemeInk;
                    b.FlatAppearance.MouseOverBackColor = dark ? ThemeChipBg : Color.FromArgb(238, 241, 248);
                }
            }
            Color hover = TrayTheme.MenuHover;
            foreach (Button act in new[] { linkTicket, shareArticle, attach })
            {
                act.BackColor = ThemeChipBg; act.ForeColor = ThemeInk;
                act.FlatAppearance.BorderColor = ThemeChipBorder;
                act.FlatAppearance.MouseOverBackColor = hover;
            }
            startChat.BackColor = ThemeFormBg;
            startChat.FlatAppearance.MouseOverBackColor = hover;
            if (moon != null)
            {
                moon.Text = TrayTheme.MoonGlyph();
                moon.ForeColor = ThemeInk; moon.BackColor = ThemeFormBg;
                moon.FlatAppearance.BorderColor = ThemeFormBg;
                moon.FlatAppearance.MouseOverBackColor = ThemeChipBg;
            }
        }

        private Dictionary<string, object> Ask(string path, Dictionary<string, object> body)
        {
            // Callers always get a dictionary, never null.
            return Api.Post(settings.Server, path, body, settings.Key).Data ?? new Dictionary<string, object>();
        }

        private void Chose()
        {
            // Also guards against an index beyond rows.
            if (busy || chats.SelectedIndex < 0 || chats.SelectedIndex >= rows.Count) return;
            open = Json.Int(rows[chats.SelectedIndex], "id"); lastMessage = 0; said.Clear();
            Refresh(true);
        }

        private void PostToUi(MethodInvoker action)
        {
            try
            {
                // Clear loading when nothing will be posted, or the gate stays set and no refresh
                // ever runs again.
                if (IsDisposed || !IsHandleCreated) { loading = false; return; }
                BeginInvoke(action);
            }
            catch { loading = false; }
        }

        public void Refresh(bool redraw)
        {
            // loading allows only one fetch at a time; a call made while one runs is dropped, and
            // the next timer tick catches up.
            if (loading) return;
            loading = true;
            // wantOpen records which chat the thread was asked for, so the render can tell whether
            // open changed meanwhile. after 0 asks for the whole thread.
            int wantOpen = open, after = redraw ? 0 : lastMessage;
            ThreadPool.QueueUserWorkItem(delegate
            {
                var state = Ask("/lansavel/team-chat/state", null);
                Dictionary<string, object> thread = null;
                if (Json.Bool(state, "ok") && wantOpen > 0)
                    thread = Ask("/lansavel/team-chat/" + wantOpen,
                        new Dictionary<string, object> { { "after", after } });
                PostToUi(delegate
                {
                    RenderRefresh(state, thread, redraw, wantOpen);
                });
            });
        }

        private void RenderRefresh(Dictionary<string, object> state, Dictionary<string, object> thread, bool redraw, int wantOpen)
        {
            bool startedAnother = false;
            try
            {
                if (IsDisposed) return;
                if (!Json.Bool(state, "ok")) { heading.Text = "Cannot reach Contoso PSA"; return; }
                var chatRows = Json.Arr(state, "chats") ?? new object[0];
                // busy makes Chose ignore the SelectedIndexChanged raised while the list is
                // refilled, so setting SelectedIndex here does not reset the thread and queue
                // another refresh.
                busy = true; rows.Clear(); chats.Items.Clear();
                int select = -1;
                foreach (object o in chatRows)
                {
                    var r = o as Dictionary<string, object>; if (r == null) continue;
                    // rows and chats.Items are filled together, skipping the same entries, so a
                    // list index always maps to the same index in rows.
                    rows.Add(r);
                    int unread = Json.Int(r, "unread");
                    var ticket = Json.Obj(r, "ticket");
                    chats.Items.Add(Json.Str(r, "name")
                        + (ticket != null ? "  [" + Json.Str(ticket, "number") + "]" : "")
                        + (unread > 0 ? "  (" + unread + ")" : ""));
                    if (Json.Int(r, "id") == open) select = chats.Items.Count - 1;
                }
                // With nothing open the first chat is picked, so open moves off wantOpen and the
                // check below fetches its thread. Example: wantOpen 0, first row id 7, so open
                // becomes 7 and Refresh(true) loads chat 7.
                if (select < 0 && chats.Items.Count > 0 && open == 0) { select = 0; open = Json.Int(rows[0], "id"); }
                if (select >= 0) chats.SelectedIndex = select;
                busy = false;

                // The open chat changed — look again for it, instead of
                // returning here with loading still set.
                if (open > 0 && open != wantOpen) { startedAnother = true; loading = false; Refresh(true); return; }

                // The list still updates when the thread fetch failed or nothing is open.
                if (thread == null || open <= 0 || !Json.Bool(thread, "ok")) return;
                if (redraw) { said.Clear(); lastMessage = 0; }
                var threadTicket = Json.Obj(thread, "ticket");
                heading.Text = (chats.SelectedIndex >= 0 && chats.SelectedIndex < rows.Count
                    ? Json.Str(rows[chats.SelectedIndex], "name") : "Chat")
                    + (threadTicket != null ? "   ·   " + Json.Str(threadTicket, "number") + " " + Json.Str(threadTicket, "subject") : "");
                linkTicket.Text = threadTicket != null ? "Change ticket" : "Link a ticket";

                foreach (object o in Json.Arr(thread, "messages") ?? new object[0])
                {
                    var m = o as Dictionary<string, object>; if (m == null) continue;
                    // lastMessage becomes the highest id seen; the next incremental refresh sends
                    // it as "after" to get only newer messages.
                    lastMessage = Math.Max(lastMessage, Json.Int(m, "id"));
                    string who = Json.Str(m, "who");
                    // "at" is Unix seconds in UTC. Example: 86400 is 2 Jan 1970 00:00 UTC before
                    // the local shift.
                    DateTime at = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)
                        .AddSeconds(Json.Int(m, "at")).ToLocalTime();
                    said.SelectionFont = new Font("Segoe UI", 8.5f, FontStyle.Bold);
                    said.SelectionColor = mutedColor;
                    // The year is left out for the current year. en-GB fixes English names and
                    // day-month order, e.g. "Tue 4 Mar · 14:05".
                    string when = at.ToString(at.Year == DateTime.Now.Year ? "ddd d MMM" : "ddd d MMM yyyy",
                        System.Globalization.CultureInfo.GetCultureInfo("en-GB"))
                        + " · " + at.ToString("HH:mm");
                    said.AppendText(who + " · " + when + Environment.NewLine);
                    bool system = Json.Str(m, "kind") == "system";
                    AppendHtml(said, Json.Str(m, "html"), system ? mutedColor : inkColor, system);
                    AppendFile(said, Json.Obj(m, "file"));
                    said.AppendText(Environment.NewLine);
                }
                // Keep the newest message in view.
                said.SelectionStart = said.TextLength; said.ScrollToCaret();
            }
            finally
            {
                if (!startedAnother) loading = false;
            }
        }

        private void Say()
        {
            if (write.Text.Trim().Length == 0 || open <= 0) return;
            string html = HtmlFromRtb(write);
            if (html.Length == 0) return;
            // Captured so the message goes to the chat open when Send was pressed, even if another
            // is picked before the request runs.
            int wantOpen = open;
            // Reset bullet and font so the next message starts plain.
            write.Clear();
            write.SelectionBullet = false;
            write.SelectionFont = new Font("Segoe UI", 10f);
            ThreadPool.QueueUserWorkItem(delegate
            {
                Ask("/lansavel/team-chat/" + wantOpen + "/do",
                    new Dictionary<string, object> { { "action", "say" }, { "message", html } });
                // An incremental refresh appends the sent message; if one is already running it is
                // dropped and the next tick shows it.
                PostToUi(delegate { Refresh(false); });
            });
        }

        private void ToggleStyle(FontStyle style)
        {
            // A mixed selection has no single font, so the box font is used instead.
            Font f = write.SelectionFont ?? write.Font ?? new Font("Segoe UI", 10f);
            // XOR flips only the requested bit. Example: Bold|Italic ^ Bold gives Italic.
            write.SelectionFont = new Font(f.FontFamily, f.Size, f.Style ^ style);
            write.Focus();
        }

        // ---- rich text <-> HTML ------------------------------------------
        private static string HtmlFromRtb(RichTextBox box)
        {
            string text = box.Text;
            if (text.Trim().Length == 0) return string.Empty;
            StringBuilder sb = new StringBuilder();
            // Positions assume one separator character per line: pos moves on by length + 1.
            string[] lines = text.Split('\n');
            bool inList = false;
            int pos = 0;
            foreach (string raw in lines)
            {
                string line = raw;
                // Selecting is how the bullet state of a line is read; Say clears the box
                // afterwards.
                if (line.Length > 0) box.Select(pos, line.Length);
                bool bullet = line.Length > 0 && box.SelectionBullet;
                string inner = InlineHtml(box, text, pos, line.Length);
                if (bullet)
                {
                    if (!inList) { sb.Append("<ul>"); inList = true; }
                    sb.Append("<li>").Append(inner).Append("</li>");
                }
                else
                {
                    if (inList) { sb.Append("</ul>"); inList = false; }
                    // A blank plain line becomes <br>; consecutive bullet lines share one <ul>.
                    if (line.Trim().Length == 0) sb.Append("<br>");
                    else sb.Append("<p>").Append(inner).Append("</p>");
                }
                pos += line.Length + 1;
            }
            if (inList) sb.Append("</ul>");
            return sb.ToString();
        }

        private static string InlineHtml(RichTextBox box, string full, int start, int len)
        {
            StringBuilder sb = new StringBuilder();
            bool bold = false, italic = false, underline = false;
            for (int i = 0; i < len; i++)
            {
                int idx = start + i;
                if (idx >= full.Length) break;
                char c = full[idx];
                if (c == '\r') continue;
                box.Select(idx, 1);
                Font f = box.SelectionFont;
                bool b = f != null && f.Bold, it = f != null && f.Italic, u = f != null && f.Underline;
                // Any style change closes every open tag in reverse order, then reopens, so the
                // output always nests. Example: "a" bold then "b" bold+italic gives
                // <b>a</b><b><i>b</i></b>.
                if (b != bold || it != italic || u != underline)
                {
                    if (underline) sb.Append("</u>");
                    if (italic) sb.Append("</i>");
                    if (bold) sb.Append("</b>");
                    bold = b; italic = it; underline = u;
                    if (bold) sb.Append("<b>");
                    if (italic) sb.Append("<i>");
                    if (underline) sb.Append("<u>");
                }
                // Each character is encoded, so a typed < or & stays text.
                sb.Append(WebUtility.HtmlEncode(c.ToString()));
            }
            if (underline) sb.Append("</u>");
            if (italic) sb.Append("</i>");
            if (bold) sb.Append("</b>");
            return sb.ToString();
        }

        private void AppendHtml(RichTextBox box, string html, Color color, bool italicBase)
        {
            if (html == null) html = string.Empty;
            bool bold = false, italic = false, underline = false;
            StringBuilder text = new StringBuilder();
            // Writes the pending run with the styles in force; called before each tag so a change
            // starts exactly at the tag.
            Action flush = delegate
            {
                if (text.Length == 0) return;
                FontStyle fs = FontStyle.Regular;
                if (bold) fs |= FontStyle.Bold;
                // italicBase sets italics over the whole message.
                if (italic || italicBase) fs |= FontStyle.Italic;
                if (underline) fs |= FontStyle.Underline;
                box.SelectionFont = new Font("Segoe UI", 10f, fs);
                box.SelectionColor = color;
                // Entities are decoded only in text runs, after tags were taken out.
                box.AppendText(WebUtility.HtmlDecode(text.ToString()));
                text.Length = 0;
            };
            int i = 0, n = html.Length;
            while (i < n)
            {
                char c = html[i];
                if (c == '<')
                {
                    int end = html.IndexOf('>', i);
                    // A '<' with no closing '>' ends parsing; the rest is not shown.
                    if (end < 0) break;
                    string tag = html.Substring(i + 1, end - i - 1).Trim().ToLowerInvariant();
                    i = end + 1;
                    flush();
                    bool close = tag.StartsWith("/");
                    // Only the first word counts, so attributes are ignored; unknown tags vanish
                    // while their text stays.
                    string name = tag.TrimStart('/').Split(' ', '\t', '\r', '\n')[0];
                    switch (name)
                    {
                        case "strong": case "b": bold = !close; break;
                        case "em": case "i": italic = !close; break;
                        case "u": underline = !close; break;
                        // Line breaks come from <br> and closing block tags only.
                        case "br": box.SelectionColor = color; box.AppendText("\n"); break;
                        case "div": case "blockquote": case "p":
                            if (close) { box.SelectionColor = color; box.AppendText("\n"); }
                            break;
                        case "li":
                            if (close) box.AppendText("\n");
                            else { box.SelectionFont = new Font("Segoe UI", 10f); box.SelectionColor = color; box.AppendText("•  "); }
                            break;
                    }
                }
                else
                {
                    // Whitespace runs collapse to one space, as in HTML rendering.
                    if (c == '\r' || c == '\n' || c == '\t') c = ' ';
                    if (c == ' ' && (text.Length == 0 ? box.TextLength == 0 || char.IsWhiteSpace(box.Text[box.TextLength - 1]) : text[text.Length - 1] == ' ')) { i++; continue; }
                    text.Append(c);
                    i++;
                }
            }
            flush();
        }

        private void AppendFile(RichTextBox box, Dictionary<string, object> file)
        {
            if (file == null) return;
            string url = Json.Str(file, "url");
            // A file with no url adds nothing.
            if (url.Length == 0) return;
            box.SelectionFont = new Font("Segoe UI", 9.5f, FontStyle.Regular);
            box.SelectionColor = inkColor;
            box.AppendText("📎 " + Json.Str(file, "name") + " (" + Json.Str(file, "size") + ")\n" + url + "\n");
        }

        private void LinkTicket()
        {
            if (open <= 0) return;
            string s = Prompt.Ask("Ticket number (just the digits), or empty to unlink", "Link a ticket");
            if (s == null) return;
            // Everything but digits is dropped. Example: "#T-1234" sends 1234; no digits sends 0
            // to unlink.
            string digits = Regex.Replace(s, "[^0-9]", "");
            int ticket = 0;
            // More digits than an int holds, e.g. a ticket number typed with a date, is refused.
            if (digits.Length > 0 && !int.TryParse(digits, out ticket)) { BrandBox.Show(this, "That is not a ticket number.", Brand.Name); return; }
            var r = Ask("/lansavel/team-chat/" + open + "/do",
                new Dictionary<string, object> { { "action", "ticket" }, { "ticket", ticket } });
            if (!Json.Bool(r, "ok")) BrandBox.Show(this, Json.Str(r, "error"), Brand.Name);
            // Reloads even after an error, so the heading and button show the server's state.
            Refresh(true);
        }

        private void ShareArticle()
        {
            if (open <= 0) return;
            using (ArticlePicker p = new ArticlePicker(settings))
            {
                // A Chosen of 0 or less counts as no choice.
                if (p.ShowDialog(this) != DialogResult.OK || p.Chosen <= 0) return;
                Ask("/lansavel/team-chat/" + open + "/do",
                    new Dictionary<string, object> { { "action", "article" }, { "article", p.Chosen } });
            }
            Refresh(false);
        }

        private void Attach()
        {
            if (open <= 0) return;
            using (OpenFileDialog d = new OpenFileDialog())
            {
                d.Title = "Upload supporting documentation/image";
                d.Filter = "Documents and pictures|*.pdf;*.epub;*.doc;*.docx;*.xls;*.xlsx;*.ppt;*.pptx;*.odt;*.ods;*.odp;*.png;*.jpg;*.jpeg;*.gif;*.webp;*.avif;*.bmp;*.tif;*.tiff;*.heic;*.txt;*.csv;*.rtf;*.log|All files|*.*";
                if (d.ShowDialog(this) != DialogResult.OK) return;
                FileInfo f = new FileInfo(d.FileName);
                // The limit is 20 × 1024 × 1024 = 20,971,520 bytes, checked before any upload.
                if (f.Length > 20L * 1024 * 1024)
                {
                    BrandBox.Show(this, "That file is bigger than 20 MB.", Brand.Name);
                    return;
                }
                // The upload blocks this thread, so the label is painted before it starts.
                attach.Enabled = false; attach.Text = "Sending…"; attach.Update();
                ApiResult r = Api.Upload(settings.Server, "/lansavel/team-chat/" + open + "/upload", d.FileName, settings.Key);
                attach.Enabled = true; attach.Text = "📎 Attach a document / image";
                if (!r.Ok)
                {
                    string msg = r.Error != "" ? r.Error : "That file could not be sent.";
                    BrandBox.Show(this, msg, Brand.Name);
                    return;
                }
            }
            Refresh(false);
        }

        private void StartChat()
        {
            using (PersonPicker p = new PersonPicker(Json.Arr(Ask("/lansavel/team-chat/state", null), "colleagues") ?? new object[0]))
            {
                if (p.ShowDialog(this) != DialogResult.OK || p.Chosen <= 0) return;
                var r = Ask("/lansavel/team-chat/start", new Dictionary<string, object> { { "uids", new int[] { p.Chosen } } });
                // Opens the new chat; the redraw selects it in the list.
                if (Json.Bool(r, "ok")) { open = Json.Int(r, "id"); lastMessage = 0; Refresh(true); }
            }
        }
    }
}
