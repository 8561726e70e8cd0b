using System;
using ConnectorUtil;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Web;
using log4net;

namespace SCOMConnector
{
    /// <summary>
    /// Rest web server class
    /// </summary>
    public class RestServer
    {
        /// <summary>
        /// Logger instance
        /// </summary>
        private static readonly ILog log = LogManager.GetLogger("FileLogger");

        /// <summary>
        /// Opened host, closed by Stop
        /// </summary>
        private WebServiceHost serviceHost;

        /// <summary>
        /// Defaut constructor
        /// </summary>
        public RestServer()
        {
          
        }

        /// <summary>
        /// Start and initialize Rest web server
        /// </summary>
        public void Start()
        {
            try
            {
                ScomStatusService service = new ScomStatusService();
                serviceHost = new WebServiceHost(service, new Uri(Config.Default.ScomConnectorConfig.SCOMConnectorRestUrl));
                // JSON bodies reach the Stream operations as they are
                serviceHost.AddServiceEndpoint(typeof(IScomStatusService), new WebHttpBinding { ContentTypeMapper = new RawContentTypeMapper() }, "");
                serviceHost.Open();
            }
            catch (Exception ex)
            {
                log.Error("Failed to initialize SCOM Connector Rest Service: " + ex.Message);
                throw ex;
            }
            log.Info("Connector Rest Server started");

        }

        /// <summary>
        /// Stop Rest web server
        /// </summary>
        public void Stop()
        {
            try
            {
                if (serviceHost != null)
                    serviceHost.Abort();
                log.Info("Connector Rest Server stopped");
            }
            catch (Exception ex)
            {
                log.Error("Failed to stop SCOM Connector Rest Service: " + ex.Message);
                throw ex;
            }
        }

    }

    /// <summary>
    /// Hands every request body to the operations as a raw Stream
    /// </summary>
    public class RawContentTypeMapper : WebContentTypeMapper
    {
        public override WebContentFormat GetMessageFormatForContentType(string contentType)
        {
            return WebContentFormat.Raw;
        }
    }
}
