using System;
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Windows.Forms;

namespace CustomActionWin
{
    /// <summary>
    /// Shown when the Bonjour Service is missing: Download fetches Bonjour's installer into the
    /// install folder and starts it; Cancel closes the box.
    /// </summary>
    public partial class BonjourDownloadBox : Form
    {
        private const string DEF_BONJOUR_URL = "http://support.apple.com/downloads/DL999/en_US/BonjourPSSetup.exe";

        private string installPath;

        public BonjourDownloadBox(string installPath)
        {
            InitializeComponent();
            this.installPath = installPath;
        }

        private void downloadButton_Click(object sender, EventArgs e)
        {
            string setupPath = String.Format(CultureInfo.InvariantCulture, "{0}\\BonjourPSSetup.exe", installPath);
            try
            {
                using (WebClient wc = new WebClient())
                {
                    wc.DownloadFile(DEF_BONJOUR_URL, setupPath);
                }
                Process.Start(setupPath);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Unable to install Bonjour: " + ex.Message);
            }
            Close();
        }
    }
}
