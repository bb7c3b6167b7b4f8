// Stand-in for Bonjour's installer (BonjourPSSetup.exe), served by the web stand-in: records in
// $STUB_STATE/bonjour that Bonjour was installed.
using System;
using System.IO;

namespace BonjourSetup
{
    class Program
    {
        static void Main()
        {
            string state = Environment.GetEnvironmentVariable("STUB_STATE");
            Directory.CreateDirectory(state);
            File.WriteAllText(Path.Combine(state, "bonjour"), "installed\n");
        }
    }
}
