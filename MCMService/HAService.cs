/*
 * Hosts the given ScomServiceMethodsHA object as a REST endpoint at the configured HaServiceUrl,
 * so the WebGet routes on its interface answer HTTP GET requests. The settings must already be
 * loaded. Stop closes the host that Start created, so Start must come first.
 */
namespace MCMService
{
    using log4net;
    using System;
    using System.ServiceModel.Activation;
    using System.ServiceModel.Web;

    public class HAService
    {
        private static readonly ILog log = LogManager.GetLogger("FileLogger");
        private WebServiceHost _serviceHost;

        public void Start(ScomServiceMethodsHA scomStatusService)
        {
            try
            {
                // Hosting an existing object rather than a type requires a single-instance service
                // class, which the ServiceBehavior attribute on ScomServiceMethodsHA sets.
                this._serviceHost = new WebServiceHost(scomStatusService, new Uri[] { new Uri(Config.Default.MCMServiceConfig.HaServiceUrl) });
                this._serviceHost.Open();
            }
            catch (Exception exception)
            {
                log.Error("Failed to initialize SCOM Rest Server" + exception.Message);
                throw exception;
            }
            log.Info("HA RestServer started");
        }

        public void Stop()
        {
            try
            {
                this._serviceHost.Close();
                log.Info("Stopping HA rest server");
            }
            catch (Exception exception)
            {
                log.Error("Failed to stop rest service" + exception.Message);
                throw exception;
            }
        }
    }
}
