using System.Windows.Forms;

namespace WelreNix.PsaTray
{
    internal sealed partial class TrayApp
    {
        /// <summary>A balloon from the tray icon. Workers call it too, so it is passed to the UI thread,
        /// which owns the icon.</summary>
        private void Balloon(string text, ToolTipIcon tip)
        {
            try
            {
                if (ui.InvokeRequired) { ui.BeginInvoke((MethodInvoker)delegate { Balloon(text, tip); }); return; }
                // Set through the properties, which the four-argument ShowBalloonTip leaves as they were,
                // so the icon also tells what it last showed.
                icon.BalloonTipTitle = Brand.NotifyName;
                icon.BalloonTipText = text;
                icon.BalloonTipIcon = tip;
                icon.ShowBalloonTip(6000);
            }
            catch { }   // BeginInvoke throws once the tray has closed; the note is then dropped.
        }

        /// <summary>A Yes/No question; true only for Yes.</summary>
        private bool Confirm(string text)
        {
            return BrandBox.Show(text, Brand.Name, MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes;
        }
    }
}
