/*
 * Receives the last-poll status JSON that the other connector posts to the UPDATE_Primary_STATUS
 * route, and makes it the poll state in Config.Default. The request body is read to its end as
 * text and deserialized into an SCOMLastPollTimeConfig. That object replaces the stored one, the
 * running flags are set, and the stored config is returned serialized as JSON text.
 */
using System;
using ConnectorUtil;
using System.ServiceModel.Web;
using System.ServiceModel;
using System.IO;
using log4net;
using Newtonsoft.Json;

namespace SCOMConnector
{
    /// <summary>
    /// Rest Interface implementation
    /// </summary>
    public partial class ScomStatusService
    {
        /// <summary>
        /// Receives the last poll status from the sibling connector
        /// </summary>

        [OperationContract]
        [WebInvoke(Method = "POST",
            RequestFormat = WebMessageFormat.Json,
            ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Wrapped,
             UriTemplate = Routing.UPDATE_Primary_STATUS)]
        public string UpdateSCOMConnectorStatusReceiver(Stream request)
        {

            log.Debug("IN method updateSCOMConnectorStatus");
            // The returned string is already JSON text, so the client receives it as a string
            // value inside the WCF JSON response.
            return JsonConvert.SerializeObject(GetInfoFromSecondaryConnector(request));
        }

        /// <summary>
        /// Set config data from request
        /// </summary>
        /// <param name="request">Stream data</param>
        private SCOMLastPollTimeConfig GetInfoFromSecondaryConnector(Stream request)
        {
            try
            {
                // Open the stream using a StreamReader for easy access.
                StreamReader reader = new StreamReader(request);
                // Read the content.
                String json = reader.ReadToEnd();
                SCOMLastPollTimeConfig scomLastPollTimeConfig = JsonConvert.DeserializeObject<SCOMLastPollTimeConfig>(json);
                log.InfoFormat("Last Poll Config from Secondary Connector: {0}", json);
                // The posted object replaces the stored one outright. Both running flags are then
                // overwritten, so whatever the sibling sent for them is ignored, and a successful
                // call always leaves primary running and secondary stopped.
                Config.Default.ScomLastPollTimeConfig = scomLastPollTimeConfig;
                Config.Default.ScomLastPollTimeConfig.IsPrimaryConnectorRunning = true;
                Config.Default.ScomLastPollTimeConfig.IsSecondaryConnectorRunning = false;
                reader.Close();
                return Config.Default.ScomLastPollTimeConfig;
            }
            catch (Exception ex)
            {
                // A body that fails to deserialize throws before the assignment, so Config.Default
                // keeps its previous poll state.
                log.Error("Failed to fetch Client last poll time: " + ex.Message);
                throw ex;
            }
        }
    }
}
