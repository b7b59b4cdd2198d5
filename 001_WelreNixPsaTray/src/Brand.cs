using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace WelreNix.PsaTray
{
    /// <summary>The product's names, palette, logo, feature switches and the custom brand the RMM
    /// check-in may push (name and accent colour).</summary>
    internal static class Brand
    {
        public const string Version = "1.35.96";
        // Settings' and Installer's Run values are named after this, so both must read "Telrezo".
        private const string DefaultName = "Telrezo";

        // ---- palette (the fixed colours are TrayTheme's Light values: these sit on white) ----
        public static Color Red { get { return Color.FromArgb(214, 40, 40); } }     // ModernBox's error red
        public static Color Amber { get { return Color.FromArgb(230, 140, 20); } }  // ModernBox's warning amber
        public static Color Orange { get { return TrayTheme.Accent; } }
        public static Color Green { get { return Color.FromArgb(22, 150, 80); } }
        public static Color Ink { get { return Color.FromArgb(31, 41, 64); } }
        public static Color Grey { get { return Color.FromArgb(91, 100, 128); } }
        public static Color Line { get { return Color.FromArgb(226, 229, 238); } }
        private static readonly Color DefaultPink = Color.FromArgb(226, 35, 120);
        /// <summary>The accent: the custom brand's colour when one was pushed.</summary>
        public static Color Pink { get { int a = accent; return a != 0 ? Color.FromArgb(a) : DefaultPink; } }

        // ---- custom brand and switches, replaced whole by ApplyConfig so readers on other threads see one state ----
        private static volatile string customName;
        // ARGB of the custom accent (always opaque, so never 0); 0 = none.
        private static volatile int accent;
        private static volatile Dictionary<string, bool> features = new Dictionary<string, bool>();
        private static string lastSig = "";
        // Every accent used so far, so Apply can re-colour controls painted with an older one.
        private static readonly HashSet<int> oldAccents = new HashSet<int> { DefaultPink.ToArgb() };
        private static readonly object gate = new object();

        /// <summary>Raised when the check-in changed the brand or a switch; may come off the UI thread.</summary>
        public static event Action Changed;

        public static bool Custom { get { return customName != null || accent != 0; } }
        public static string Name { get { return customName ?? DefaultName; } }
        /// <summary>The title of balloons and toasts.</summary>
        public static string NotifyName { get { return customName ?? "WelreNix " + DefaultName; } }

        /// <summary>Feature switches. "keyboard" is off unless the admin turns it on; the others are on unless turned off.</summary>
        public static bool On(string feature)
        {
            bool v;
            if (features.TryGetValue(feature ?? "", out v)) return v;
            return feature != "keyboard";
        }

        /// <summary>Takes the "brand" object of the RMM check-in reply (null = defaults):
        /// { "name": "Acme IT", "accent": "#RRGGBB", "features": { "assistant": false, "keyboard": true, ... } }.
        /// Feature names: assistant, compliance, elevation, keyboard, security_centre, team_chat, tickets, vpn,
        /// web_filter, wifi_signin, zero_trust; only real booleans count, a missing one keeps its default.</summary>
        internal static void ApplyConfig(Dictionary<string, object> brand)
        {
            string name = Json.Str(brand, "name").Trim();
            Color? col = null;
            Match m = Regex.Match(Json.Str(brand, "accent").Trim(), "^#?([0-9a-fA-F]{6})$");
            if (m.Success) col = Color.FromArgb(255, Color.FromArgb(Convert.ToInt32(m.Groups[1].Value, 16)));
            Dictionary<string, bool> f = new Dictionary<string, bool>();
            Dictionary<string, object> fs = Json.Obj(brand, "features");
            if (fs != null) foreach (KeyValuePair<string, object> kv in fs) if (kv.Value is bool) f[kv.Key] = (bool)kv.Value;

            List<string> keys = new List<string>(f.Keys);
            keys.Sort(StringComparer.Ordinal);
            string sig = name + "|" + (col.HasValue ? col.Value.ToArgb().ToString() : "");
            foreach (string k in keys) sig += "|" + k + "=" + f[k];
            lock (gate)
            {
                if (sig == lastSig) return;
                lastSig = sig;
                // The switches first: Custom turning true is what readers wait on.
                features = f;
                customName = name == "" ? null : name;
                accent = col.HasValue ? col.Value.ToArgb() : 0;
                if (col.HasValue) lock (oldAccents) oldAccents.Add(col.Value.ToArgb());
            }
            Action h = Changed;
            if (h != null) { try { h(); } catch { } }
        }

        // ---- names ----
        private static readonly Regex BuiltIn = new Regex(@"\b(Telrezo|Kestrel|WelreNix|TordaRio)\b");

        /// <summary>Rewrites the built-in product names to the custom brand's name ("TordaRio", the drive,
        /// to "name Drive"); the text as given when there is no custom name. Safe to run twice: Apply
        /// re-runs it on open windows every 1.5 s, and a brand name may contain a built-in one.</summary>
        public static string Fix(string text)
        {
            string name = customName;
            if (name == null || string.IsNullOrEmpty(text)) return text;
            return BuiltIn.Replace(text, delegate(Match m)
            {
                string to = m.Value == "TordaRio" ? name + " Drive" : name;
                // A match inside an earlier replacement stays as it is.
                for (int i = text.IndexOf(to, StringComparison.Ordinal); i >= 0 && i <= m.Index; i = text.IndexOf(to, i + 1, StringComparison.Ordinal))
                    if (m.Index < i + to.Length) return m.Value;
                return to;
            });
        }

        /// <summary>Re-skins an open form with the custom brand: texts through Fix, old accents to the new one.</summary>
        public static void Apply(Form form)
        {
            if (form == null || form.IsDisposed) return;
            ApplyTo(form);
        }

        private static void ApplyTo(Control c)
        {
            // What the user types is left alone.
            if (!(c is TextBoxBase || c is ComboBox || c is ListBox || c is WebBrowser || c is NumericUpDown))
            {
                string t = Fix(c.Text);
                if (t != c.Text) c.Text = t;
            }
            if (IsOldAccent(c.BackColor)) c.BackColor = Pink;
            if (IsOldAccent(c.ForeColor)) c.ForeColor = Pink;
            foreach (Control child in c.Controls) ApplyTo(child);
        }

        /// <summary>The same for menu items, submenus included.</summary>
        public static void ApplyItems(ToolStripItemCollection items)
        {
            if (items == null) return;
            foreach (ToolStripItem i in items)
            {
                string t = Fix(i.Text);
                if (t != i.Text) i.Text = t;
                if (IsOldAccent(i.ForeColor)) i.ForeColor = Pink;
                ToolStripDropDownItem dd = i as ToolStripDropDownItem;
                if (dd != null && dd.HasDropDownItems) ApplyItems(dd.DropDownItems);
            }
        }

        private static bool IsOldAccent(Color c)
        {
            if (c.IsEmpty || c.ToArgb() == Pink.ToArgb()) return false;
            lock (oldAccents) return oldAccents.Contains(c.ToArgb());
        }

        // ---- scale ----
        private static float dpi;

        /// <summary>96-DPI design pixels to this screen's pixels (forms set AutoScaleMode.None).</summary>
        public static int S(int px)
        {
            if (dpi <= 0)
            {
                float d = 96f;
                try { using (Graphics g = Graphics.FromHwnd(IntPtr.Zero)) d = g.DpiX; } catch { }
                dpi = d > 0 ? d : 96f;
            }
            return (int)Math.Round(px * dpi / 96f);
        }

        // ---- logo: a rounded square in the accent with the name's initial, drawn in code ----
        private static Image mark;
        private static int markArgb;
        private static string markName;

        /// <summary>The logo mark, shared (callers do not dispose it); redrawn when the brand changes.</summary>
        public static Image Mark
        {
            get
            {
                lock (gate)
                {
                    if (mark == null || markArgb != Pink.ToArgb() || markName != Name)
                    {
                        // The old image is left to the collector: an open PictureBox may still show it.
                        mark = Draw(128);
                        markArgb = Pink.ToArgb();
                        markName = Name;
                    }
                    return mark;
                }
            }
        }

        private static Bitmap Draw(int size)
        {
            Bitmap b = new Bitmap(size, size, PixelFormat.Format32bppArgb);
            using (Graphics g = Graphics.FromImage(b))
            using (GraphicsPath p = new GraphicsPath())
            using (SolidBrush fill = new SolidBrush(Pink))
            {
                g.SmoothingMode = SmoothingMode.AntiAlias;
                g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
                int r = Math.Max(2, size / 4), e = size - 1;
                p.AddArc(0, 0, r, r, 180, 90); p.AddArc(e - r, 0, r, r, 270, 90);
                p.AddArc(e - r, e - r, r, r, 0, 90); p.AddArc(0, e - r, r, r, 90, 90);
                p.CloseFigure();
                g.FillPath(fill, p);
                using (Font f = new Font("Segoe UI", size * 0.52f, FontStyle.Bold, GraphicsUnit.Pixel))
                using (StringFormat sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
                    g.DrawString(Name.Substring(0, 1).ToUpperInvariant(), f, Brushes.White, new RectangleF(0, 0, size, size), sf);
            }
            return b;
        }

        /// <summary>The logo as PNG bytes.</summary>
        public static byte[] LogoPng()
        {
            using (Bitmap b = Draw(256))
            using (MemoryStream ms = new MemoryStream())
            {
                b.Save(ms, ImageFormat.Png);
                return ms.ToArray();
            }
        }

        /// <summary>A new icon of that size, owned by the caller. Built as an in-memory 32-bit .ico, so the
        /// Icon owns its handle (Icon.FromHandle would leave one to DestroyIcon).</summary>
        public static Icon AppIcon(Size size)
        {
            int w = Math.Max(1, Math.Min(256, size.Width)), h = Math.Max(1, Math.Min(256, size.Height));
            using (Bitmap b = Draw(Math.Max(w, h)))
            using (Bitmap s = new Bitmap(b, w, h))
            using (MemoryStream ms = new MemoryStream())
            using (BinaryWriter o = new BinaryWriter(ms))
            {
                int maskRow = (w + 31) / 32 * 4, data = 40 + w * h * 4 + maskRow * h;
                // ICONDIR, one ICONDIRENTRY, then BITMAPINFOHEADER (height doubled for the AND mask).
                o.Write((short)0); o.Write((short)1); o.Write((short)1);
                o.Write((byte)(w & 255)); o.Write((byte)(h & 255)); o.Write((short)0); o.Write((short)1); o.Write((short)32);
                o.Write(data); o.Write(22);
                o.Write(40); o.Write(w); o.Write(h * 2); o.Write((short)1); o.Write((short)32);
                o.Write(0); o.Write(w * h * 4 + maskRow * h); o.Write(0); o.Write(0); o.Write(0); o.Write(0);
                // Rows bottom-up, BGRA; the alpha channel carries the shape, so the AND mask stays clear.
                for (int y = h - 1; y >= 0; y--)
                    for (int x = 0; x < w; x++) o.Write(s.GetPixel(x, y).ToArgb());
                o.Write(new byte[maskRow * h]);
                o.Flush();
                ms.Position = 0;
                return new Icon(ms, w, h);
            }
        }
    }

    /// <summary>The tray's message box: the themed ModernBox.</summary>
    internal static class BrandBox
    {
        public static DialogResult Show(string text, string caption)
        { return ModernBox.Show(null, text, caption, MessageBoxButtons.OK, MessageBoxIcon.None, MessageBoxDefaultButton.Button1); }
        public static DialogResult Show(string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon)
        { return ModernBox.Show(null, text, caption, buttons, icon, MessageBoxDefaultButton.Button1); }
        public static DialogResult Show(IWin32Window owner, string text, string caption)
        { return ModernBox.Show(owner, text, caption, MessageBoxButtons.OK, MessageBoxIcon.None, MessageBoxDefaultButton.Button1); }
        public static DialogResult Show(IWin32Window owner, string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon)
        { return ModernBox.Show(owner, text, caption, buttons, icon, MessageBoxDefaultButton.Button1); }
    }

    /// <summary>Shared look of the tray's dialogs.</summary>
    internal static class ModernUi
    {
        /// <summary>Called by Main once it has made the process DPI-aware and before any dialog opens:
        /// fixes the scale every dialog lays itself out with from then on.</summary>
        public static void Start()
        {
            Brand.S(1);
        }

        /// <summary>A flat button with rounded corners; its text is white on a coloured face.</summary>
        public static void RoundButton(Button b)
        {
            if (b == null) return;
            b.FlatStyle = FlatStyle.Flat;
            b.FlatAppearance.BorderSize = 0;
            b.Cursor = Cursors.Hand;
            if (b.BackColor != TrayTheme.Surface2) b.ForeColor = Color.White;
            else b.ForeColor = TrayTheme.Ink;
            EventHandler shape = delegate
            {
                try
                {
                    int r = Brand.S(8);
                    using (GraphicsPath p = new GraphicsPath())
                    {
                        p.AddArc(0, 0, r, r, 180, 90); p.AddArc(b.Width - r, 0, r, r, 270, 90);
                        p.AddArc(b.Width - r, b.Height - r, r, r, 0, 90); p.AddArc(0, b.Height - r, r, r, 90, 90);
                        p.CloseFigure();
                        Region old = b.Region;
                        b.Region = new Region(p);
                        if (old != null) old.Dispose();
                    }
                }
                catch { }
            };
            b.SizeChanged += shape;
            shape(b, EventArgs.Empty);
        }
    }
}
