using System;
using System.Collections.Generic;
using System.Drawing;
using System.Media;
using System.Windows.Forms;

namespace WelreNix.PsaTray
{
    // -- Input helpers: a simple text prompt dialog
    internal static class Prompt
    {
        public static string Ask(string question, string title)
        {
            using (Form f = new Form())
            {
                f.Text = title;
                f.FormBorderStyle = FormBorderStyle.FixedDialog;
                f.StartPosition = FormStartPosition.CenterParent;
                f.ClientSize = new Size(Brand.S(360), Brand.S(120));
                f.MinimizeBox = false; f.MaximizeBox = false;

                Label lab = new Label();
                lab.Text = question;
                lab.Bounds = new Rectangle(Brand.S(12), Brand.S(12), Brand.S(336), Brand.S(34));

                TextBox txt = new TextBox();
                txt.Bounds = new Rectangle(Brand.S(12), Brand.S(50), Brand.S(336), Brand.S(24));

                Button ok = new Button();
                ok.Text = "OK"; ok.DialogResult = DialogResult.OK;
                ok.Bounds = new Rectangle(Brand.S(180), Brand.S(84), Brand.S(80), Brand.S(26));

                Button cancel = new Button();
                cancel.Text = "Cancel"; cancel.DialogResult = DialogResult.Cancel;
                cancel.Bounds = new Rectangle(Brand.S(268), Brand.S(84), Brand.S(80), Brand.S(26));

                f.Controls.AddRange(new Control[] { lab, txt, ok, cancel });
                f.AcceptButton = ok; f.CancelButton = cancel;

                // Cancel or closing returns null; OK returns the text, which may be empty.
                return f.ShowDialog() == DialogResult.OK ? txt.Text : null;
            }
        }
    }

    internal sealed class PersonPicker : Form
    {
        public int Chosen;

        public PersonPicker(object[] people)
        {
            Text = "Who do you want to talk to?";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(Brand.S(340), Brand.S(320));
            MinimizeBox = false; MaximizeBox = false;

            ListBox list = new ListBox();
            list.Dock = DockStyle.Fill;
            List<int> ids = new List<int>();
            // Entries that are not objects are skipped in both lists so ids stays aligned with the
            // list indexes.
            foreach (object o in people)
            {
                Dictionary<string, object> p = o as Dictionary<string, object>;
                if (p == null) continue;
                ids.Add(Json.Int(p, "uid"));
                list.Items.Add(Json.Str(p, "name"));
            }

            Button ok = new Button();
            ok.Text = "Start chatting"; ok.Dock = DockStyle.Bottom; ok.Height = Brand.S(30);
            ok.DialogResult = DialogResult.OK;
            // Chosen is 0 when nothing is selected, yet the dialog still returns OK, so callers
            // must check Chosen.
            ok.Click += delegate { Chosen = list.SelectedIndex >= 0 ? ids[list.SelectedIndex] : 0; };
            list.DoubleClick += delegate
            {
                Chosen = list.SelectedIndex >= 0 ? ids[list.SelectedIndex] : 0;
                DialogResult = DialogResult.OK;
            };

            Controls.Add(list);
            Controls.Add(ok);
            AcceptButton = ok;
        }
    }

    internal sealed class ArticlePicker : Form
    {
        public int Chosen;
        private readonly Settings settings;
        private readonly TextBox search = new TextBox();
        private readonly ListBox results = new ListBox();
        private readonly List<int> ids = new List<int>();

        public ArticlePicker(Settings settings)
        {
            this.settings = settings;
            Text = "Share a knowledge base article";
            FormBorderStyle = FormBorderStyle.SizableToolWindow;
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(Brand.S(460), Brand.S(360));

            search.Dock = DockStyle.Top;
            search.Height = Brand.S(26);
            search.TextChanged += delegate { Look(); };

            results.Dock = DockStyle.Fill;
            results.DoubleClick += delegate { Pick(); };

            Button ok = new Button();
            ok.Text = "Share it"; ok.Dock = DockStyle.Bottom; ok.Height = Brand.S(30);
            ok.Click += delegate { Pick(); };

            // The Fill list is added before the Top and Bottom controls so it takes only the space
            // they leave.
            Controls.Add(results);
            Controls.Add(search);
            Controls.Add(ok);
            AcceptButton = ok;

            Shown += delegate { Look(); };
        }

