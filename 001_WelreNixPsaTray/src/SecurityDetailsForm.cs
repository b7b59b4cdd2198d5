using System.Windows.Forms;
namespace WelreNix.PsaTray
{
    internal sealed class SecurityDetailsForm : Form { }
}
