// Stand-in for InstallUtil.exe / Windows Installer, the host of an installer custom action:
// InstallUtil [/u] [/name=value ...] ASSEMBLY creates each [RunInstaller(true)] Installer in
// ASSEMBLY, sets its Context with the /name=value parameters, and calls Install then Commit with
// one saved-state dictionary, or Uninstall with /u.
using System;
using System.Collections;
using System.ComponentModel;
using System.Configuration.Install;
using System.Reflection;

namespace InstallUtil
{
    class Program
    {
        [STAThread]
        static int Main(string[] args)
        {
            bool uninstall = false;
            string assemblyPath = null;
            InstallContext context = new InstallContext();
            foreach (string arg in args)
            {
                int eq = arg.IndexOf('=');
                if (arg == "/u")
                    uninstall = true;
                else if (arg.StartsWith("/") && eq > 0)
                    context.Parameters[arg.Substring(1, eq - 1)] = arg.Substring(eq + 1);
                else
                    assemblyPath = arg;
            }
            if (assemblyPath == null)
            {
                Console.Error.WriteLine("usage: InstallUtil [/u] [/name=value ...] ASSEMBLY");
                return 2;
            }

            foreach (Type type in Assembly.LoadFrom(assemblyPath).GetTypes())
            {
                RunInstallerAttribute run = (RunInstallerAttribute)Attribute.GetCustomAttribute(type, typeof(RunInstallerAttribute));
                if (run == null || !run.RunInstaller)
                    continue;

                Installer installer = (Installer)Activator.CreateInstance(type);
                installer.Context = context;
                IDictionary savedState = new Hashtable();
                Console.WriteLine("{0} {1}", uninstall ? "Uninstalling" : "Installing", type.FullName);
                if (uninstall)
                {
                    installer.Uninstall(savedState);
                }
                else
                {
                    installer.Install(savedState);
                    installer.Commit(savedState);
                }
            }
            return 0;
        }
    }
}
