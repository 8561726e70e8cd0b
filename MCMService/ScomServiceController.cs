/*
 * Starts, stops and queries a Windows service through a ServiceController. IsServiceRunning looks
 * up the service named ConnectorName in the loaded settings and stores that controller in the
 * shared field, so later StartService and StopService calls act on whatever it last found. Start
 * and stop failures are logged and reported as false rather than thrown.
 */
namespace MCMService
{
    using log4net;
    using System;
    using System.Linq;
    using System.ServiceProcess;

    public class ScomServiceController
    {
        private static readonly ILog log = LogManager.GetLogger("FileLogger");

        /// <summary>
        /// This is the initial target until IsServiceRunning replaces it, and it becomes null if
        /// that lookup finds no matching service.
        /// </summary>
        private ServiceController serviceController = new ServiceController("SCOMConnector");

        /// <summary>
        /// Start only sends the request and does not wait for the Running state, so true means the
        /// request was accepted, not that the service is already up.
        /// </summary>
        public bool StartService()
        {
            bool isStarted = false;
            try
            {
                this.serviceController.Start();
                log.Info("SCOM Connector service has started");
                isStarted = true;
            }
            catch (System.Exception exception)
            {
                log.Error("Failed to start SCOM Connector service through remote mode: " + exception.Message);
            }
            return isStarted;
        }

        public bool StopService()
        {
            bool isStopped = false;
            try
            {
                this.serviceController.Stop();
                log.Info("SCOM Connector service has been stoped");
                isStopped = true;
            }
            catch (System.Exception exception)
            {
                log.Error("Failed to stop SCOM Connector service through remote mode " + exception.Message);
            }
            return isStopped;
        }

        public bool IsServiceRunning()
        {
            // Enumerates all installed services on every call and matches the name with ordinal,
            // case-sensitive equality. With no match the field becomes null and the method returns
            // false.
            this.serviceController = ServiceController.GetServices().FirstOrDefault(s => s.ServiceName == Config.Default.MCMServiceConfig.ConnectorName);
            bool isRunning = false;
            try
            {
                if (this.serviceController == null)
                {
                    return false;
                }
                // Any state other than Running, such as StartPending or Paused, counts as not
                // running.
                switch (this.serviceController.Status)
                {
                    case ServiceControllerStatus.Running:
                        log.Info("Service is running from IsServiceRunning");
                        isRunning = true;
                        break;

                    case ServiceControllerStatus.Stopped:
                        isRunning = false;
                        break;

                    default:
                        isRunning = false;
                        break;
                }
            }
            catch (Exception exception)
            {
                log.ErrorFormat("Failed to check {0} service status {1}", Config.Default.MCMServiceConfig.ConnectorName, exception.Message);
            }
            log.DebugFormat("{0} Service Running status is {1}", Config.Default.MCMServiceConfig.ConnectorName, isRunning);
            return isRunning;
        }
    }
}
