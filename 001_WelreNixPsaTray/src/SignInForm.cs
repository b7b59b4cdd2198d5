using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

namespace WelreNix.PsaTray
{
    /// <summary>
    /// Signs this PC in by approving it in a signed-in browser.
    ///
    /// The person types an address. We ask the server for a short code, open the approve
    /// page in their browser, and show the code here so they can see it is the same one.
    /// Once they approve it, the server hands us a key and the name of the account.
    /// Their password is never asked for here.
    /// </summary>
    internal sealed class SignInForm : Form
    {
        /// <summary>
        /// Set to the cleaned address once sign-in starts; callers read Server, Key and UserName
        /// after the window closes.
        /// </summary>
        public string Server;

        private readonly TextBox serverBox;
        private readonly Button signInButton;
        private readonly Label codeLabel;
        private readonly Label statusLabel;
        private readonly LinkLabel reopen;
        /// <summary>
        /// Volatile because FormClosing sets it on the UI thread while the polling loop reads it on
        /// a pool thread.
        /// </summary>
        private volatile bool cancelled;
        /// <summary>
        /// Written on the pool thread and read when the link is clicked. It stays empty until the
        /// server has answered the start request.
        /// </summary>
        private string approveUrl = "";

        /// <summary>
        /// Stays empty unless the server answered "ok", so an empty Key means this PC was not
        /// signed in.
        /// </summary>
        public string Key = "";
        public string UserName = "";

        public SignInForm(string server)
        {
            Server = server;

            Text = "Sign in to " + Brand.Name;
            Icon = Brand.AppIcon(new Size(32, 32));
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = true;
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Color.White;
            Font = new Font("Segoe UI", 10f);
            ClientSize = new Size(Brand.S(460), Brand.S(380));
            TopMost = true;

            var topBar = new Panel { BackColor = Brand.Pink, Bounds = new Rectangle(0, 0, ClientSize.Width, Brand.S(6)) };
            Controls.Add(topBar);

            Controls.Add(new PictureBox
            {
                Image = Brand.Mark,
                SizeMode = PictureBoxSizeMode.Zoom,
                Bounds = new Rectangle(Brand.S(24), Brand.S(26), Brand.S(64), Brand.S(64))
            });
            Controls.Add(new Label
            {
                Text = Brand.Name,
                Font = new Font("Segoe UI", 16f, FontStyle.Bold),
                ForeColor = Brand.Ink,
                AutoSize = true,
                Location = new Point(Brand.S(104), Brand.S(30))
            });
            Controls.Add(new Label
            {
                Text = "Sign in with your WelreNix account. Your browser will open so you can confirm it is you.",
                ForeColor = Brand.Grey,
                Bounds = new Rectangle(Brand.S(104), Brand.S(64), Brand.S(330), Brand.S(44))
            });

            Controls.Add(new Label
            {
                Text = "Address",
                ForeColor = Brand.Grey,
                Font = new Font("Segoe UI", 8.5f),
                AutoSize = true,
                Location = new Point(Brand.S(24), Brand.S(118))
            });
            serverBox = new TextBox
            {
                Text = server,
                Bounds = new Rectangle(Brand.S(24), Brand.S(138), Brand.S(260), Brand.S(28))
            };
            Controls.Add(serverBox);

            signInButton = new Button
            {
                Text = "Sign in",
                BackColor = Brand.Pink,
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI", 10f, FontStyle.Bold),
                Bounds = new Rectangle(Brand.S(296), Brand.S(136), Brand.S(140), Brand.S(32))
            };
            signInButton.FlatAppearance.BorderSize = 0;
            signInButton.Click += delegate { Begin(); };
            Controls.Add(signInButton);
            AcceptButton = signInButton;

            codeLabel = new Label
            {
                Font = new Font("Consolas", 30f, FontStyle.Bold),
                ForeColor = Brand.Ink,
                TextAlign = ContentAlignment.MiddleCenter,
                Bounds = new Rectangle(Brand.S(24), Brand.S(186), Brand.S(412), Brand.S(64)),
                Visible = false
            };
            Controls.Add(codeLabel);

            statusLabel = new Label
            {
                ForeColor = Brand.Grey,
                TextAlign = ContentAlignment.TopCenter,
                Bounds = new Rectangle(Brand.S(24), Brand.S(254), Brand.S(412), Brand.S(66))
            };
            Controls.Add(statusLabel);

            reopen = new LinkLabel
            {
                Text = "Open the browser again",
                LinkColor = Brand.Pink,
                TextAlign = ContentAlignment.MiddleCenter,
                Bounds = new Rectangle(Brand.S(24), Brand.S(326), Brand.S(412), Brand.S(24)),
                Visible = false
            };
            reopen.LinkClicked += delegate { Api.Open(Server, approveUrl); };
            Controls.Add(reopen);

            // Any close, a successful one included, stops the polling loop at its next check.
            FormClosing += delegate { cancelled = true; };

            // For testing only: with a test folder set and LANSAVEL_TRAY_TEST_SIGNIN=1,
            // a sign-in starts by itself as soon as the window is shown.
            if (Settings.TestFolder != "" && Environment.GetEnvironmentVariable("LANSAVEL_TRAY_TEST_SIGNIN") == "1")
            {
                Shown += delegate { Begin(); };
            }
        }

