using System;
using System.Drawing;
using System.Windows.Forms;

namespace WelreNix.PsaTray
{
    /// <summary>
    /// "Report a suspicious email" form — sender, subject and an optional note.
    /// </summary>
    internal sealed class PhishReportForm : Form
    {
        private readonly TextBox from, subject, note;
        /// <summary>
        /// Set only by Send; closing with Cancel, Esc or the title-bar X leaves it false.
        /// </summary>
        private bool ok;

        /// <summary>Returns {from, subject, note} or null if cancelled.</summary>
        public static string[] Ask()
        {
            using (var f = new PhishReportForm())
            {
                f.ShowDialog();
                return f.ok ? new string[] { f.from.Text.Trim(), f.subject.Text.Trim(), f.note.Text.Trim() } : null;
            }
        }

        private PhishReportForm()
        {
            Text = "Report a suspicious email";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false; MinimizeBox = false;
            // TopMost, together with Activate on Shown, keeps the dialog from opening behind other
            // windows when launched from the tray.
            StartPosition = FormStartPosition.CenterScreen; TopMost = true;
            Font = new Font("Segoe UI", 9.75f); AutoScaleMode = AutoScaleMode.Dpi;
            ClientSize = new Size(440, 320);
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

            var hint = new Label { Text = "Tell us about the email and we'll take a look. If you still have it open, don't click any links or attachments.", AutoSize = false, Location = new Point(14, 12), Size = new Size(412, 40) };
            var fromLbl = new Label { Text = "Who it's from (sender):", AutoSize = true, Location = new Point(14, 58) };
            from = new TextBox { Location = new Point(14, 78), Size = new Size(412, 24) };
            var subjectLbl = new Label { Text = "Subject:", AutoSize = true, Location = new Point(14, 108) };
            subject = new TextBox { Location = new Point(14, 128), Size = new Size(412, 24) };
            var noteLbl = new Label { Text = "Anything else you noticed (optional):", AutoSize = true, Location = new Point(14, 158) };
            // AcceptsReturn is left false, so Enter in this multi-line box presses Send rather
            // than adding a line.
            note = new TextBox { Location = new Point(14, 178), Size = new Size(412, 70), Multiline = true, ScrollBars = ScrollBars.Vertical };

            var btns = new FlowLayoutPanel { Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, Height = 48, Padding = new Padding(10) };
            var send = new Button { Text = "Send report", AutoSize = true, MinimumSize = new Size(110, 30), Margin = new Padding(6, 0, 0, 0) };
            var cancel = new Button { Text = "Cancel", AutoSize = true, MinimumSize = new Size(88, 30), Margin = new Padding(6, 0, 0, 0) };
            send.Click += delegate { ok = true; Close(); };
            cancel.Click += delegate { ok = false; Close(); };
            btns.Controls.Add(send); btns.Controls.Add(cancel);
            AcceptButton = send; CancelButton = cancel;

            Controls.Add(hint); Controls.Add(fromLbl); Controls.Add(from); Controls.Add(subjectLbl); Controls.Add(subject); Controls.Add(noteLbl); Controls.Add(note);
            // Docked to the bottom. The fixed fields above end at y = 248, clear of its 48-pixel
            // height in the 320-pixel client area.
            Controls.Add(btns);
            Shown += delegate { Activate(); from.Focus(); };
        }
    }
}
