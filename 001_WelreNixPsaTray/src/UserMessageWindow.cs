using System.Drawing;
using System.Media;
using System.Windows.Forms;

namespace WelreNix.PsaTray
{
    // A real window for messages from the help desk. It appears centred on the primary display, takes focus, and plays the Windows
    // default sound, so nobody has to look over at the notification area to notice it.
    sealed class UserMessageWindow : Form
    {
        public UserMessageWindow(string title, string body)
        {
            Text = Brand.Name;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            MinimizeBox = false;
            MaximizeBox = false;
            // Shown in the taskbar so the message stays reachable if another window covers it.
            ShowInTaskbar = true;
            TopMost = true;
            try { Icon = Brand.AppIcon(SystemInformation.SmallIconSize); } catch { }
            ClientSize = new Size(Brand.S(470), Brand.S(250));
            BackColor = TrayTheme.Bg;
            Font = new Font("Segoe UI", 9f);

            Label heading = new Label();
            // A null or empty title falls back to Brand.Name, so the heading is never blank.
            heading.Text = string.IsNullOrEmpty(title) ? Brand.Name : title;
            heading.Font = new Font("Segoe UI", 14f, FontStyle.Bold);
            heading.ForeColor = TrayTheme.Ink;
            heading.BackColor = Color.Transparent;
            heading.AutoSize = false;
            heading.Location = new Point(Brand.S(24), Brand.S(20));
            heading.Size = new Size(ClientSize.Width - Brand.S(48), Brand.S(48));
            Controls.Add(heading);

            Label message = new Label();
            message.Text = body;
            message.Font = new Font("Segoe UI", 10.5f);
            message.ForeColor = TrayTheme.Sub;
            message.BackColor = Color.Transparent;
            message.AutoSize = false;
            message.Location = new Point(Brand.S(24), Brand.S(72));
            // The body stops 66 above the bottom, which leaves room for the button's 34 height
            // plus its 22 margin, with 10 to spare.
            message.Size = new Size(ClientSize.Width - Brand.S(48), ClientSize.Height - Brand.S(72) - Brand.S(66));
            Controls.Add(message);

            Button ok = new Button();
            ok.Text = "OK";
            ok.Size = new Size(Brand.S(104), Brand.S(34));
            ok.Location = new Point(ClientSize.Width - Brand.S(24) - ok.Width, ClientSize.Height - Brand.S(22) - ok.Height);
            ok.FlatStyle = FlatStyle.Flat;
            ok.FlatAppearance.BorderSize = 0;
            ok.BackColor = TrayTheme.Accent;
            ok.ForeColor = TrayTheme.AccentText;
            ok.Cursor = Cursors.Hand;
            // OK is also the AcceptButton, so Enter closes the window too.
            ok.Click += delegate { Close(); };
            Controls.Add(ok);
            AcceptButton = ok;

            Shown += delegate
            {
                try
                {
                    // Activate runs once the window is shown, so it takes focus from whatever app
                    // was in front.
                    Activate();
                    SystemSounds.Asterisk.Play();
                }
                catch { }
            };
        }
    }
}
