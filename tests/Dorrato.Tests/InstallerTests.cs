using System;
using System.Collections;
using System.Collections.Generic;
using System.Configuration.Install;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using CustomActionWin;
using Dorrato.Util;
using Microsoft.Win32;
using Xunit;

namespace Dorrato.Tests
{
    // Commit, uninstall and the drivers through Installer1 as its host drives it, run among the
    // stand-ins: sc.exe and netsh.exe on PATH, devcon in the install folder, each keeping what it
    // was told in STUB_STATE.
    public class InstallerTests
    {
        private static readonly string tools = Path.Combine(Environment.GetEnvironmentVariable("STUB_DIR"), "tools");
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own install folder and
        /// state folder.
        /// </summary>
        private readonly string targ = NewFolder();
        private readonly string state = NewFolder();

        public InstallerTests()
        {
            Environment.SetEnvironmentVariable("STUB_STATE", state);
            // Both devcon builds go into targ, so the test does not depend on which one the
            // installer picks.
            CopyTool("devcon.exe", targ);
            CopyTool("devcon64.exe", targ);
        }

        [Fact]
        public void CommitSetsUpServiceDriversFirewallAndBonjour()
        {
            List<Form> shown = WhileModal(Commit, form => form.AcceptButton.PerformClick());
            Assert.IsType<BonjourDownloadBox>(Assert.Single(shown));

            string workDir = (string)Registry.LocalMachine.OpenSubKey("SOFTWARE\\DorratoPocketService").GetValue("WorkingDir");
            Assert.Equal(Environment.GetEnvironmentVariable("WINDIR") + "\\Temp\\CamSource", workDir);
            Assert.True(Directory.Exists(workDir));

            // The service start, the driver installs and the Bonjour setup are polled with
            // WaitFor, because their records may be written after Commit returns.
            WaitFor(() => State("services/DorratoPocketService/state") == "RUNNING");
            Assert.Equal(targ + "\\DorratoPocketServiceWin.exe", State("services/DorratoPocketService/binPath"));
            Assert.Equal("Provide service to PocketCam and PocketAudio apps.", State("services/DorratoPocketService/description"));
            WaitFor(() => Devices().Length == 2);
            // Devices() sorts lines ordinally, so '*PocketAudio' (0x2A) comes before 'avshws'
            // (0x61) whatever order devcon ran in. Each line is a hardware id, a tab, then an inf
            // path.
            Assert.Equal(new[] { "*PocketAudio\t" + targ + "\\senaudio.inf", "avshws\t" + targ + "\\camsource.inf" }, Devices());
            // The firewall record holds the rule text that netsh was given, so both the program
            // path and port 1782 must appear in it.
            Assert.Contains(targ + "\\DorratoPocketServiceWin.exe", State("firewall"));
            Assert.Contains("port=1782", State("firewall"));

            Assert.True(File.Exists(Path.Combine(targ, "BonjourPSSetup.exe")));
            WaitFor(() => State("bonjour") == "installed");
        }

        [Fact]
        public void CommitShowsAFirewallFailureAndStillFinishes()
        {
            // netsh is hidden by putting a folder that holds only sc.exe in place of the tools
            // folder on PATH. The service can still be set up, but the firewall step fails.
            string path = Environment.GetEnvironmentVariable("PATH");
            string scOnly = NewFolder();
            CopyTool("sc.exe", scOnly);
            Environment.SetEnvironmentVariable("PATH", path.Replace(tools, scOnly));
            List<Form> shown;
            try
            {
                // Each form is closed rather than accepted. The first is the error message box and
                // the second is the Bonjour box, which shows that the installer carries on past
                // the failure.
                shown = WhileModal(Commit, form => form.Close());
            }
            finally
            {
                // Restored in finally, so a failing assertion inside the try does not leave netsh
                // missing for later tests.
                Environment.SetEnvironmentVariable("PATH", path);
            }
            Assert.Equal(2, shown.Count);
            // Compared by type name, because this test does not reference the message box's form
            // class.
            Assert.Equal("MessageBoxForm", shown[0].GetType().Name);
            Assert.IsType<BonjourDownloadBox>(shown[1]);
            // State gives null for a file that was never written, so netsh never ran.
            Assert.Null(State("firewall"));
        }

