using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace WelreNix.PsaTray
{
    /// <summary>
    /// Rich, guided messages (flat shell, drop shadow, rounded corners, orange
    /// accent). The head line is LARGE + BOLD and the BODY scrolls for long
    /// messages. TrayTheme-aware.</summary>
    internal sealed class ModernBox : Form
    {
        /// <summary>
        /// Red for error icons, amber for warnings, the theme accent otherwise. It colours the left
        /// stripe, the badge and the default button.
        /// </summary>
        private readonly Color accent;

        [DllImport("dwmapi.dll", PreserveSig = true)]
        private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int value, int size);
        [DllImport("user32.dll")] private static extern bool ReleaseCapture();
        [DllImport("user32.dll")] private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

        /// <summary>
        /// Takes the same arguments and returns the same result as MessageBox.Show. A null text or
        /// caption is shown as empty.
        /// </summary>
        public static DialogResult Show(IWin32Window owner, string text, string caption,
                                        MessageBoxButtons buttons, MessageBoxIcon icon,
                                        MessageBoxDefaultButton def)
        {
            try
            {
                using (var f = new ModernBox(text ?? "", caption ?? "", buttons, icon, def))
                {
                    // With no owner there is nothing to stay in front of, so the box is made
                    // topmost and centred on the screen.
                    if (owner == null)
                    {
                        f.TopMost = true;
                        f.StartPosition = FormStartPosition.CenterScreen;
                        return f.ShowDialog();
                    }
                    f.StartPosition = FormStartPosition.CenterParent;
                    return f.ShowDialog(owner);
                }
            }
            catch
            {
                // If building or showing the themed box throws, the standard message box is shown
                // with the original arguments, so the caller still gets an answer.
                return owner == null
                    ? MessageBox.Show(text, caption, buttons, icon, def)
                    : MessageBox.Show(owner, text, caption, buttons, icon, def);
            }
        }

        private ModernBox(string text, string caption, MessageBoxButtons buttons,
                          MessageBoxIcon icon, MessageBoxDefaultButton def)
        {
            // Hand, Error and Stop share one enum value, as do Warning and Exclamation.
            bool err = icon == MessageBoxIcon.Hand || icon == MessageBoxIcon.Error || icon == MessageBoxIcon.Stop;
            bool warn = icon == MessageBoxIcon.Warning || icon == MessageBoxIcon.Exclamation;
            bool ask = icon == MessageBoxIcon.Question;
            accent = err ? Brand.Red
                    : (warn ? Brand.Amber
                    : TrayTheme.Accent);

            Text = caption;
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            BackColor = TrayTheme.Surface;
            // Every size below is worked out in code from Brand.S, so automatic form scaling is
            // off to keep positions as laid out.
            AutoScaleMode = AutoScaleMode.None;
            Font = new Font("Segoe UI", 10F);
            KeyPreview = true;
            DoubleBuffered = true;
            try { Icon = Brand.AppIcon(SystemInformation.SmallIconSize); } catch { }

            // The first term equals the width of the accent stripe painted in OnPaint, so content
            // starts clear of it.
            int left = Brand.S(5) + Brand.S(22);
            int right = Brand.S(22);
            int w = Brand.S(440);
            int textW = w - left - right;
            int y = Brand.S(20);

            // glyph badge
            int badge = Brand.S(32);
            // Any icon other than error, warning or question, None included, gets the "i" badge.
            string glyph = err ? "✕" : (warn ? "!" : (ask ? "?" : "i"));
            var badgePanel = new Panel { Location = new Point(left, y), Size = new Size(badge, badge), BackColor = Color.Transparent };
            badgePanel.Paint += delegate(object s, PaintEventArgs e)
            {
                e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
                // Accent at alpha 40 gives a faint tint behind the glyph. The -1 keeps the
                // circle's right and bottom edges inside the panel.
                using (var b = new SolidBrush(Color.FromArgb(40, accent))) e.Graphics.FillEllipse(b, 0, 0, badge - 1, badge - 1);
                using (var f = new Font("Segoe UI", 12F, FontStyle.Bold))
                    TextRenderer.DrawText(e.Graphics, glyph, f, new Rectangle(0, 0, badge, badge), accent,
                        TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            };
            Controls.Add(badgePanel);

            // ---- LARGE bold head text (caption) ----
            var head = new Label
            {
                Text = caption,
                AutoSize = false,
                Font = new Font("Segoe UI Semibold", 12F),
                ForeColor = TrayTheme.Ink,
                BackColor = Color.Transparent,
                UseMnemonic = false
            };
            // The heading sits right of the badge and is at least badge-high. Shorter text is
            // centred against the badge: a 32 badge and 22-high text give an offset of 5.
            int headW = textW - badge - Brand.S(12);
            Size hs = head.GetPreferredSize(new Size(headW, 0));
            int headH = Math.Max(badge, hs.Height);
            head.Location = new Point(left + badge + Brand.S(12), y + Math.Max(0, (badge - hs.Height) / 2));
            head.Size = new Size(headW, headH);
            Controls.Add(head);
            y += headH + Brand.S(12);

            // ---- BODY (may scroll for very long content) ----
            string norm = text.Replace("\r\n", "\n").Replace("\n", "\r\n");
            // Line endings are folded to \n first so existing \r\n pairs are not doubled.
            // UseMnemonic is off so an ampersand shows literally.
            var body = new Label
            {
                Text = norm,
                AutoSize = false,
                Font = new Font("Segoe UI", 10.5F),
                ForeColor = TrayTheme.Ink,
                BackColor = Color.Transparent,
                UseMnemonic = false
            };
            Size bs = body.GetPreferredSize(new Size(textW, 0));
            int bodyH = bs.Height + Brand.S(4);
            // The body may take the cursor screen's working-area height less S(240) kept for
            // heading, buttons and margins, but never less than S(160).
            int maxBody = Math.Max(Brand.S(160), Screen.FromPoint(Cursor.Position).WorkingArea.Height - Brand.S(240));
            if (bodyH > maxBody)
            {
                var scroll = new Panel
                {
                    Location = new Point(left, y),
                    Size = new Size(textW, maxBody),
                    AutoScroll = true,
                    BackColor = TrayTheme.Surface
                };
                body.Location = new Point(0, 0);
                // The label is S(18) narrower to leave room for the scroll bar. Its height is
                // measured again at that width because the text wraps differently.
                body.Size = new Size(textW - Brand.S(18), body.GetPreferredSize(new Size(textW - Brand.S(18), 0)).Height + Brand.S(4));
                scroll.Controls.Add(body);
                Controls.Add(scroll);
                y += maxBody;
            }
            else
            {
                body.Location = new Point(left, y);
                body.Size = new Size(textW, bodyH);
                Controls.Add(body);
                y += bodyH;
            }
            y += Brand.S(20);

            // ---- buttons ----
            var labels = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, DialogResult>>();
            // Labels are in left-to-right order. OK and any unlisted value fall to a single OK.
            switch (buttons)
            {
                case MessageBoxButtons.OKCancel: labels.Add(Kv("OK", DialogResult.OK)); labels.Add(Kv("Cancel", DialogResult.Cancel)); break;
                case MessageBoxButtons.YesNo: labels.Add(Kv("Yes", DialogResult.Yes)); labels.Add(Kv("No", DialogResult.No)); break;
                case MessageBoxButtons.YesNoCancel: labels.Add(Kv("Yes", DialogResult.Yes)); labels.Add(Kv("No", DialogResult.No)); labels.Add(Kv("Cancel", DialogResult.Cancel)); break;
                case MessageBoxButtons.RetryCancel: labels.Add(Kv("Retry", DialogResult.Retry)); labels.Add(Kv("Cancel", DialogResult.Cancel)); break;
                case MessageBoxButtons.AbortRetryIgnore: labels.Add(Kv("Abort", DialogResult.Abort)); labels.Add(Kv("Retry", DialogResult.Retry)); labels.Add(Kv("Ignore", DialogResult.Ignore)); break;
                default: labels.Add(Kv("OK", DialogResult.OK)); break;
            }
            // An index past the set, such as Button3 with YesNo, falls back to the first button.
            int defIndex = def == MessageBoxDefaultButton.Button2 ? 1 : (def == MessageBoxDefaultButton.Button3 ? 2 : 0);
            if (defIndex >= labels.Count) defIndex = 0;

            int bh = Brand.S(36), cx = w - right;
            var buttonsArr = new Button[labels.Count];
            // Buttons are laid out from the last one leftwards, so the set is right-aligned. Each
            // is at least S(92) wide or its text plus S(36), with S(8) between.
            for (int i = labels.Count - 1; i >= 0; i--)
            {
                var b = new Button();
                b.Text = labels[i].Key; b.DialogResult = labels[i].Value;
                b.Font = new Font("Segoe UI Semibold", 10F);
                int bw = Math.Max(Brand.S(92), TextRenderer.MeasureText(b.Text, b.Font).Width + Brand.S(36));
                cx -= bw;
                b.Bounds = new Rectangle(cx, y, bw, bh);
                b.BackColor = (i == defIndex) ? accent : TrayTheme.Surface2;
                cx -= Brand.S(8);
                buttonsArr[i] = b; Controls.Add(b);
                ModernUi.RoundButton(b);
            }
            AcceptButton = buttonsArr[defIndex];
            // Esc maps to Cancel or No. With YesNoCancel the later Cancel wins; AbortRetryIgnore
            // maps nothing.
            foreach (var kv in labels)
            {
                if (kv.Value == DialogResult.Cancel || kv.Value == DialogResult.No)
                    foreach (var b in buttonsArr) if (b.DialogResult == kv.Value) CancelButton = b;
            }
            // A lone button answers Esc as well.
            if (labels.Count == 1) CancelButton = buttonsArr[0];
            ActiveControl = buttonsArr[defIndex];

            y += bh + Brand.S(18);
            ClientSize = new Size(w, y);

            // The box has no title bar, so pressing on the background, heading or badge drags the
            // whole form.
            foreach (Control c in new Control[] { this, head, badgePanel })
            {
                c.MouseDown += delegate(object s, MouseEventArgs e)
                {
                    if (e.Button != MouseButtons.Left) return;
                    // Capture is released first. WM_NCLBUTTONDOWN with HTCAPTION then lets Windows
                    // move the window as if its title bar were dragged.
                    try { ReleaseCapture(); SendMessage(Handle, 0xA1, (IntPtr)2, IntPtr.Zero); } catch { }
                };
            }
            Shown += delegate(object a, EventArgs b)
            {
                // Errors and warnings share the exclamation sound and questions get the question
                // sound; everything else is silent.
                try { if (err || warn) System.Media.SystemSounds.Exclamation.Play(); else if (ask) System.Media.SystemSounds.Question.Play(); } catch { }
            };
        }

        private static System.Collections.Generic.KeyValuePair<string, DialogResult> Kv(string s, DialogResult r)
        { return new System.Collections.Generic.KeyValuePair<string, DialogResult>(s, r); }

        protected override CreateParams CreateParams
        {
            // CS_DROPSHADOW gives the borderless window its shadow.
            get { CreateParams cp = base.CreateParams; cp.ClassStyle |= 0x00020000; return cp; }
        }
        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            // Attribute 33 with value 2 asks DWM for rounded corners. Where that is unsupported,
            // the returned error is ignored and the corners stay square.
            try { int round = 2; DwmSetWindowAttribute(Handle, 33, ref round, 4); } catch { }
        }
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            // The stripe is S(5) wide. The border's -1 keeps its right and bottom lines inside the
            // client area.
            using (var b = new SolidBrush(accent)) e.Graphics.FillRectangle(b, 0, 0, Brand.S(5), ClientSize.Height);
            using (var p = new Pen(TrayTheme.Line)) e.Graphics.DrawRectangle(p, 0, 0, ClientSize.Width - 1, ClientSize.Height - 1);
        }
    }
}
