/*
 * Runs as an installer custom action that sets up and tears down a Windows service, device
 * drivers, a firewall opening and a service looked up by name. On commit, the steps run in order:
 * it creates a working folder under the Windows Temp directory and records it in HKLM, registers
 * and starts the service through sc.exe, installs drivers through a library, opens port 1782, then
 * makes sure the looked-up service is present and running. On uninstall, it stops and deletes the
 * service, then removes the drivers. Every file path is built from the installer context parameter
 * "targ". ServiceUtil finds a service by its exact name, and DIFxAPI wraps the native
 * DriverPackageInstall call.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration.Install;
using System.Linq;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;
using System.Threading;
using System.Windows.Forms;
using System.Runtime.InteropServices;

using Dorrato.Util;
using Dorrato.Net;
using System.Globalization;
using System.ServiceProcess;

namespace CustomActionWin
{
    /// <summary>
    /// http://stackoverflow.com/questions/2231196/my-custom-installer-option-makes-my-application-to-hang-on-service-control-mana/4826621#4826621
    /// </summary>
    [RunInstaller(true)]
    public partial class Installer1 : Installer
    {
        #region Constructor

        public Installer1()
        {
            // Creates the components container that Dispose in the designer half releases.
            InitializeComponent();
        }
        #endregion

        /// <summary>
        /// http://stackoverflow.com/questions/2231196/my-custom-installer-option-makes-my-application-to-hang-on-service-control-mana/4826621#4826621
        /// </summary>
        /// <param name="savedState"></param>
        public override void Commit(IDictionary savedState)
        {
            // Only CreateTempFolder, RegService and the driver library can throw out of Commit,
            // and doing so skips the later steps. The firewall and Bonjour steps catch their own
            // errors.
            base.Commit(savedState);
            // The working folder and its registry value are written before RegService creates and
            // starts the service.
            CreateTempFolder();

            //registration of the service
            RegService();

            //install the driver
            DriverInstallLib.DriverInstaller.InstallDriver(GetInstallPath());

  

            //open firewall
            OpenFirewall();

            //install Bonjour service
            InstallBonjour();

        }

        private void CreateTempFolder()
        {
            // With WINDIR=C:\Windows the folder is C:\Windows\Temp\CamSource. If WINDIR is unset,
            // null concatenates as empty and the path becomes \Temp\CamSource on the current
            // drive.
            string sWinDir = System.Environment.GetEnvironmentVariable("WINDIR");
            string sTempDir = sWinDir + "\\Temp\\CamSource";
            if (!Directory.Exists(sTempDir))
            {
                Directory.CreateDirectory(sTempDir);
            }

            //HKEY_LOCAL_MACHINE\SOFTWARE\DorratoPocketService
            // WorkingDir=c:\Windows\Temp\CamSource
            RegistryKey settingKey;
            // CreateSubKey opens the key if it exists and creates it otherwise. Writing under HKLM
            // needs elevated rights.
            settingKey = Registry.LocalMachine.CreateSubKey("SOFTWARE\\DorratoPocketService");
            if (settingKey != null)
            {
                try
                {
                    // Any failure to write the value is swallowed, and the finally block closes
                    // the key handle either way.
                    settingKey.SetValue("WorkingDir", sTempDir);
                }
                catch (Exception ex) { }
                finally
                {
                    settingKey.Close();
                }
            }

        }

        private void RegCom()
        {
            // The /s switch keeps regsvr32 silent. Process.Start returns at once, so its exit code
            // is never checked. With targ C:\App the argument is /s "C:\App\CamSource.dll".
            Process.Start("regsvr32.exe",
                string.Format(CultureInfo.InvariantCulture,
                "/s \"{0}\\CamSource.dll\"", GetInstallPath()));
        }

        private void RegService()
        {
            // binPath joins the install path and the file name with a backslash, as the other
            // helpers do. sc.exe expects a space after each "option=".
            Process.Start("sc.exe",
                string.Format(CultureInfo.InvariantCulture,
                "create DorratoPocketService binPath= \"{0}\\DorratoPocketServiceWin.exe\" DisplayName= \"Dorrato Pocket Service\" start= auto", GetInstallPath()));

            // The sc.exe calls are not awaited, so these fixed two-second pauses are the only
            // thing that orders create, description and start.
            Thread.Sleep(new TimeSpan(0, 0, 2));
            Process.Start("sc.exe", "description DorratoPocketService \"Provide service to PocketCam and PocketAudio apps.\"");

            Thread.Sleep(new TimeSpan(0, 0, 2));
            // No exit code is read, so if create failed because the service already exists, this
            // still starts the existing service.
            Process.Start("sc.exe", "start DorratoPocketService");

        }


        private void InstallDriver()
        {
            // The Vista and XP checks are independent, so each matching dialog is shown modally
            // before devcon runs.
            if (VersionUtil.IsVistaSeries())
            {
                DriverFormVista driverForm = new DriverFormVista();
                driverForm.ShowDialog();
            }


            if (VersionUtil.IsXPSeries())
            {
                DriverFormXP driverForm = new DriverFormXP();
                driverForm.ShowDialog();
            }

            // On a 64-bit system devcon64.exe is paired with the 64-bit inf files, and otherwise
            // the 32-bit tool and inf files are used.
            if (VersionUtil.IsWOW64Bit())
            {
                //install the driver using the 64bit inf
                string sDevCon = String.Format(CultureInfo.InvariantCulture, "{0}\\devcon64.exe", GetInstallPath());
                string infFile = String.Format(CultureInfo.InvariantCulture, "{0}\\camsource64.inf", GetInstallPath());


                // With targ C:\App this runs C:\App\devcon64.exe install "C:\App\camsource64.inf"
                // avshws.
                Process p = Process.Start(sDevCon,
                    String.Format(CultureInfo.InvariantCulture, "install \"{0}\" {1}", infFile, "avshws"));
                // Waiting for exit keeps the two devcon installs from overlapping.
                p.WaitForExit();

                infFile = String.Format(CultureInfo.InvariantCulture, "{0}\\senaudio64.inf",
                    GetInstallPath());

                p = Process.Start(sDevCon,
                    String.Format(CultureInfo.InvariantCulture, "install \"{0}\" {1}", infFile, "*PocketAudio"));
                p.WaitForExit();
            }
            else
            {
                //install the driver using the 32bit inf
                string sDevCon = string.Format(CultureInfo.InvariantCulture, "{0}\\devcon.exe",
                    GetInstallPath());
                string infFile = string.Format(CultureInfo.InvariantCulture, "{0}\\camsource.inf",
                    GetInstallPath());


                Process p = Process.Start(sDevCon,
                    String.Format(CultureInfo.InvariantCulture, "install \"{0}\" {1}", infFile, "avshws"));
                p.WaitForExit();

                infFile = String.Format(CultureInfo.InvariantCulture, "{0}\\senaudio.inf",
                    GetInstallPath());

                p = Process.Start(sDevCon,
                    String.Format(CultureInfo.InvariantCulture, "install \"{0}\" {1}", infFile, "*PocketAudio"));
                p.WaitForExit();
            }
        }


        private void OpenFirewall()
        {
            //Port : default port: 1782 for video streaming access from cellphone and WM
            try
            {
                // The directory is passed with a trailing backslash, e.g. C:\App\, and the exe
                // name is passed separately.
                Firewall.OpenFirewallPorts(GetInstallPath() + "\\", "DorratoPocketServiceWin.exe", new int[] { 1782 });

            }
            catch (Exception ex)
            {
                // The error is shown but not rethrown, so Commit goes on to InstallBonjour.
                MessageBox.Show("Unable to configure Windows Firewall: " + ex.Message);
            }
        }

        public override void Uninstall(IDictionary savedState)
        {
            // The framework's uninstall runs first. Then the service is stopped and deleted before
            // the driver library removes the drivers.
            base.Uninstall(savedState);

            UnregService();

            DriverInstallLib.DriverInstaller.UninstallDriver(GetInstallPath());

        }

        private void UninstallDriver()
        {
            if (VersionUtil.IsWOW64Bit())
            {
                string sDevCon = String.Format(CultureInfo.InvariantCulture, "{0}\\devcon64.exe", GetInstallPath());

                string sInfPath = String.Format(CultureInfo.InvariantCulture, "{0}\\camsource64.inf", GetInstallPath());

                // The remove commands name hardware IDs rather than inf paths and are not awaited,
                // so the two removals may run at the same time.
                Process.Start(sDevCon,
                    String.Format(CultureInfo.InvariantCulture, "remove {0}", "avshws"));

                sInfPath = String.Format(CultureInfo.InvariantCulture, "{0}\\senaudio64.inf",
                    GetInstallPath());

                Process.Start(sDevCon,
                    String.Format(CultureInfo.InvariantCulture, "remove {0}", "*PocketAudio"));
            }
            else
            {
                string sDevCon = String.Format(CultureInfo.InvariantCulture, "{0}\\devcon.exe", GetInstallPath());
                string sInfPath = String.Format(CultureInfo.InvariantCulture, "{0}\\camsource.inf",
                    GetInstallPath());

                Process.Start(sDevCon,
                    String.Format(CultureInfo.InvariantCulture, "remove {0}", "avshws"));

                sInfPath = String.Format(CultureInfo.InvariantCulture, "{0}\\senaudio.inf",
                    GetInstallPath());

                Process.Start(sDevCon,
                    String.Format(CultureInfo.InvariantCulture, "remove {0}", "*PocketAudio"));
            }


        }

        private void UnregService()
        {


            // Neither sc.exe call is awaited. The two-second pause gives stop a head start before
            // delete.
            Process.Start("sc.exe", "stop DorratoPocketService");

            Thread.Sleep(new TimeSpan(0, 0, 2));

            Process.Start("sc.exe", "delete DorratoPocketService");
        }



        private void InstallBonjour()
        {
            //installation of bonjour for site searching
            ServiceController sc = ServiceUtil.GetServiceController("Bonjour Service");
            //If sc != null, we should not install Bonjour
            if (sc == null)
            {
                //install Bonjour
                BonjourDownloadBox downloadBox = new BonjourDownloadBox(GetInstallPath());
                // The dialog is modal and gets the install path, so Commit blocks until it is
                // closed.
                downloadBox.ShowDialog();
            }
            else
            {
                //try to start the Bonjour service, and wait for it at most 5 second, if it does not respond in 5 seconds
                //it does not matter
                if (sc.Status == ServiceControllerStatus.Stopped)
                {
                    try
                    {
                        sc.Start();
                        // WaitForStatus throws a timeout exception after five seconds. That
                        // exception and any start failure are both caught here.
                        sc.WaitForStatus(ServiceControllerStatus.Running, new TimeSpan(0, 0, 5));
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show("Unable to start Bonjour service.");
                    }
                }
            }
        }

        private string GetInstallPath()
        {
            // The Parameters indexer returns null when "targ" was not passed, and every joined
            // path then starts with a bare backslash, e.g. \devcon.exe.
            return Context.Parameters["targ"];
        }
    }

    /// <summary>
    /// Matches on ServiceName, not the display name. It returns null both when no service matches
    /// and when enumeration throws.
    /// </summary>
    public class ServiceUtil
    {
        /// <summary>
        /// Retrieve the service controller based on service name.
        /// </summary>
        /// <param name="serviceName"></param>
        /// <returns></returns>
        public static ServiceController GetServiceController(string serviceName)
        {
            try
            {
                ServiceController[] srvs = ServiceController.GetServices();
                for (int i = 0; i < srvs.Length; i++)
                {
                    // The == comparison is ordinal and case-sensitive, so "bonjour service" would
                    // not match "Bonjour Service".
                    if (srvs[i].ServiceName == serviceName)
                    {
                        return srvs[i];
                    }
                }
            }
            catch (Exception ex)
            {
            }
            return null;
        }
    }

    internal class DIFxAPI
    {
        /// <summary>
        /// CharSet.Auto with LPTStr marshals the strings as Unicode on NT-based Windows. The field
        /// order must match the native INSTALLERINFO layout.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        public struct INSTALLERINFO
        {
            [MarshalAs(UnmanagedType.LPTStr)]
            public string pApplicationId;
            [MarshalAs(UnmanagedType.LPTStr)]
            public string pDisplayName;
            [MarshalAs(UnmanagedType.LPTStr)]
            public string pProductName;
            [MarshalAs(UnmanagedType.LPTStr)]
            public string pMfgName;
        }

        /// <summary>
        /// InstallDriver passes 0 for flags, so none of these options are set.
        /// </summary>
        const int DRIVER_PACKAGE_REPAIR = 0x00000001;
        const int DRIVER_PACKAGE_SILENT = 0x00000002;
        const int DRIVER_PACKAGE_FORCE = 0x00000004;
        const int DRIVER_PACKAGE_ONLY_IF_DEVICE_PRESENT = 0x00000008;
        const int DRIVER_PACKAGE_LEGACY_MODE = 0x00000010;
        const int DRIVER_PACKAGE_DELETE_FILES = 0x00000020;

        /// <summary>
        /// The return value is a Win32 status code, 0 on success. pNeedReboot reports whether a
        /// restart is needed.
        /// </summary>
        [DllImport("DIFxAPI.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern int DriverPackageInstall([MarshalAs(UnmanagedType.LPTStr)] string
           DriverPackageInfPath, int Flags, IntPtr pInstallerInfo,
           out Boolean pNeedReboot);

        public int InstallDriver(string infFile,
            DIFxAPI.INSTALLERINFO installerInfo)
        {
           

            int flags = 0;

            // The buffer is sized to the marshalled layout of INSTALLERINFO; its strings and the
            // buffer are freed once the call returns or throws.
            IntPtr pDifInfo = Marshal.AllocHGlobal(Marshal.SizeOf(installerInfo));
            // fDeleteOld is false because the buffer was just allocated and holds no marshalled
            // data to free.
            Marshal.StructureToPtr(installerInfo, pDifInfo, false);
            Boolean needReboot;

            int iStatus;
            try
            {
                iStatus = DriverPackageInstall(infFile, flags, pDifInfo, out  needReboot);
            }
            finally
            {
                // DestroyStructure frees the unmanaged string copies before FreeHGlobal frees the
                // buffer, so nothing leaks even if the call throws.
                Marshal.DestroyStructure(pDifInfo, typeof(DIFxAPI.INSTALLERINFO));
                Marshal.FreeHGlobal(pDifInfo);
            }

            // Only the raw status is returned. The needReboot result is dropped.
            return iStatus;
        }

    }


}
