using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Text;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace WelreNix.PsaTray
{
    // "Ask <name> about this PC": a conversation with the service desk's assistant. Each question
    // goes to the server with a short description of this PC and the conversation so far; the
    // answer is added below it. Styling mirrors WinSecScanForm.
    internal sealed class AssistantForm : Form
    {
        private readonly Settings settings;
        private readonly string name;
        private readonly FlowLayoutPanel talk;
        private readonly TextBox ask;
        private readonly Button send;
        private readonly Label statusLbl;
        private readonly List<object> history = new List<object>();
        private volatile bool busy;

        public AssistantForm(Settings settings, string name, Action openSecurityCentre, Action<Control> showMenu)
        {
            this.settings = settings;
            this.name = name;
            Text = "Ask " + name + " about this PC";
            FormBorderStyle = FormBorderStyle.Sizable;
            StartPosition = FormStartPosition.CenterScreen;
            ShowInTaskbar = true;
            try { Icon = Brand.AppIcon(SystemInformation.SmallIconSize); } catch { }
            ClientSize = new Size(Brand.S(560), Brand.S(560));
            MinimumSize = new Size(Brand.S(460), Brand.S(380));
            BackColor = TrayTheme.Bg;
            DoubleBuffered = true;

            Panel header = new Panel { Size = new Size(Brand.S(300), Brand.S(30)), Location = new Point(Brand.S(20), Brand.S(14)), BackColor = TrayTheme.Bg };
            header.Paint += (sender, e) =>
            {
                e.Graphics.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;
                using (Font f = new Font("Segoe UI", 15f, FontStyle.Bold))
                using (SolidBrush br = new SolidBrush(TrayTheme.IsCyber ? TrayTheme.Cyan : TrayTheme.Ink))
                    e.Graphics.DrawString("✨ Ask " + name, f, br, 0, Brand.S(2));
            };
            Controls.Add(header);

            Button menuBtn = MakeButton("☰ Menu", false, Brand.S(90));
            menuBtn.Location = new Point(ClientSize.Width - Brand.S(106), Brand.S(14));
            menuBtn.Click += delegate { if (showMenu != null) showMenu(menuBtn); };
            Button secBtn = MakeButton("Security Centre", false, Brand.S(130));
            secBtn.Location = new Point(menuBtn.Left - Brand.S(138), Brand.S(14));
            secBtn.Click += delegate { if (openSecurityCentre != null) openSecurityCentre(); };
            foreach (Button b in new[] { menuBtn, secBtn }) { b.Anchor = AnchorStyles.Top | AnchorStyles.Right; Controls.Add(b); }

            statusLbl = new Label { AutoSize = true, ForeColor = TrayTheme.Sub, Font = new Font("Segoe UI", 9.5f), Location = new Point(Brand.S(22), Brand.S(50)), BackColor = Color.Transparent,
                Text = "Ask anything about this PC: why it is slow, a setting, an error message." };
            Controls.Add(statusLbl);

            talk = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true, BackColor = TrayTheme.Bg,
                Location = new Point(Brand.S(16), Brand.S(76)),
                Size = new Size(ClientSize.Width - Brand.S(32), ClientSize.Height - Brand.S(140)),
                Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right
            };
            Controls.Add(talk);

            ask = new TextBox { Font = new Font("Segoe UI", 10.5f), BackColor = TrayTheme.Surface2, ForeColor = TrayTheme.Ink, BorderStyle = BorderStyle.FixedSingle,
                Location = new Point(Brand.S(16), ClientSize.Height - Brand.S(50)), Width = ClientSize.Width - Brand.S(130),
                Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right };
            Controls.Add(ask);
            send = MakeButton("Ask", true, Brand.S(90));
            send.Location = new Point(ClientSize.Width - Brand.S(106), ClientSize.Height - Brand.S(52));
            send.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            send.Click += delegate { Ask(); };
            Controls.Add(send);
            // Enter sends the question.
            AcceptButton = send;
            Shown += delegate { ask.Focus(); };
        }

        private Button MakeButton(string text, bool primary, int width)
        {
            return new Button
            {
                Text = text, AutoSize = false, Size = new Size(width, Brand.S(32)), FlatStyle = FlatStyle.Flat,
                BackColor = primary ? (TrayTheme.IsCyber ? TrayTheme.Surface2 : TrayTheme.Accent) : TrayTheme.Surface,
                ForeColor = primary && !TrayTheme.IsCyber ? Color.White : (TrayTheme.IsCyber ? TrayTheme.Cyan : TrayTheme.Ink),
                Cursor = Cursors.Hand, TabStop = false,
                FlatAppearance = { BorderColor = TrayTheme.IsCyber ? TrayTheme.Cyan : (primary ? TrayTheme.Accent : TrayTheme.Line), MouseOverBackColor = TrayTheme.MenuHover }
            };
        }

        private void Ask()
        {
            string q = ask.Text.Trim();
            if (busy || q == "") return;
            busy = true;
            send.Enabled = false;
            ask.Text = "";
            Say("You", q, false);
            statusLbl.Text = name + " is thinking…";
            string server = settings.Server, key = settings.Key;
            Dictionary<string, object> body = new Dictionary<string, object> { { "question", q }, { "pc", DescribePc() }, { "history", history.ToArray() } };
            ThreadPool.QueueUserWorkItem(delegate
            {
                ApiResult r = Api.Post(server, "/hgpsa/tray/assistant", body, key, 90000);
                string answer = Json.Str(r.Data, "answer");
                try
                {
                    BeginInvoke((MethodInvoker)delegate
                    {
                        busy = false;
                        send.Enabled = true;
                        if (r.Ok && answer != "")
                        {
                            Say(name, answer, true);
                            history.Add(new Dictionary<string, object> { { "question", q }, { "answer", answer } });
                            statusLbl.Text = "";
                        }
                        else statusLbl.Text = "No answer came back" + (r.Error != "" ? ": " + r.Error : ". Please try again.");
                    });
                }
                catch { busy = false; }
            });
        }

        // One turn of the conversation as a card: who said it, then the words.
        private void Say(string who, string words, bool fromAssistant)
        {
            int w = talk.ClientSize.Width - Brand.S(28);
            Panel card = new Panel { BackColor = fromAssistant ? TrayTheme.Surface : TrayTheme.Surface2, Padding = new Padding(Brand.S(10)), Margin = new Padding(0, 0, 0, Brand.S(8)), Width = w };
            Label whoLbl = new Label { Text = who, AutoSize = true, Font = new Font("Segoe UI", 9f, FontStyle.Bold), ForeColor = fromAssistant ? TrayTheme.AccentText : TrayTheme.Sub, Location = new Point(Brand.S(10), Brand.S(8)) };
            Label text = new Label { Text = words, AutoSize = true, MaximumSize = new Size(w - Brand.S(20), 0), Font = new Font("Segoe UI", 10f), ForeColor = TrayTheme.Ink, Location = new Point(Brand.S(10), Brand.S(28)) };
            card.Controls.Add(whoLbl);
            card.Controls.Add(text);
            card.Height = text.Bottom + Brand.S(10);
            talk.Controls.Add(card);
            talk.ScrollControlIntoView(card);
        }

        // A short description of this PC, so the answer can fit it.
        private static string DescribePc()
        {
            string description = Environment.MachineName + " · " + Environment.OSVersion.VersionString + (Environment.Is64BitOperatingSystem ? " (64-bit)" : "")
                + " · " + Environment.ProcessorCount + " processors · tray " + Brand.Version;
            try
            {
                DriveInfo drive = new DriveInfo(Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.Windows)) ?? "C:\\");
                if (drive.IsReady) description += " · " + (drive.TotalFreeSpace / 1073741824L) + " GB free of " + (drive.TotalSize / 1073741824L) + " GB on " + drive.Name.TrimEnd('\\');
            }
            catch { }
            if (Rmm.Compliance != "") description += " · compliance " + Rmm.Compliance;
            return description;
        }
    }
}
