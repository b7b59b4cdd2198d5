using System;
using System.Drawing;
using System.Windows.Forms;
using Microsoft.Win32;

namespace WelreNix.PsaTray
{
    /// <summary>Tray colours for the Light / Dark / Cyberpunk themes. The
    /// choice is stored in the HKCU\Software\WelreNix\Telrezo\Theme
    /// value; Cyberpunk is the default.</summary>
    internal static class TrayTheme
    {
        /// <summary>
        /// The numbers are not stored; the registry holds the lowercase name.
        /// </summary>
        internal enum Mode { Light = 0, Dark = 1, Cyberpunk = 2 }

        private const string RegPath = "Software\\WelreNix\\Telrezo";
        private const string RegName = "Theme";

        /// <summary>Raised after the theme has been set, so themed surfaces
        /// can re-skin within the same session.</summary>
        public static event Action Changed;

        /// <summary>
        /// Nothing is cached. Every read opens the key, so a palette getter that tests Current
        /// twice reads the registry twice, and changes show at once.
        /// </summary>
        public static Mode Current
        {
            get
            {
                try
                {
                    using (RegistryKey k = Registry.CurrentUser.OpenSubKey(RegPath, false))
                    {
                        // A missing key, a non-string value, unknown text or a read error all give
                        // Cyberpunk. Matching ignores case.
                        string v = k == null ? null : k.GetValue(RegName) as string;
                        if (string.Equals(v, "light", StringComparison.OrdinalIgnoreCase)) return Mode.Light;
                        if (string.Equals(v, "dark", StringComparison.OrdinalIgnoreCase))  return Mode.Dark;
                        if (string.Equals(v, "cyberpunk", StringComparison.OrdinalIgnoreCase)) return Mode.Cyberpunk;
                    }
                }
                catch { }
                return Mode.Cyberpunk;
            }
            set
            {
                try
                {
                    // Stores the lowercase enum name, which the getter reads back, e.g. "dark" for
                    // Mode.Dark.
                    using (RegistryKey k = Registry.CurrentUser.CreateSubKey(RegPath))
                        if (k != null) k.SetValue(RegName, value.ToString().ToLowerInvariant());
                }
                catch { }
                // Changed fires after the write attempt whether or not it succeeded. The local
                // copy keeps an unsubscribe between check and call from leaving a null, and
                // subscriber exceptions are swallowed.
                Action handler = Changed;
                if (handler != null) { try { handler(); } catch { } }
            }
        }

        /// <summary>
        /// Dark and Cyberpunk both count as dark.
        /// </summary>
        public static bool IsDark    { get { return Current != Mode.Light; } }
        public static bool IsCyber   { get { return Current == Mode.Cyberpunk; } }
        /// <summary>
        /// Goes Light, Dark, Cyberpunk, then back to Light. Each step persists and raises Changed.
        /// </summary>
        public static void Cycle()   { switch (Current) { case Mode.Light: Current = Mode.Dark; break; case Mode.Dark: Current = Mode.Cyberpunk; break; default: Current = Mode.Light; break; } }
        /// <summary>Tray theme-picker glyph: sun for Light, moon for Dark,
        /// sparkle for Cyberpunk.</summary>
        public static string MoonGlyph() { switch (Current) { case Mode.Light: return "☼"; case Mode.Dark: return "☾"; default: return "✦"; } }