        private void Pick()
        {
            // The range check guards against a selection that no longer matches ids; Chosen is 0
            // when nothing valid is selected.
            Chosen = results.SelectedIndex >= 0 && results.SelectedIndex < ids.Count ? ids[results.SelectedIndex] : 0;
            // The button has no DialogResult, so with no article chosen the window stays open.
            if (Chosen > 0) DialogResult = DialogResult.OK;
        }

        /// <summary>
        /// This runs on every keystroke and on first show with an empty query, posting
        /// synchronously on the UI thread.
        /// </summary>
        private void Look()
        {
            Dictionary<string, object> body = new Dictionary<string, object>();
            body["q"] = search.Text;
            ApiResult r = Api.Post(settings.Server, "/hgpsa/team-chat/articles", body, settings.Key);
            // ids and the list items are cleared and filled together so a list index always maps
            // to the same ids entry.
            ids.Clear();
            results.Items.Clear();
            // A reply with no articles array yields an empty list.
            foreach (object o in Json.Arr(r.Data, "articles") ?? new object[0])
            {
                Dictionary<string, object> a = o as Dictionary<string, object>;
                if (a == null) continue;
                ids.Add(Json.Int(a, "id"));
                string summary = Json.Str(a, "summary");
                results.Items.Add(Json.Str(a, "title") + (summary.Length > 0 ? "  —  " + summary : ""));
            }
        }
    }

    // -- The signed-out heads-up: a title + body, a pink top stripe and
    //    "Sign in now" / "Later" buttons.
    internal sealed class SignInAskForm : Form
    {
        public bool WantSignIn { get; private set; }

        public SignInAskForm(string title, string body)
        {
            Text = Brand.Name;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            TopMost = true;
            ShowInTaskbar = true;
            // Center on screen, not on whatever tray window owns us.
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Color.White;
            AutoScaleMode = AutoScaleMode.None;
            Font = new Font("Segoe UI", 10f);
            try { Icon = Brand.AppIcon(SystemInformation.SmallIconSize); } catch { }

            // The form uses raw pixels with scaling off: 456 is the 500-pixel client width minus
            // the 22-pixel padding on each side.
            int w = 456;
            // The body can be a few lines, so the layout is measured rather
            // than fixed.
            string normalised = (body ?? "").Replace("\r\n", "\n").Replace("\n", "\r\n");
            Font titleFont = new Font("Segoe UI Semibold", 13f);
            Font bodyFont = new Font("Segoe UI", 10.5f);
            TextFormatFlags flags = TextFormatFlags.WordBreak | TextFormatFlags.TextBoxControl;
            int titleH = Math.Max(26, TextRenderer.MeasureText(title, titleFont, new Size(w, 0), flags).Height + 2);
            int bodyH = Math.Max(54, TextRenderer.MeasureText(normalised, bodyFont, new Size(w, 0), flags).Height + 8);

            int pad = 22;
            int top = 20;
            int titleY = top;
            int gap = 8;
            int btnH = 34;
            // With the minimum heights of 26 and 54 this gives 20 + 26 + 8 + 54 + 16 = 124, so the
            // client height is 124 + 34 + 16 = 174.
            int btnY = titleY + titleH + gap + bodyH + 16;
            ClientSize = new Size(500, btnY + btnH + 16);

            Color pink = Brand.Pink;

            // Pink top stripe.
            Panel stripe = new Panel();
            stripe.Dock = DockStyle.Top; stripe.Height = 6; stripe.BackColor = pink;

            Label heading = new Label();
            heading.Text = title;
            heading.Font = titleFont;
            heading.AutoSize = false;
            heading.Location = new Point(pad, titleY);
            heading.Size = new Size(w, titleH);
            heading.ForeColor = Color.FromArgb(27, 37, 71);

            TextBox sub = new TextBox();
            sub.Text = normalised;
            sub.Font = bodyFont;
            sub.Multiline = true;
            sub.ReadOnly = true;
            sub.BorderStyle = BorderStyle.None;
            sub.BackColor = Color.White;
            sub.Location = new Point(pad, titleY + titleH + gap);
            sub.Size = new Size(w, bodyH);
            sub.TabStop = false;

            int signInW = Math.Max(120, TextRenderer.MeasureText("Sign in now", bodyFont).Width + 44);
            int laterW = Math.Max(90, TextRenderer.MeasureText("Later", bodyFont).Width + 44);

            Button answer = new Button();
            answer.Text = "Sign in now";
            // The sign-in button sits 22 pixels in from the right edge, and Later sits 10 pixels
            // to its left.
            answer.Location = new Point(500 - 22 - signInW, btnY);
            answer.Size = new Size(signInW, btnH);
            answer.FlatStyle = FlatStyle.Flat;
            answer.BackColor = pink;
            answer.ForeColor = Color.White;
            answer.FlatAppearance.BorderSize = 0;

            Button later = new Button();
            later.Text = "Later";
            later.Location = new Point(500 - 22 - signInW - 10 - laterW, btnY);
            later.Size = new Size(laterW, btnH);
            later.FlatStyle = FlatStyle.Flat;
            later.BackColor = Color.White;
            later.ForeColor = Brand.Ink;
            later.FlatAppearance.BorderColor = Brand.Line;

            // Only this button sets WantSignIn; Later, Escape or closing the window leave it
            // false.
            answer.Click += delegate { WantSignIn = true; Close(); };
            later.Click += delegate { Close(); };
            AcceptButton = answer;
            CancelButton = later;

            Controls.Add(heading);
            Controls.Add(sub);
            Controls.Add(later);
            Controls.Add(answer);
            Controls.Add(stripe);

            // Styling failures are ignored so the prompt still appears.
            try { Brand.Apply(this); } catch { }
        }
    }