        [Fact]
        public void UninstallRemovesServiceAndDrivers()
        {
            Process.Start("sc.exe", "create DorratoPocketService binPath= x start= auto").WaitForExit();
            Process.Start(Path.Combine(targ, "devcon.exe"), "install a.inf avshws").WaitForExit();
            Process.Start(Path.Combine(targ, "devcon.exe"), "install b.inf *PocketAudio").WaitForExit();

            Installer1 installer = NewInstaller();
            installer.Uninstall(new Hashtable());
            // Removal is polled. Success means an empty devices record and no folder left for the
            // service under the services state.
            WaitFor(() => Devices().Length == 0);
            Assert.False(Directory.Exists(Path.Combine(state, "services", "DorratoPocketService")));
        }

        [Fact]
        public void DriverDialogsOpenAndOkClosesThem()
        {
            foreach (Form form in new Form[] { new DriverFormVista(), new DriverFormXP() })
            {
                // The assertion runs inside run. The dialog's modal loop lets the timer click OK,
                // so ShowDialog must return OK.
                WhileModal(() => Assert.Equal(DialogResult.OK, form.ShowDialog()), f => f.AcceptButton.PerformClick());
            }
        }

        private Installer1 NewInstaller()
        {
            Installer1 installer = new Installer1();
            // Context must be set before Install or Uninstall. The targ parameter gives the
            // installer its install folder, which the commit test expects to find in the service's
            // binPath.
            installer.Context = new InstallContext();
            installer.Context.Parameters["targ"] = targ;
            return installer;
        }

        private void Commit()
        {
            Installer1 installer = NewInstaller();
            Hashtable savedState = new Hashtable();
            // Install runs before Commit, and both share one saved-state table, as an installer
            // host does it.
            installer.Install(savedState);
            installer.Commit(savedState);
        }

        /// <summary>
        /// Runs run while a WinForms timer answers each form that opens, once; returns them in order.
        /// </summary>
        private static List<Form> WhileModal(Action run, Action<Form> answer)
        {
            List<Form> answered = new List<Form>();
            // A WinForms timer ticks only while a message loop runs; here that is the modal loop
            // of a dialog opened inside run. Forms are checked every 300 ms. The timer is disposed
            // once run returns, so forms opened after that go unanswered.
            using (System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer())
            {
                timer.Interval = 300;
                timer.Tick += (s, e) =>
                {
                    // ToList takes a snapshot of OpenForms before any answer, because closing a
                    // form changes that collection. The answered list keeps each form from being
                    // handled twice.
                    foreach (Form form in Application.OpenForms.Cast<Form>().Where(f => f.Visible && !answered.Contains(f)).ToList())
                    {
                        answered.Add(form);
                        answer(form);
                    }
                };
                timer.Start();
                run();
            }
            return answered;
        }

        private string State(string name)
        {
            string file = Path.Combine(state, name);
            return File.Exists(file) ? File.ReadAllText(file).Trim() : null;
        }

        private string[] Devices()
        {
            return (State("devices") ?? "").Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries).OrderBy(l => l, StringComparer.Ordinal).ToArray();
        }

        private static void WaitFor(Func<bool> condition)
        {
            // Polls up to 100 times at 100 ms, about ten seconds, then asserts once more, so a
            // timeout fails the test.
            for (int i = 0; i < 100 && !condition(); i++)
            {
                Thread.Sleep(100);
            }
            Assert.True(condition());
        }

        private static void CopyTool(string name, string folder)
        {
            // Copies with the external cp command, with each path quoted for spaces. It waits for
            // cp to exit so the file exists before the test uses it.
            Process.Start("cp", "\"" + Path.Combine(tools, name) + "\" \"" + folder + "\"").WaitForExit();
        }

        private static string NewFolder()
        {
            // A GUID name gives a new, empty folder under the temp path; FullName is its absolute
            // path.
            return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
        }
    }
}