        // ---- palette ----------------------------------
        public static Color Bg       { get { return Current == Mode.Light ? Color.FromArgb(246, 247, 251) : (Current == Mode.Cyberpunk ? Color.FromArgb(10, 15, 27) : Color.FromArgb(16, 21, 32)); } }
        public static Color Surface  { get { return Current == Mode.Light ? Color.White : (Current == Mode.Cyberpunk ? Color.FromArgb(18, 26, 43) : Color.FromArgb(27, 33, 48)); } }
        public static Color Surface2 { get { return Current == Mode.Light ? Color.FromArgb(241, 244, 248) : (Current == Mode.Cyberpunk ? Color.FromArgb(26, 36, 57) : Color.FromArgb(34, 42, 59)); } }
        /// <summary>
        /// Ink and Sub have one value shared by Dark and Cyberpunk.
        /// </summary>
        public static Color Ink      { get { return Current == Mode.Light ? Color.FromArgb(31, 41, 64) : Color.FromArgb(230, 234, 240); } }
        public static Color Sub      { get { return Current == Mode.Light ? Color.FromArgb(91, 100, 128) : Color.FromArgb(159, 171, 194); } }
        public static Color Line     { get { return Current == Mode.Light ? Color.FromArgb(226, 229, 238) : (Current == Mode.Cyberpunk ? Color.FromArgb(39, 54, 81) : Color.FromArgb(49, 60, 80)); } }
        public static Color Accent   { get { return Color.FromArgb(241, 90, 34); } } // Quasavel orange
        public static Color Cyan     { get { return Color.FromArgb(47, 243, 255); } } // Cyberpunk cyan
        /// <summary>Accent FG on flat surfaces — dark orange on Light, cyan on
        /// Cyberpunk, lighter orange on Dark.</summary>
        public static Color AccentText { get { return IsCyber ? Cyan : (Current == Mode.Light ? Color.FromArgb(199, 70, 15) : Color.FromArgb(255, 155, 107)); } }
        /// <summary>Context-menu selected-item fill: Light #FDECE3, Dark
        /// #2B3446, Cyberpunk #1A2A3A.</summary>
        public static Color MenuHover  { get { return Current == Mode.Light ? Color.FromArgb(253, 236, 227) : (IsCyber ? Color.FromArgb(26, 42, 58) : Color.FromArgb(43, 52, 70)); } }
        /// <summary>Disabled menu-item text: Light #8A93A8, Dark #C6D0E2,
        /// Cyberpunk #C6D0E2.</summary>
        public static Color MenuDisabled { get { return Current == Mode.Light ? Color.FromArgb(138, 147, 168) : Color.FromArgb(198, 208, 226); } }

        /// <summary>Recursively skins a form + its children.</summary>
        public static void Apply(Control root)
        {
            // Only a Form root gets Bg. The root is otherwise left alone; only its descendants are
            // themed.
            if (root == null) return;
            try
            {
                if (root is Form) root.BackColor = Bg;
                ApplyTo(root);
            }
            catch { }
        }

        private static void ApplyTo(Control c)
        {
            foreach (Control child in c.Controls)
            {
                // A control that fails to theme is skipped, but its children are still visited.
                try { ThemeOne(child); } catch { }
                if (child.HasChildren) ApplyTo(child);
            }
        }

        private static void ThemeOne(Control child)
        {
            if (child is Button)
            {
                Button b = (Button)child;
                if (b.BackColor == Color.Empty || b.BackColor == SystemColors.Control || b.BackColor == Color.White)
                {
                    // Defaults → readable themed secondary. Buttons with an
                    // explicit BackColor are preserved.
                    b.FlatStyle = FlatStyle.Flat;
                    b.FlatAppearance.BorderColor = Line;
                    b.BackColor = Surface2;
                    b.ForeColor = Ink;
                }
            }
            else if (child is TextBoxBase || child is ComboBox || child is ListBox)
            {
                // TextBoxBase covers TextBox, RichTextBox and MaskedTextBox.
                child.BackColor = Surface2;
                child.ForeColor = Ink;
            }
            else if (child is LinkLabel)
            {
                // LinkLabel derives from Label, so this branch must come before the Label one or
                // link colours would never be set.
                LinkLabel ll = (LinkLabel)child;
                ll.LinkColor = AccentText;
                ll.ActiveLinkColor = AccentText;
                ll.BackColor = Color.Transparent;
            }
            else if (child is Label)
            {
                child.BackColor = Color.Transparent; // inherit the themed surface
                child.ForeColor = Ink;
            }
            else if (child is Panel || child is TableLayoutPanel || child is FlowLayoutPanel || child is GroupBox)
            {
                // Only a pure white panel becomes Surface; other explicit colours are kept.
                if (child.BackColor == Color.White) child.BackColor = Surface;
            }
        }

        /// <summary>Skins a ContextMenuStrip/MenuStrip via a custom professional
        /// renderer. Light keeps the native look.</summary>
        public static void StyleMenu(ToolStrip menu)
        {
            if (menu == null) return;
            try
            {
                // Setting the manager render mode also drops a ThemedMenuRenderer left from
                // earlier dark styling.
                if (Current == Mode.Light)
                {
                    menu.RenderMode = ToolStripRenderMode.ManagerRenderMode;
                    menu.BackColor = SystemColors.Control;
                    menu.ForeColor = SystemColors.ControlText;
                }
                else
                {
                    // The renderer reads the palette while painting, but moving between Light and
                    // the other themes needs StyleMenu called again.
                    menu.Renderer = new ThemedMenuRenderer();
                    menu.BackColor = Surface;
                    menu.ForeColor = Ink;
                }
            }
            catch { }
        }

