using System;

namespace Dorrato.Util
{
    /// <summary>
    /// Tells the Windows family and bitness from System.Environment; every check is false on
    /// other systems.
    /// </summary>
    public class VersionUtil
    {
        /// <summary>
        /// Windows NT 6.x: Vista, 7, 8 and 8.1.
        /// </summary>
        public static bool IsVistaSeries()
        {
            return IsWindowsNT(6);
        }

        /// <summary>
        /// Windows NT 5.x: 2000, XP and Server 2003.
        /// </summary>
        public static bool IsXPSeries()
        {
            return IsWindowsNT(5);
        }

        /// <summary>
        /// A 32-bit process on 64-bit Windows.
        /// </summary>
        public static bool IsWOW64Bit()
        {
            return Environment.OSVersion.Platform == PlatformID.Win32NT &&
                   Environment.Is64BitOperatingSystem && !Environment.Is64BitProcess;
        }

        private static bool IsWindowsNT(int major)
        {
            return Environment.OSVersion.Platform == PlatformID.Win32NT &&
                   Environment.OSVersion.Version.Major == major;
        }
    }
}
