using System;
using System.Diagnostics;
using System.Globalization;

namespace Dorrato.Util
{
    public class Firewall
    {
        /// <summary>
        /// Lets path + exeName through Windows Firewall and opens each TCP port for it with
        /// netsh.exe, waiting for each run. A netsh that fails throws with what it printed.
        /// </summary>
        public static void OpenFirewallPorts(string path, string exeName, int[] ports)
        {
            RunNetsh(String.Format(CultureInfo.InvariantCulture,
                "firewall add allowedprogram program=\"{0}{1}\" name=\"{1}\" mode=ENABLE", path, exeName));

            foreach (int port in ports)
            {
                RunNetsh(String.Format(CultureInfo.InvariantCulture,
                    "firewall add portopening protocol=TCP port={0} name=\"{1} {0}\" mode=ENABLE", port, exeName));
            }
        }

        private static void RunNetsh(string arguments)
        {
            ProcessStartInfo info = new ProcessStartInfo("netsh.exe", arguments);
            info.UseShellExecute = false;
            info.CreateNoWindow = true;
            info.RedirectStandardOutput = true;

            using (Process p = Process.Start(info))
            {
                string output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                if (p.ExitCode != 0)
                {
                    throw new InvalidOperationException(output.Trim());
                }
            }
        }
    }
}