        /// <summary>A "Theme" menu holding the three themes with one-click
        /// switching and a check mark on the active mode. Switching fires
        /// <see cref="Changed"/> and then calls <paramref name="onChanged"/>
        /// so the caller can repaint its own tray menu.</summary>
        public static ToolStripMenuItem ThemeMenuItem(Action onChanged)
        {
            // RegName doubles as the menu text "Theme".
            var themeItem = new ToolStripMenuItem(RegName);
            foreach (Mode m in new Mode[] { Mode.Light, Mode.Dark, Mode.Cyberpunk })
            {
                // Each click handler captures its own copy of the mode.
                Mode mode = m;
                var mi = new ToolStripMenuItem(Label(mode));
                // Check marks are set from Current only when the menu is built.
                mi.Checked = (Current == mode);
                mi.Click += delegate(object s, EventArgs e)
                {
                    Current = mode;          // persists + raises Changed
                    if (onChanged != null) onChanged();
                };
                themeItem.DropDownItems.Add(mi);
            }
            return themeItem;
        }

        private static string Label(Mode m)
        {
            // Any value but Light or Dark is labelled Cyberpunk, matching the getter's fallback.
            switch (m) { case Mode.Light: return "Light"; case Mode.Dark: return "Dark"; default: return "Cyberpunk"; }
        }

        /// <summary>Professional renderer that draws the dropdown + item text in
        /// the resolved theme's palette.</summary>
        private sealed class ThemedMenuRenderer : ToolStripProfessionalRenderer
        {
            public ThemedMenuRenderer() : base(new ThemedColors()) { }
            protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e)
            {
                // Disabled text is drawn directly in MenuDisabled, bypassing the base renderer's
                // disabled colour.
                if (!e.Item.Enabled)
                    TextRenderer.DrawText(e.Graphics, e.Text, e.TextFont, e.TextRectangle,
                        TrayTheme.MenuDisabled, e.TextFormat);
                else
                {
                    e.TextColor = TrayTheme.Ink;
                    base.OnRenderItemText(e);
                }
            }
            protected override void OnRenderArrow(ToolStripArrowRenderEventArgs e)
            {
                // Submenu arrows use the theme ink instead of the renderer's default colour.
                e.ArrowColor = TrayTheme.Ink;
                base.OnRenderArrow(e);
            }
        }

        private sealed class ThemedColors : ProfessionalColorTable
        {
            /// <summary>
            /// The overrides are getters, so colours follow the current theme on every paint. Equal
            /// begin, middle and end colours give flat fills.
            /// </summary>
            public ThemedColors() { UseSystemColors = false; }
            public override Color ToolStripDropDownBackground { get { return TrayTheme.Surface; } }
            public override Color ImageMarginGradientBegin    { get { return TrayTheme.Surface; } }
            public override Color ImageMarginGradientMiddle   { get { return TrayTheme.Surface; } }
            public override Color ImageMarginGradientEnd      { get { return TrayTheme.Surface; } }
            public override Color MenuBorder                  { get { return TrayTheme.Line; } }
            // Cyberpunk uses a cyan glow border, every other theme the plain line.
            public override Color MenuItemBorder              { get { return TrayTheme.IsCyber ? TrayTheme.Cyan : TrayTheme.Line; } }
            public override Color MenuItemSelected            { get { return TrayTheme.MenuHover; } }
            public override Color MenuItemSelectedGradientBegin { get { return TrayTheme.MenuHover; } }
            public override Color MenuItemSelectedGradientEnd   { get { return TrayTheme.MenuHover; } }
            public override Color MenuItemPressedGradientBegin  { get { return TrayTheme.Surface2; } }
            public override Color MenuItemPressedGradientEnd    { get { return TrayTheme.Surface2; } }
            public override Color SeparatorDark               { get { return TrayTheme.Line; } }
            public override Color SeparatorLight              { get { return TrayTheme.Line; } }
            public override Color ToolStripBorder             { get { return TrayTheme.Line; } }
        }
    }
}
