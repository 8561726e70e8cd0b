using System.ServiceProcess;

[assembly: log4net.Config.XmlConfigurator(Watch = true)]

namespace SCOMConnector
{
    /// <summary>
    /// main class for SCOM Connector
    /// </summary>
    static class Program
    {
        /// <summary>
        /// main  entry
        /// </summary>
        static void Main()
        {
            ServiceBase[] ServicesToRun;
            ServicesToRun = new ServiceBase[] 
			{ 
				new ValrolorConnectorTestService() 
			};
            ServiceBase.Run(ServicesToRun);
        }
    }
}
