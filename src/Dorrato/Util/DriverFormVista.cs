using System.Windows.Forms;

namespace Dorrato.Util
{
    /// <summary>
    /// Shown before the drivers are installed on Windows Vista and later: tells which answer to the Windows
    /// prompt that follows installs them. Its OK button closes it.
    /// </summary>
    public partial class DriverFormVista : Form
    {
        public DriverFormVista()
        {
            InitializeComponent();
        }
    }
}