    // -- The one switch for notifications. All shows everything, Critical
    //    only shows critical ones, and Off drops everything, optionally until
    //    a chosen time before resuming.
    internal static class NotifyGate
    {
        public const int All = 0;
        public const int Critical = 1;
        public const int Off = 2;

        const string Key = "Software\\WelreNix\\HG Tray\\Notifications";
        static int mode = -1;
        static long offUntil;

        static void Load()
        {
            // A mode of -1 means nothing has been read yet, so the registry is read once per
            // session and Set afterwards wins over it.
            if (mode >= 0) return;
            mode = All;
            try
            {
                using (Microsoft.Win32.RegistryKey k = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(Key))
                {
                    if (k != null)
                    {
                        // Out-of-range stored values are clamped into All..Off (for example 7
                        // loads as Off), and a missing key keeps All with no time limit.
                        mode = Math.Max(All, Math.Min(Off, Convert.ToInt32(k.GetValue("Mode", All))));
                        offUntil = Convert.ToInt64(k.GetValue("OffUntil", 0L));
                    }
                }
            }
            catch { mode = All; }
        }

        public static int Mode
        {
            get
            {
                Load();
                // A timed switch-off that has lapsed resumes All on its own the
                // next time anything asks, no timer needed.
                if (mode == Off && offUntil > 0
                    && DateTimeOffset.UtcNow.ToUnixTimeSeconds() >= offUntil)
                    Set(All, 0);
                return mode;
            }
        }

        public static long OffUntil { get { Load(); return offUntil; } }

        public static void Set(int m, long until)
        {
            // Clamped like the stored value: -3 becomes All and 9 becomes Off.
            mode = Math.Max(All, Math.Min(Off, m));
            // The end time is kept only while Off; an until of 0 or less means off with no end.
            offUntil = mode == Off ? until : 0;
            try
            {
                using (Microsoft.Win32.RegistryKey k = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(Key))
                {
                    k.SetValue("Mode", mode, Microsoft.Win32.RegistryValueKind.DWord);
                    k.SetValue("OffUntil", offUntil, Microsoft.Win32.RegistryValueKind.QWord);
                }
            }
            catch { /* preference not persisted; the choice still holds this session */ }
        }

        /// <summary>
        /// Critical mode hides these but still lets ShowCritical through.
        /// </summary>
        public static bool ShowInfo { get { return Mode == All; } }
        public static bool ShowCritical { get { return Mode != Off; } }

        public static string Describe()
        {
            // Reading through Mode first lets a lapsed switch-off reset offUntil before it is used
            // below.
            int m = Mode;
            if (m == All) return "All";
            if (m == Critical) return "Critical only";
            if (offUntil <= 0) return "Off";
            // The end time is shown in local time as a short weekday plus 24-hour clock.
            return "Off until " + DateTimeOffset.FromUnixTimeSeconds(offUntil).LocalDateTime.ToString("ddd HH:mm");
        }
    }
}
