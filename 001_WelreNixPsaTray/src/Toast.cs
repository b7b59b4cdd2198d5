using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace WelreNix.PsaTray
{
    /// <summary>
    /// A small branded notification that floats up in the corner of the screen.
    /// It has an accent strip, the brand mark and a close cross, and it does not steal focus from
    /// whatever the person is doing.
    /// </summary>
    internal sealed class Toast : Form
    {
        /// <summary>
        /// Every toast on screen, oldest first; Arrange reads this order to put the newest at the
        /// bottom.
        /// </summary>
        private static readonly List<Toast> open = new List<Toast>();

        /// <summary>
        /// Shows a toast. A toast with the same tag replaces the one already on screen,
        /// so the same request asking again does not stack another notice under the first.
        /// </summary>
        public static void Show(string tag, Color accent, string kicker, string title, string body, string footer,
                                int lifeMs, MethodInvoker click)
        {
            // Closing first runs OnFormClosed for the old toast, which takes it out of the list
            // before the new one is added, so the two never share a tag.
            Close(tag);
            var toast = new Toast(tag, accent, kicker, title, body, footer, lifeMs, click);
            open.Add(toast);
            // Arranged before Show so the toast appears at its final place instead of jumping
            // there.
            Arrange();
            toast.Show();
        }

        /// <summary>
        /// The tags of the toasts that are on screen right now.
        /// </summary>
        public static IEnumerable<string> Tags()
        {
            // A copy, so a caller can close toasts while going through the tags.
            var tags = new List<string>();
            foreach (var toast in open) tags.Add(toast.tag);
            return tags;
        }

        public static void Close(string tag)
        {
            foreach (var toast in open.ToArray()) // Closing changes the list, so work from a copy.
            {
                if (toast.tag == tag) toast.Close();
            }
        }

        public static void CloseAll()
        {
            foreach (var toast in open.ToArray()) toast.Close();
        }

        /// <summary>
        /// Toasts stack up from the bottom right of the screen, the newest at the bottom.
        /// </summary>
        private static void Arrange()
        {
            // WorkingArea leaves out the taskbar, so toasts sit just above it.
            var area = Screen.PrimaryScreen.WorkingArea;
            var y = area.Bottom - Brand.S(12);
            // Taking S(12) as 12 and S(10) as 10, a bottom of 1040 and two toasts 90 high put the
            // newest at 938 and the older at 838.
            for (var index = open.Count - 1; index >= 0; index--)
            {
                var toast = open[index];
                toast.Location = new Point(area.Right - toast.Width - Brand.S(12), y - toast.Height);
                y -= toast.Height + Brand.S(10);
            }
        }

        private readonly string tag;
        private readonly Color accent;
        private readonly Timer life;
        private readonly MethodInvoker click;
        private bool hovering;

        private Toast(string tag, Color accent, string kicker, string title, string body, string footer,
                      int lifeMs, MethodInvoker click)
        {
            this.tag = tag;
            this.accent = accent;
            this.click = click;

            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            TopMost = true;
            StartPosition = FormStartPosition.Manual;
            BackColor = Color.White;
            Font = new Font("Segoe UI", 9.5f);
            DoubleBuffered = true;
            Cursor = Cursors.Hand;

            var width = Brand.S(380);
            var left = Brand.S(20) + Brand.S(52); // The mark starts at 20, is 40 wide, and has 12 after it.
            // Leaves 40 on the right for the close cross, which starts 34 from the edge; at a
            // width of 380 the text gets 380 - 72 - 40 = 268.
            var textWidth = width - left - Brand.S(40);

            var mark = new PictureBox
            {
                Image = Brand.Mark,
                SizeMode = PictureBoxSizeMode.Zoom,
                Bounds = new Rectangle(Brand.S(20), Brand.S(16), Brand.S(40), Brand.S(40))
            };
            Controls.Add(mark);

            // Each line is measured to the size of its own words, so a short toast does not sit in a tall box.
            var y = Brand.S(12);
            // Kicker and title are always added, and AddLabel calls Replace on the text, so
            // neither may be null.
            y = AddLabel(kicker, new Font("Segoe UI", 8f, FontStyle.Bold), accent, left, y, textWidth);
            y = AddLabel(title, new Font("Segoe UI", 14f, FontStyle.Bold), Brand.Ink, left, y, textWidth);
            if (!string.IsNullOrEmpty(body)) y = AddLabel(body, new Font("Segoe UI", 10f), Brand.Ink, left, y + Brand.S(1), textWidth);
            if (!string.IsNullOrEmpty(footer)) y = AddLabel(footer, new Font("Segoe UI", 8.5f), Brand.Grey, left, y + Brand.S(3), textWidth);
            // Never shorter than 76, which keeps the 40-high mark placed at 16 inside the toast
            // even when the text is short.
            Size = new Size(width, Math.Max(y + Brand.S(14), Brand.S(76)));

            // The close, in its own corner so it does not run into the words.
            var close = new Label
            {
                Text = "✕",
                Font = new Font("Segoe UI", 10f),
                ForeColor = Brand.Grey,
                TextAlign = ContentAlignment.MiddleCenter,
                Bounds = new Rectangle(width - Brand.S(34), Brand.S(6), Brand.S(28), Brand.S(28)),
                Cursor = Cursors.Default
            };
            close.Click += delegate { Close(); };
            Controls.Add(close);
            close.BringToFront();

            // Clicking anywhere on the toast, except its close, opens the thing it is about.
            foreach (Control control in Controls)
            {
                if (control == close) continue;
                control.Click += delegate { Clicked(); };
                control.MouseEnter += delegate { hovering = true; };
                control.MouseLeave += delegate { hovering = false; };
            }
            Click += delegate { Clicked(); };
            MouseEnter += delegate { hovering = true; };
            MouseLeave += delegate { hovering = false; };

            // At least three seconds, so a lifeMs of zero or less still leaves time to read it.
            // This Timer ticks on the UI thread.
            life = new Timer { Interval = Math.Max(3000, lifeMs) };
            life.Tick += delegate
            {
                // The timer keeps ticking, so the toast goes on the first tick after the pointer
                // has left.
                if (hovering) return; // Let the person finish reading it before it goes.
                Close();
            };
            life.Start();
        }

        private int AddLabel(string text, Font font, Color colour, int x, int y, int width)
        {
            // Words, not characters, so long lines wrap across the toast instead of off it.
            var label = new Label
            {
                Text = text.Replace("&", "&&"), // A lone & in a Windows Forms label means an accelerator, so double it to show it as written.
                Font = font,
                ForeColor = colour,
                BackColor = Color.Transparent,
                AutoSize = false
            };
            // Measured with the same width and word breaking the label uses, so the height fits
            // the wrapped text.
            var size = TextRenderer.MeasureText(label.Text, font, new Size(width, 1000), TextFormatFlags.WordBreak);
            label.Bounds = new Rectangle(x, y, width, size.Height);
            Controls.Add(label);
            return y + size.Height;
        }

        private void Clicked()
        {
            // The action runs before the toast closes.
            if (click != null) click();
            Close();
        }

        protected override bool ShowWithoutActivation
        {
            get { return true; } // Shown, not activated, so it never takes the screen from what the person is doing.
        }

        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams parameters = base.CreateParams;
                // NOACTIVATE keeps a click from activating the toast, and TOOLWINDOW keeps it out
                // of the taskbar and Alt+Tab.
                parameters.ExStyle |= 0x8 /*TOPMOST*/ | 0x80 /*TOOLWINDOW*/ | 0x8000000 /*NOACTIVATE*/;
                parameters.ClassStyle |= 0x20000 /*DROPSHADOW*/;
                return parameters;
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            // The accent down the left edge is what says which kind of thing this is.
            using (Brush brush = new SolidBrush(accent))
            {
                e.Graphics.FillRectangle(brush, 0, 0, Brand.S(6), Height);
            }
            using (Pen pen = new Pen(Brand.Line))
            {
                // One less than the size, because a one-pixel pen drawn at Width or Height would
                // fall outside the form.
                e.Graphics.DrawRectangle(pen, 0, 0, Width - 1, Height - 1);
            }
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            // The toast leaves the list before Arrange runs, so the remaining toasts close up the
            // gap it leaves.
            life.Stop();
            life.Dispose();
            open.Remove(this);
            Arrange();
            base.OnFormClosed(e);
        }
    }
}
