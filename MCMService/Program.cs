/*
 * Runs the monitor as a Windows service; the attribute loads log4net settings from the app config
 * and reloads them when that file changes.
 */
[assembly: log4net.Config.XmlConfigurator(Watch = true)]

namespace MCMService
{
    using System.ServiceProcess;

    internal static class Program
    {
        private static void Main()
        {
            ServiceBase[] servicesToRun = new ServiceBase[] { new ValrolorConnectorMonitorService() };
            ServiceBase.Run(servicesToRun);
        }
    }
}
