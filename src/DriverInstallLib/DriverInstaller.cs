/*
 * Installs or removes two device drivers by launching the devcon tool from the install directory.
 * The 64-bit or 32-bit tool and INF files are chosen by VersionUtil.IsWOW64Bit, and InstallDriver
 * first shows modal forms chosen by the other VersionUtil checks. Each tool run is started with
 * Process.Start and not awaited, so both runs may still be working when a method returns and their
 * exit codes are never checked.
 */
using System;

using Dorrato.Util;

namespace DriverInstallLib
{
    public class DriverInstaller
    {
        /// <summary>
        /// Each form blocks until closed before any tool starts; the two OS checks are separate
        /// ifs, so if both returned true both forms would show in turn.
        /// </summary>
        public static void InstallDriver(String installDirPath)
        {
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

            // Paths are the directory joined with a backslash: for installDirPath D the tool is
            // D\devcon64.exe and the first command line is install "D\camsource64.inf" avshws.
            if (VersionUtil.IsWOW64Bit())
            {
                String devconPath = String.Format(System.Globalization.CultureInfo.InvariantCulture,"{0}\\devcon64.exe", installDirPath);

                String driverPath = String.Format(System.Globalization.CultureInfo.InvariantCulture,"{0}\\camsource64.inf", installDirPath);
                System.Diagnostics.Process.Start(devconPath, String.Format(System.Globalization.CultureInfo.InvariantCulture,"install \"{0}\" {1}", driverPath, "avshws"));

                driverPath = String.Format(System.Globalization.CultureInfo.InvariantCulture,"{0}\\senaudio64.inf", installDirPath);
                // The second run pairs the audio INF with the hardware ID *PocketAudio, and may
                // start before the first run finishes.
                System.Diagnostics.Process.Start(devconPath, String.Format(System.Globalization.CultureInfo.InvariantCulture,"install \"{0}\" {1}", driverPath, "*PocketAudio"));
            }
            else
            {
                // Same two installs as the 64-bit branch, using devcon.exe and the INF files
                // without the 64 suffix.
                String devconPath = String.Format(System.Globalization.CultureInfo.InvariantCulture,"{0}\\devcon.exe", installDirPath);
                String driverPath = String.Format(System.Globalization.CultureInfo.InvariantCulture,"{0}\\camsource.inf", installDirPath);
                
                System.Diagnostics.Process.Start(devconPath, 
                                                String.Format(System.Globalization.CultureInfo.InvariantCulture,
                                                "install \"{0}\" {1}", driverPath, "avshws"));

                driverPath = String.Format(System.Globalization.CultureInfo.InvariantCulture,"{0}\\senaudio.inf", installDirPath);
                System.Diagnostics.Process.Start(devconPath, 
                                                String.Format(System.Globalization.CultureInfo.InvariantCulture, 
                                                "install \"{0}\" {1}", driverPath, "*PocketAudio"));
            }
        }

        /// <summary>
        /// Removal hands devcon only the hardware IDs avshws and *PocketAudio, not an INF path, and
        /// shows no forms.
        /// </summary>
        public static void UninstallDriver(String installDirPath)
        {
            if (VersionUtil.IsWOW64Bit())
            {
                String devconPath = String.Format(System.Globalization.CultureInfo.InvariantCulture,"{0}\\devcon64.exe", installDirPath);

                String driverPath = String.Format(System.Globalization.CultureInfo.InvariantCulture, "{0}\\camsource64.inf", installDirPath);
                System.Diagnostics.Process.Start(devconPath, String.Format(System.Globalization.CultureInfo.InvariantCulture, "remove {0}", "avshws"));

                driverPath = String.Format(System.Globalization.CultureInfo.InvariantCulture,"{0}\\senaudio64.inf", installDirPath);
                System.Diagnostics.Process.Start(devconPath, String.Format(System.Globalization.CultureInfo.InvariantCulture, "remove {0}", "*PocketAudio"));
            }
            else
            {
                // Same two removals as the 64-bit branch, run through devcon.exe.
                String devconPath = String.Format(System.Globalization.CultureInfo.InvariantCulture,"{0}\\devcon.exe", installDirPath);
                String driverPath = String.Format(System.Globalization.CultureInfo.InvariantCulture,"{0}\\camsource.inf", installDirPath);

                System.Diagnostics.Process.Start(devconPath, String.Format(System.Globalization.CultureInfo.InvariantCulture, "remove {0}", "avshws"));

                driverPath = String.Format(System.Globalization.CultureInfo.InvariantCulture,"{0}\\senaudio.inf", installDirPath);
                System.Diagnostics.Process.Start(devconPath, String.Format(System.Globalization.CultureInfo.InvariantCulture, "remove {0}", "*PocketAudio"));
            }
        }
    } //end of class
} //end of namespace
