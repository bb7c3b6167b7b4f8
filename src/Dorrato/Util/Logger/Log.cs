/*
 * Formats each message as local time to the millisecond, a level tag and the text, and passes the
 * line to Trace; the four public methods differ only in that tag.
 */
using System;
using System.Diagnostics;
using System.Globalization;

namespace Dorrato.Util.Logger
{
    /// <summary>
    /// Writes one timestamped line a call, with its level, through System.Diagnostics.Trace.
    /// </summary>
    public class Log
    {
        public static void Info(string message)
        {
            Write("INFO", message);
        }

        public static void Warn(string message)
        {
            Write("WARN", message);
        }

        public static void Error(string message)
        {
            Write("ERROR", message);
        }

        public static void Debug(string message)
        {
            Write("DEBUG", message);
        }

        private static void Write(string level, string message)
        {
            // DateTime.Now is local time, not UTC; the invariant culture keeps the digits and
            // separators the same whatever the user's locale.
            Trace.WriteLine(String.Format(CultureInfo.InvariantCulture, "{0:yyyy-MM-dd HH:mm:ss.fff} {1} {2}",
                                          DateTime.Now, level, message));
        }
    }
}
