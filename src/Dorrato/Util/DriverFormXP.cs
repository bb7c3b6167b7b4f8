using System.Windows.Forms;

namespace Dorrato.Util
{
    /// <summary>
    /// Shown before the drivers are installed on Windows XP: tells which answer to the Windows
    /// prompt that follows installs them. Its OK button closes it.
    /// </summary>
    public partial class DriverFormXP : Form
    {
        public DriverFormXP()
        {
            InitializeComponent();
        }
    }
}
