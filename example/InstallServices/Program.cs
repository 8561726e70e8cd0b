// Install example: the part of the connector's configuration program that installs the two
// services. It puts the names into ConnectorDetails, where the installers read them, and runs
// the installers of SCOMConnector.exe and MCMService.exe in this process.
// Usage: mono InstallServices.exe <connector name> <connector display name> <HA service name>
//        <HA display name> <auto start: true|false> <path of SCOMConnector.exe> <path of MCMService.exe>
using System;
using System.Collections;
using System.ComponentModel;
using System.Configuration.Install;
using System.IO;
using ConnectorUtil;

namespace InstallServices
{
    internal static class Program
    {
        private static void Main(string[] args)
        {
            ConnectorDetails.ConnectorName = args[0];
            ConnectorDetails.ConnectorDisplayName = args[1];
            ConnectorDetails.HAServiceName = args[2];
            ConnectorDetails.HADisplayName = args[3];
            ConnectorDetails.AutoStart = bool.Parse(args[4]);
            foreach (string exe in new[] { args[5], args[6] })
            {
                string path = Path.GetFullPath(exe);
                // Mono's ManagedInstallerClass.InstallHelper is not implemented, and Mono's
                // AssemblyInstaller loads the assembly but runs none of its installers, so the
                // installers of its RunInstaller classes are run here
                AssemblyInstaller assemblyInstaller = new AssemblyInstaller(path, new string[0]);
                InstallContext context = new InstallContext();
                context.Parameters["assemblypath"] = path;
                foreach (Type type in assemblyInstaller.Assembly.GetTypes())
                {
                    RunInstallerAttribute runInstaller = (RunInstallerAttribute)Attribute.GetCustomAttribute(type, typeof(RunInstallerAttribute));
                    if (runInstaller == null || !runInstaller.RunInstaller)
                        continue;
                    foreach (Installer installer in ((Installer)Activator.CreateInstance(type)).Installers)
                    {
                        installer.Context = context;
                        installer.Install(new Hashtable());
                    }
                }
                Console.WriteLine("Installed " + path);
            }
        }
    }
}
