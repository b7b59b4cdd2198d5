using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace WelreNix.PsaTray
{
    /// <summary>One-line text question; null on cancel. AskBox is this box, with its arguments the other way round.</summary>
    internal static class InputForm
    {
        public static string Ask(string title, string prompt) { return AskBox.Ask(prompt, title); }
    }

    /// <summary>Masked question (the sign-out password); null on cancel.</summary>
    internal static class PasswordForm
    {
        public static string Ask(string title, string prompt) { return AskBox.AskPassword(prompt, title, "OK"); }
    }

    /// <summary>A question answered with one of several buttons.</summary>
    internal static class ChoiceForm
    {
        /// <summary>The label of the button clicked; null when the window is closed.</summary>
        public static string Ask(string title, string text, string[] buttons)
        {
            if (buttons == null) buttons = new string[0];
            using (Form f = new Form())
            {
                string picked = null;
                Button[] bs = Lay(f, title, text, buttons);
                for (int i = 0; i < bs.Length; i++)
                {
                    // The label is taken from the array: Brand.Apply may rewrite the button's text.
                    string label = buttons[i];
                    bs[i].Click += delegate { picked = label; f.Close(); };
                }
                if (bs.Length > 0) f.AcceptButton = bs[0];
                f.ShowDialog();
                return picked;
            }
        }

        /// <summary>Lays out a plain themed dialog: the text, then a right-aligned row of buttons
        /// (returned in the given order). Sizes are worked out from Brand.S, so scaling is off.</summary>
        internal static Button[] Lay(Form f, string title, string text, string[] labels)
        {
            f.Text = title;
            f.FormBorderStyle = FormBorderStyle.FixedDialog;
            f.StartPosition = FormStartPosition.CenterScreen;
            f.MinimizeBox = false; f.MaximizeBox = false; f.ShowInTaskbar = false;
            // Opened from the tray with no owner, so it is kept above other windows.
            f.TopMost = true;
            f.AutoScaleMode = AutoScaleMode.None;
            f.Font = new Font("Segoe UI", 9.75f);
            try { f.Icon = Brand.AppIcon(SystemInformation.SmallIconSize); } catch { }

            int pad = Brand.S(18), gap = Brand.S(8), bh = Brand.S(32);
            int[] widths = new int[labels.Length];
            int row = 0;
            for (int i = 0; i < labels.Length; i++)
            {
                widths[i] = Math.Max(Brand.S(90), TextRenderer.MeasureText(labels[i], f.Font).Width + Brand.S(24));
                row += widths[i] + (i > 0 ? gap : 0);
            }
            int w = Math.Max(Brand.S(440), row + 2 * pad);

            Label l = new Label { Text = text ?? "", UseMnemonic = false, AutoSize = false, Location = new Point(pad, pad) };
            l.Size = new Size(w - 2 * pad, l.GetPreferredSize(new Size(w - 2 * pad, 0)).Height + Brand.S(4));
            f.Controls.Add(l);

            int y = l.Bottom + pad, x = w - pad;
            Button[] bs = new Button[labels.Length];
            for (int i = labels.Length - 1; i >= 0; i--)
            {
                x -= widths[i];
                bs[i] = new Button { Text = labels[i], UseMnemonic = false, Bounds = new Rectangle(x, y, widths[i], bh) };
                x -= gap;
                f.Controls.Add(bs[i]);
            }
            f.ClientSize = new Size(w, y + bh + pad);
            try { TrayTheme.Apply(f); } catch { }
            return bs;
        }
    }

    /// <summary>Asks the user to allow a remote-support session; DialogResult.Yes only for Allow.</summary>
    internal sealed class ConsentPrompt : Form
    {
        public ConsentPrompt(string tech)
        {
            string who = string.IsNullOrEmpty(tech) ? "A technician" : tech;
            Button[] b = ChoiceForm.Lay(this, "Remote support request",
                who + " from " + Brand.Name + " is asking to connect to this PC to help you. They will see your screen and may control it.\r\n\r\nAllow the remote session?",
                new[] { "Allow", "Decline" });
            b[0].DialogResult = DialogResult.Yes;
            b[1].DialogResult = DialogResult.No;
            // Enter and Esc both decline: only a deliberate click on Allow lets anyone in.
            AcceptButton = b[1]; CancelButton = b[1]; ActiveControl = b[1];
        }
    }

    /// <summary>Asks to restart now or later for a restart the service is counting down to.</summary>
    internal sealed class RestartPrompt : Form
    {
        /// <summary>0 = restart now; N &gt; 0 = ask again in N hours. Closing the window counts as one hour.</summary>
        public int Choice { get; private set; }

        public RestartPrompt(DateTime due)
        {
            Choice = 1;
            string when = due.ToString("t") + (due.Date != DateTime.Today ? " on " + due.ToString("dddd d MMMM") : "");
            Button[] b = ChoiceForm.Lay(this, "Restart needed",
                "This PC needs to restart to finish installing updates. It will restart by itself at " + when + ".\r\n\r\nSave your work, then restart now or choose when to be reminded.",
                new[] { "Restart now", "Remind me in 1 hour", "In 4 hours" });
            int[] hours = { 0, 1, 4 };
            for (int i = 0; i < b.Length; i++)
            {
                int h = hours[i];
                b[i].Click += delegate { Choice = h; Close(); };
            }
            ShowInTaskbar = true;
        }
    }

    /// <summary>The "remote support in progress" strip at the top of the screen, with an end button.
    /// Borderless, topmost and never activated, like Toast, so it does not take focus from the session.</summary>
    internal sealed class SessionBanner : Form
    {
        private readonly string sessionId;
        public string SessionId { get { return sessionId; } }

        public SessionBanner(string sessionId, string tech, Action<string> onEnd)
        {
            this.sessionId = sessionId;
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            TopMost = true;
            StartPosition = FormStartPosition.Manual;
            AutoScaleMode = AutoScaleMode.None;
            BackColor = Brand.Orange;
            Font = new Font("Segoe UI", 9.75f, FontStyle.Bold);

            int h = Brand.S(40), pad = Brand.S(14);
            Label l = new Label
            {
                Text = "●  Remote support in progress" + (string.IsNullOrEmpty(tech) ? "" : " · " + tech + " is connected"),
                UseMnemonic = false, AutoSize = true, ForeColor = Color.White, BackColor = Color.Transparent
            };
            Controls.Add(l);
            l.Location = new Point(pad, (h - l.PreferredHeight) / 2);

            Button end = new Button
            {
                Text = "End session", FlatStyle = FlatStyle.Flat, BackColor = Color.White, ForeColor = Brand.Orange,
                Cursor = Cursors.Hand, Size = new Size(Brand.S(110), Brand.S(28))
            };
            end.FlatAppearance.BorderSize = 0;
            end.Location = new Point(l.Right + pad, (h - end.Height) / 2);
            end.Click += delegate
            {
                end.Enabled = false;
                if (onEnd != null) onEnd(sessionId);
            };
            Controls.Add(end);

            Size = new Size(end.Right + pad, h);
            Rectangle area = Screen.PrimaryScreen.WorkingArea;
            Location = new Point(area.Left + (area.Width - Width) / 2, area.Top);
        }

        protected override bool ShowWithoutActivation { get { return true; } }

        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams cp = base.CreateParams;
                cp.ExStyle |= 0x8 /*TOPMOST*/ | 0x80 /*TOOLWINDOW*/ | 0x8000000 /*NOACTIVATE*/;
                return cp;
            }
        }
    }

    /// <summary>Notices, broadcasts and critical alerts from the help desk, each in a UserMessageWindow
    /// with an accent stripe, its own button label and an optional link. Called on the UI thread.</summary>
    internal static class NoticeForm
    {
        // The open window of each key: the same key is never on screen twice, and CloseByKey finds it.
        private static readonly Dictionary<string, Form> byKey = new Dictionary<string, Form>();

        public static void ShowBroadcast(string title, string body, Color accent, string button, Action onAck)
        { Open(title, body, accent, button, onAck, null, null, null); }

        public static void ShowCritical(string title, string body, Action onAck)
        { Open(title, body, Brand.Red, "Acknowledge", onAck, null, null, null); }

        public static void ShowCritical(string title, string body, Action onAck, Action open, string urlLabel, string key)
        { Open(title, body, Brand.Red, "Acknowledge", onAck, open, urlLabel, key); }

        public static void ShowNotice(string title, string body)
        { Open(title, body, Brand.Pink, null, null, null, null, null); }

        public static void ShowNotice(string title, string body, Action onAck, Action open, string urlLabel)
        { Open(title, body, Brand.Pink, null, onAck, open, urlLabel, null); }

        public static void ShowNotice(string title, string body, Action onAck, Action open, string urlLabel, string key)
        { Open(title, body, Brand.Pink, null, onAck, open, urlLabel, key); }

        /// <summary>Closes the notice of that key (acknowledged elsewhere); its onAck is not run.</summary>
        public static void CloseByKey(string key)
        {
            Form f;
            if (string.IsNullOrEmpty(key) || !byKey.TryGetValue(key, out f)) return;
            byKey.Remove(key);
            try { f.Close(); } catch { }
        }

        private static void Open(string title, string body, Color accent, string button, Action onAck, Action open, string urlLabel, string key)
        {
            Form have;
            if (!string.IsNullOrEmpty(key) && byKey.TryGetValue(key, out have) && !have.IsDisposed)
            {
                try { have.Activate(); } catch { }
                return;
            }
            UserMessageWindow w = new UserMessageWindow(title, body);
            Button ok = null;
            foreach (Control c in w.Controls) if (c is Button) ok = (Button)c;
            if (ok != null)
            {
                if (!string.IsNullOrEmpty(button)) ok.Text = button;
                ok.BackColor = accent;
                ok.ForeColor = Color.White;
                // Only the button acknowledges; closing the window any other way leaves the notice
                // unacknowledged, so the server may send it again.
                if (onAck != null) ok.Click += delegate { try { onAck(); } catch { } };
                if (open != null)
                {
                    LinkLabel link = new LinkLabel
                    {
                        Text = string.IsNullOrEmpty(urlLabel) ? "Open" : urlLabel, AutoSize = true, UseMnemonic = false,
                        LinkColor = accent, ActiveLinkColor = accent, BackColor = Color.Transparent, Font = new Font("Segoe UI", 10f)
                    };
                    w.Controls.Add(link);
                    link.Location = new Point(Brand.S(24), ok.Top + (ok.Height - link.PreferredHeight) / 2);
                    link.LinkClicked += delegate { try { open(); } catch { } };
                }
            }
            w.Controls.Add(new Panel { BackColor = accent, Bounds = new Rectangle(0, 0, Brand.S(6), w.ClientSize.Height) });
            if (!string.IsNullOrEmpty(key))
            {
                byKey[key] = w;
                w.FormClosed += delegate { Form cur; if (byKey.TryGetValue(key, out cur) && cur == w) byKey.Remove(key); };
            }
            w.Show();
        }
    }
}
