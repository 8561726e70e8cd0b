namespace MCMService
{
    using log4net;
    using System;
    using System.Linq;
    using System.ServiceProcess;

    public class ScomServiceController
    {
        private static readonly ILog log = LogManager.GetLogger("FileLogger");

        private ServiceController serviceController = new ServiceController("SCOMConnector");

        public bool StartService()
        {
            bool flag = false;
            try
            {
                this.serviceController.Start();
                log.Info("SCOM Connector service has started");
                flag = true;
            }
            catch (System.Exception exception)
            {
                log.Error("Failed to start SCOM Connector service through remote mode: " + exception.Message);
            }
            return flag;
        }

        public bool StopService()
        {
            bool flag = false;
            try
            {
                this.serviceController.Stop();
                log.Info("SCOM Connector service has been stoped");
                flag = true;
            }
            catch (System.Exception exception)
            {
                log.Error("Failed to stop SCOM Connector service through remote mode " + exception.Message);
            }
            return flag;
        }

        public bool IsServiceRunning()
        {
            this.serviceController = ServiceController.GetServices().FirstOrDefault(s => s.ServiceName == Config.Default.MCMServiceConfig.ConnectorName);
            bool flag = false;
            try
            {
                if (this.serviceController == null)
                {
                    return false;
                }
                switch (this.serviceController.Status)
                {
                    case ServiceControllerStatus.Running:
                        log.Info("Service is running from IsServiceRunning");
                        flag = true;
                        break;

                    case ServiceControllerStatus.Stopped:
                        flag = false;
                        break;

                    default:
                        flag = false;
                        break;
                }
            }
            catch (Exception exception)
            {
                log.ErrorFormat("Failed to check {0} service status {1}", Config.Default.MCMServiceConfig.ConnectorName, exception.Message);
            }
            log.DebugFormat("{0} Service Running status is {1}", Config.Default.MCMServiceConfig.ConnectorName, flag);
            return flag;
        }
    }
}
