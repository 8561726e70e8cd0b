/*
 * Implements the HA REST operations on one shared instance. GetConnectorStatusFromHA serializes
 * the status object that the monitor service stores in ConnectorStatus. StartService and
 * StopService first check the connector's state through the injected ScomServiceController, then
 * ask it to change, and they answer with a plain message instead of throwing. The monitor service
 * replaces the controller after construction, so both classes share one controller.
 */
namespace MCMService
{
    using ConnectorUtil;
    using log4net;
    using Newtonsoft.Json;
    using System;
    using System.ServiceModel;
    using System.ServiceModel.Activation;

    /// <summary>
    /// A single instance context is needed because HAService hosts a prebuilt object; single
    /// concurrency handles one request at a time, so two start or stop requests never interleave.
    /// </summary>
    [AspNetCompatibilityRequirements(RequirementsMode=AspNetCompatibilityRequirementsMode.Allowed), ServiceBehavior(IncludeExceptionDetailInFaults=true, InstanceContextMode=InstanceContextMode.Single, ConcurrencyMode=ConcurrencyMode.Single)]
    public class ScomServiceMethodsHA : IScomServices
    {
        private readonly ILog log = LogManager.GetLogger("FileLogger");
        /// <summary>
        /// Starts as an empty status so GetConnectorStatusFromHA has something to serialize before
        /// the first poll, and so the primary-mode poll can set its flag on it directly.
        /// </summary>
        private SCOMLastPollTimeConfig connectorStatus = new SCOMLastPollTimeConfig();
        private ScomServiceController scomServiceController = new ScomServiceController();

        public SCOMLastPollTimeConfig ConnectorStatus
        {
            get
            {
                return this.connectorStatus;
            }
            set
            {
                this.connectorStatus = value;
            }
        }

        public string GetConnectorStatusFromHA()
        {
            try
            {
                return JsonConvert.SerializeObject(this.connectorStatus, Newtonsoft.Json.Formatting.None);
            }
            catch (Exception exception)
            {
                this.log.Error("Failed to get connector status from HA Service:" + exception.Message);
                throw exception;
            }
        }

        public string StartService()
        {
            string result = "Failed to start Service";
            try
            {
                // Each IsServiceRunning call enumerates the services again, so the logged value
                // and the value tested below come from separate lookups.
                this.log.Info("Service is running start : " + this.scomServiceController.IsServiceRunning());
                // Example: if the service is Stopped, StartService is asked to start it and a
                // successful call returns "Service has been started". If the start fails, the
                // default failure text is returned.
                if (!this.scomServiceController.IsServiceRunning())
                {
                    if (this.scomServiceController.StartService())
                    {
                        result = "Service has been started";
                    }
                }
                else
                {
                    result = "Service is already running";
                }
            }
            catch (Exception exception)
            {
                this.log.Error("Start Service: " + exception.Message);
            }
            return result;
        }

        public string StopService()
        {
            string result = "Failed to stop Service";
            try
            {
                this.log.Info("Service is running stop : " + this.scomServiceController.IsServiceRunning());
                // Mirrors StartService: only a running service is asked to stop, and a stopped one
                // yields the "already" message without any request.
                if (this.scomServiceController.IsServiceRunning())
                {
                    if (this.scomServiceController.StopService())
                    {
                        result = "Service has been stoped";
                    }
                }
                else
                {
                    result = "Service is already stoped";
                }
            }
            catch (Exception exception)
            {
                this.log.Error("Stop Service: " + exception.Message);
            }
            return result;
        }

        public ScomServiceController ScomConnectorService
        {
            get
            {
                return this.scomServiceController;
            }
            set
            {
                this.scomServiceController = value;
            }
        }
}
}
