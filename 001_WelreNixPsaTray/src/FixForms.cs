using System.Windows.Forms;
namespace WelreNix.PsaTray
{
    internal sealed class NetworkOptimiseForm : Form { }
    internal sealed class BatterySaverForm : Form { }
    internal sealed class WinAppCatalogForm : Form { }
    internal sealed class AppUpdatesForm : Form { }
    internal sealed class WinReachForm : Form { }
}
