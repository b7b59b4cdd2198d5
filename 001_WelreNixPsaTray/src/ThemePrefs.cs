using System;

namespace WelreNix.PsaTray
{
    /// <summary>
    /// Single source of truth for the PSA's OWN theme (light vs dark).
    /// </summary>
    static class ThemePrefs
    {
        static ThemePrefs()
        {
            // Pass every theme change on, so open alerts, bars and windows can follow it.
            TrayTheme.Changed += delegate {
                // Reading the handler into a local first means a subscriber leaving between the
                // check and the call cannot null it.
                var h = Changed;
                // Each listener is called in its own try, so one that throws is swallowed and
                // cannot break TrayTheme's own change event or the other listeners.
                if (h != null) foreach (Action a in h.GetInvocationList()) { try { a(); } catch { } }
            };
        }

        /// <summary>Raised whenever the theme changes, from any caller.</summary>
        public static event Action Changed;

        public static bool Dark
        {
            // The theme is always read from TrayTheme. Nothing is stored here.
            get { return TrayTheme.IsDark; }
        }

        public static void Set(bool dark)
        {
            // Only switch to dark when it isn't dark already.
            if (dark)
            {
                if (!TrayTheme.IsDark) TrayTheme.Current = TrayTheme.Mode.Dark;
            }
            else
            {
                // Light is assigned even when it is already light.
                TrayTheme.Current = TrayTheme.Mode.Light;
            }
        }
    }
}
