using System.Drawing;
using System.Windows.Forms;

namespace WelreNix.PsaTray
{
    static class AskBox
    {
        // Simple one-field, Windows-Forms input box. Returns the trimmed text, or null if cancelled.
        public static string Ask(string question, string title)
        {
            using (Form f = new Form())
            {
                f.Text = title;
                f.FormBorderStyle = FormBorderStyle.FixedDialog;
                f.StartPosition = FormStartPosition.CenterScreen;
                f.ClientSize = new Size(Brand.S(380), Brand.S(140));
                // TopMost keeps the prompt above other windows, since it is opened from the tray
                // with no owner form.
                f.MinimizeBox = false; f.MaximizeBox = false; f.ShowInTaskbar = false; f.TopMost = true;
                try { f.Icon = Brand.AppIcon(SystemInformation.SmallIconSize); } catch { }
                Label lbl = new Label(); lbl.Text = question; lbl.Bounds = new Rectangle(Brand.S(12), Brand.S(12), Brand.S(356), Brand.S(54));
                TextBox tb = new TextBox(); tb.Bounds = new Rectangle(Brand.S(12), Brand.S(72), Brand.S(356), Brand.S(24));
                Button ok = new Button(); ok.Text = "Request"; ok.DialogResult = DialogResult.OK; ok.Bounds = new Rectangle(Brand.S(196), Brand.S(104), Brand.S(84), Brand.S(26));
                Button cancel = new Button(); cancel.Text = "Cancel"; cancel.DialogResult = DialogResult.Cancel; cancel.Bounds = new Rectangle(Brand.S(288), Brand.S(104), Brand.S(80), Brand.S(26));
                f.Controls.AddRange(new Control[] { lbl, tb, ok, cancel });
                // Enter presses OK and Esc presses Cancel, through these two assignments.
                f.AcceptButton = ok; f.CancelButton = cancel;
                try { TrayTheme.Apply(f); } catch { }
                // Pressing OK on an empty field returns "", not null. Only Cancel, Esc or closing
                // the window give null.
                return f.ShowDialog() == DialogResult.OK ? tb.Text.Trim() : null;
            }
        }

        // Same, but masked (for the logout password). OkLabel is the primary button's text, e.g. "Log off".
        public static string AskPassword(string question, string title, string okLabel)
        {
            using (Form f = new Form())
            {
                f.Text = title;
                f.FormBorderStyle = FormBorderStyle.FixedDialog;
                f.StartPosition = FormStartPosition.CenterScreen;
                f.ClientSize = new Size(Brand.S(380), Brand.S(140));
                f.MinimizeBox = false; f.MaximizeBox = false; f.ShowInTaskbar = false; f.TopMost = true;
                try { f.Icon = Brand.AppIcon(SystemInformation.SmallIconSize); } catch { }
                Label lbl = new Label(); lbl.Text = question; lbl.Bounds = new Rectangle(Brand.S(12), Brand.S(12), Brand.S(356), Brand.S(54));
                TextBox tb = new TextBox(); tb.UseSystemPasswordChar = true; tb.Bounds = new Rectangle(Brand.S(12), Brand.S(72), Brand.S(356), Brand.S(24));
                // A null label falls back to "OK".
                Button ok = new Button(); ok.Text = okLabel ?? "OK"; ok.DialogResult = DialogResult.OK; ok.Bounds = new Rectangle(Brand.S(196), Brand.S(104), Brand.S(84), Brand.S(26));
                Button cancel = new Button(); cancel.Text = "Cancel"; cancel.DialogResult = DialogResult.Cancel; cancel.Bounds = new Rectangle(Brand.S(288), Brand.S(104), Brand.S(80), Brand.S(26));
                f.Controls.AddRange(new Control[] { lbl, tb, ok, cancel });
                f.AcceptButton = ok; f.CancelButton = cancel;
                try { TrayTheme.Apply(f); } catch { }
                // Unlike Ask, the text is not trimmed, so spaces count as part of the password.
                return f.ShowDialog() == DialogResult.OK ? tb.Text : null;
            }
        }
    }
}