        private void Say(string text, bool bad)
        {
            statusLabel.Text = text;
            statusLabel.ForeColor = bad ? Brand.Red : Brand.Grey;
        }

        private void Begin()
        {
            string clean = Api.CleanServer(serverBox.Text);
            // A null from CleanServer means the address was turned down.
            if (clean == null)
            {
                Say("That address is not right. It must start with https://", true);
                return;
            }
            Server = clean;
            serverBox.Text = clean;
            // Both stay off while a sign-in runs, so a second one cannot start; every way it ends
            // without success turns them back on.
            signInButton.Enabled = false;
            serverBox.Enabled = false;
            Say("Contacting HG PSA…", false);

            string device = Environment.MachineName;
            // The network calls run on the thread pool so the window keeps responding, and every
            // change to the window goes through UiThen.
            ThreadPool.QueueUserWorkItem(delegate
            {
                var start = new Dictionary<string, object> { { "device", device }, { "kind", "telrezo" } };
                ApiResult begun = Api.Post(clean, "/lansavel/tray/start", start, null);
                if (!begun.Ok)
                {
                    // A status of 0 means no answer came back at all.
                    string why = begun.Status == 0
                        ? "Could not reach " + clean + ". Check the address and your internet connection."
                        : (begun.Error != "" ? begun.Error : "HG PSA could not start signing in.");
                    UiThen(delegate
                    {
                        Say(why, true);
                        signInButton.Enabled = true;
                        serverBox.Enabled = true;
                    });
                    return;
                }

                string code = Json.Str(begun.Data, "code");
                string poll = Json.Str(begun.Data, "poll");
                approveUrl = Json.Str(begun.Data, "approve");
                // A value of zero or less becomes 60 seconds and 2 seconds; with 600 and 5 the
                // loop polls about 120 times.
                int expires = Math.Max(60, Json.Int(begun.Data, "expires"));
                int every = Math.Max(2, Json.Int(begun.Data, "every"));

                UiThen(delegate
                {
                    codeLabel.Text = code;
                    codeLabel.Visible = true;
                    reopen.Visible = true;
                    Say("Your browser is opening HG PSA. Check it shows this code, then click Connect this PC.", false);
                    Api.Open(clean, approveUrl);
                });

                // The deadline counts from the start answer and uses UTC, so a change of local
                // clock does not move it.
                DateTime stop = DateTime.UtcNow.AddSeconds(expires);
                while (!cancelled && DateTime.UtcNow < stop)
                {
                    // Sleeps before the first poll. Cancel is checked again afterwards, so closing
                    // during the sleep sends no further request.
                    Thread.Sleep(every * 1000);
                    if (cancelled) return;

                    var poke = new Dictionary<string, object> { { "poll", poll } };
                    ApiResult waiting = Api.Post(clean, "/lansavel/tray/collect", poke, null);
                    string state = Json.Str(waiting.Data, "status");

                    // Anything other than ok, refused or expired, failed requests included, keeps
                    // polling until the deadline.
                    if (waiting.Ok && state == "ok")
                    {
                        // Both are set before Close is queued, so they are in place when the
                        // window has closed.
                        Key = Json.Str(waiting.Data, "key");
                        UserName = Json.Str(waiting.Data, "name");
                        UiThen(delegate { Close(); });
                        return;
                    }
                    if (state == "refused")
                    {
                        string why = Json.Str(waiting.Data, "error");
                        UiThen(delegate
                        {
                            codeLabel.Visible = false;
                            reopen.Visible = false;
                            Say(why != ""
                                    ? why
                                    : "This account cannot use this app. Please use the WelreNix Support app.", true);
                            signInButton.Enabled = true;
                            serverBox.Enabled = true;
                        });
                        return;
                    }
                    // Expired ends with the same message as running past the deadline.
                    if (state == "expired") break;
                }

                // Nothing is shown if the window was closed.
                if (!cancelled)
                {
                    UiThen(delegate
                    {
                        codeLabel.Visible = false;
                        reopen.Visible = false;
                        Say("That code ran out. Click Sign in to get a new one.", true);
                        signInButton.Enabled = true;
                        serverBox.Enabled = true;
                    });
                }
            });
        }

        /// <summary>
        /// Talk to the window safely, from the background thread this all runs on.
        /// BeginInvoke keeps order, so the screen updates in the order they were asked for.
        /// </summary>
        private void UiThen(MethodInvoker action)
        {
            try
            {
                // BeginInvoke throws once the window's handle is gone, and the window can close
                // between the check and the call; the update is then dropped.
                if (!IsDisposed) BeginInvoke(action);
            }
            catch
            {
            }
        }
    }
}
