/*
 * Implements the REST operations hosted by RestServer: read-only status queries over shared Config
 * values and connection lists, a write-back that forwards an id/status pair to a SCOM connection's
 * ScomUpdate, and the primary/secondary handshake that settles which connector is running. The
 * service is one instance with single concurrency, so requests are handled one at a time against
 * the same object and its cached count fields. Status pages are built as JSON text and passed
 * through RemoveControlCharacters, which also drops the newlines added while building them. Some
 * operations fall back to a fixed reply on failure, while others log and rethrow so the fault
 * reaches the caller.
 */
using ConnectorUtil;
using log4net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Activation;
using System.Text;
using System.Threading;

namespace SCOMConnector
{
    [AspNetCompatibilityRequirements(RequirementsMode = AspNetCompatibilityRequirementsMode.Allowed)]
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Single, IncludeExceptionDetailInFaults = true)]
    public partial class ScomStatusService : IScomStatusService
    {
        #region Variables

        /// <summary>
        /// Last value returned by GetAlertsProcessed, and with the next two fields by
        /// GetEventsProcessed and GetScomCount; every call overwrites its field before returning
        /// it, so no value carries over between requests.
        /// </summary>
        private string alertCount;
        private string eventsCount;
        private string scomCount;
        private readonly ILog log = log4net.LogManager.GetLogger("FileLogger");
        #endregion

        #region Methods

        /// <summary>
        /// GetAlertsProcessed.
        /// </summary>
        public string GetAlertsProcessed()
        {
            // AlertCount only grows when the Valrolor sender delivers an "Alert" item
            // (UpdateConfigForLastPollTime), so this reports delivered alerts; a failure is
            // rethrown as a fault instead of a fallback reply.
            try
            {
                alertCount = Convert.ToString(Config.Default.AlertCount);
                log.Debug("Alerts Count: " + alertCount);
                return alertCount;
            }
            catch (Exception ex)
            {
                log.Debug("Failed to get alerts count: " + ex.Message);
                throw ex;
            }
        }

        /// <summary>
        /// EventPost.
        /// </summary>
        public string GetEventPost(Stream body)
        {
            // The reply stays "FAILED" unless one of the update paths below sets "OK"; a null
            // body, an unconfigured server or any exception leave it unchanged.
            var ReturnString = "FAILED";
            try
            {
                if (body != null)
                {
                    using (StreamReader sr = new StreamReader(body))
                    {
                        // The raw content mapper hands the body over unparsed, so it is read and
                        // parsed here; a body that is not a JSON object makes JObject.Parse throw,
                        // and the outer catch keeps "FAILED".
                        string json = sr.ReadToEnd();
                        log.Debug("GetEventPost......... " + json);
                        dynamic jobj = JObject.Parse(json);
                        // The fields map as id to the alert id, detail to the new status and
                        // externalId to the address of the SCOM server; a missing field comes out
                        // as null.
                        string id = jobj.id;
                        string status = jobj.detail;
                        string scomAddress = jobj.externalId;
                        log.Debug("ID: " + id + ", Status: " + status + "]");
                        // Fast path only when a connection with exactly this address exists and
                        // its management group is connected. Example: externalId "scom1" with a
                        // connected "scom1" entry updates there; a disconnected "scom1" entry
                        // falls through to the fallback below.
                        if (ScomConnectionList.ScomConnections != null && ScomConnectionList.ScomConnections.Where(s => s.ScomAddress.Equals(scomAddress) && s.IsManagementGroupConnected).Count() > 0)
                        {
                            var scomConn = ScomConnectionList.ScomConnections.Where(s => s.ScomAddress.Equals(scomAddress)).FirstOrDefault();
                            // The reply becomes "OK" once ScomUpdate returns without throwing,
                            // whether it reports true or false; only a true result is logged.
                            var updateSCOM = scomConn.ScomUpdate(id, status);
                            if (updateSCOM)
                            {
                                log.InfoFormat("Status Updated: ID {0}, Status {1}", id, status);
                            }
                            ReturnString = "OK";
                        }
                        else if (Config.Default.ScomConnectorConfig.ScomServers.Count() > 0)
                        {
                            // Fallback when no connected match exists but servers are configured:
                            // the delegate passes the captured local ReturnString by ref, so the
                            // assignment inside doInThread lands in this method's variable.
                            ThreadStart starter = delegate { doInThread(id, status, scomAddress, ref ReturnString); };
                            Thread thread = new Thread(starter);
                            thread.Start();
                            // the answer waits for the update, which sets ReturnString
                            thread.Join();
                        }
                        else
                        {
                            // No matching connection and no configured servers: nothing is updated
                            // and the reply stays "FAILED".
                            log.InfoFormat("Failed to update status on SCOM Server as Server {0} is not configured", scomAddress);
                        }
                        sr.Close();
                    }
                    return ReturnString;
                }
                else
                {
                    return ReturnString;
                }
            }
            catch (Exception ex)
            {
                // Parsing and update errors end here and are answered with "FAILED" rather than a
                // fault.
                log.Error("Failed to update status on any configured SCOM Server: " + ex.Message);
            }
            return ReturnString;
        }

        /// <summary>
        /// StartSecondary.
        /// </summary>
        public string StartSecondary(Stream body)
        {
            // Handles the handshake a primary connector posts at start-up (see PostToSecondary);
            // the reply is this connector's serialized poll-time config, "OK", or an exception
            // message.
            string response = null;
            try
            {
                // A null body makes the StreamReader constructor throw, and the catch below
                // returns that exception's message.
                using (StreamReader sr = new StreamReader(body))
                {
                    string jsonReceivedFromHA = sr.ReadToEnd();
                    log.Debug("jsonReceivedFromHA: " + jsonReceivedFromHA);
                    // Malformed JSON marks this connector as the running one in the shared config
                    // before the exception reaches the catch below.
                    var scomPollConfig = GetSCOMLastPollTimeConfig(jsonReceivedFromHA);
                    // Repeat handshake: the primary is already recorded as running, so the current
                    // state is returned and nothing changes.
                    if (scomPollConfig.IsPrimaryConnectorRunning && Config.Default.ScomLastPollTimeConfig != null && scomPollConfig.IsPrimaryConnectorRunning == Config.Default.ScomLastPollTimeConfig.IsPrimaryConnectorRunning)
                    {
                        response = SendResponseToPrimary();
                        sr.Close();
                        return response;
                    }
                    // Primary newly reported as running: the reply is serialized before the config
                    // is replaced, so the primary receives this connector's own poll times; the
                    // received config is then adopted and, on a secondary, a passive-state notice
                    // is queued for Valrolor.
                    if (scomPollConfig.IsPrimaryConnectorRunning)
                    {
                        response = SendResponseToPrimary();
                        Config.Default.ScomLastPollTimeConfig = scomPollConfig;
                        SendSecondaryStatusToValrolor();
                        log.Info("Primary Connector is running, Secondary Connector has stopped fetching data from SCOM Server");
                    }
                    else if (!scomPollConfig.IsPrimaryConnectorRunning)
                    {
                        // Primary reported as not running: the received config, with its poll
                        // times and flags, replaces the shared one and the reply is "OK".
                        Config.Default.ScomLastPollTimeConfig = scomPollConfig;
                        response = "OK";
                        log.Info("Primary Connector is not running, Secondary Connector has started fetching data from SCOM Server");
                    }
                    else if (Config.Default.ScomLastPollTimeConfig != null)
                    {
                        Config.Default.ScomLastPollTimeConfig.IsPrimaryConnectorRunning = false;
                        log.Info("Primary Connector not running, Secondary Connector started fetching data from SCOM Server");
                        response = "OK";
                    }
                    sr.Close();
                }

            }
            catch (Exception ex)
            {
                log.Error(ex.Message);
                // The exception text becomes the reply, so the caller sees why the handshake
                // failed without a fault.
                response = ex.Message;
            }
            return response;
        }

        /// <summary>
        /// GetEventsProcessed.
        /// </summary>
        public string GetEventsProcessed()
        {
            // No try/catch here; EventsCount only grows when an "Event" item is delivered, so this
            // reports delivered events.
            eventsCount = Convert.ToString(Config.Default.EventsCount);
            return eventsCount;
        }

        /// <summary>
        /// GetValrolorUp.
        /// </summary>
        public string GetValrolorUp()
        {
            try
            {
                // Produces {"operations":[{"address":...,"status":"UP" or "Down"},...]} from the
                // configured Valrolor servers and their IsConnected flags, which the sender
                // updates after every delivery attempt.
                StringBuilder sb = new StringBuilder();
                sb.Append("{");
                sb.Append("\n\"operations\": [\n");
                // Index of the last entry; a comma follows each entry before it. Example with
                // three servers: chkCnt is 2, so commas follow entries 0 and 1 only. With no
                // servers it is -1, the loop does not run and the reply is an empty operations
                // array.
                var chkCnt = Config.Default.ScomConnectorConfig.ValrolorServers.Count - 1;
                for (int i = 0; i < Config.Default.ScomConnectorConfig.ValrolorServers.Count; i++)
                {
                    var addr = Config.Default.ScomConnectorConfig.ValrolorServers[i].ValrolorAddressDisplay;
                    sb.Append("{\"address\": \"" + addr + "\",\n");
                    sb.Append("\"status\": \"" + (Config.Default.ScomConnectorConfig.ValrolorServers[i].IsConnected ? "UP" : "Down") + "\"\n}");
                    if (i < chkCnt)
                    {
                        sb.Append(",");
                    }
                }
                sb.Append("\n]}");
                // Strips every control character, including the newlines appended above, so the
                // reply is a single line.
                var finalJSON = OverwriteControlChars(sb.ToString());
                log.Debug("finalJSON " + finalJSON);
                return finalJSON;
            }
            catch (Exception ex)
            {
                log.Error("Failed to get Valrolor status: " + ex.Message);
            }
            // An empty string rather than JSON tells the caller the status could not be built.
            return string.Empty;
        }

        /// <summary>
        /// GetScom_Up.
        /// </summary>
        public string GetScom_Up()
        {
            try
            {
                StringBuilder sb = new StringBuilder();
                sb.Append("{");
                sb.Append("\n\"operations\": [\n");
                // Without any SCOM connections the loop is skipped and an empty operations array
                // is returned instead of an error.
                if (ScomConnectionList.ScomConnections != null && ScomConnectionList.ScomConnections.Count > 0)
                {
                    var chkCnt = ScomConnectionList.ScomConnections.Count - 1;
                    for (int i = 0; i < ScomConnectionList.ScomConnections.Count; i++)
                    {
                        sb.Append("{\"address\": \"" + ScomConnectionList.ScomConnections[i].ScomAddress + "\",\n");
                        // The status reflects each connection's IsManagementGroupConnected at the
                        // moment of the request.
                        sb.Append("\"status\": \"" + (ScomConnectionList.ScomConnections[i].IsManagementGroupConnected ? "UP" : "Down") + "\"\n}");
                        if (i < chkCnt)
                        {
                            sb.Append(",");
                        }
                    }
                }
                sb.Append("\n]}");

                var finalJSON = OverwriteControlChars(sb.ToString());
                log.Debug("finalJSON " + finalJSON);
                return finalJSON;
            }
            catch (Exception ex)
            {
                log.Error("Failed to get SCOM status: " + ex.Message);
            }
            return string.Empty;
        }

        /// <summary>
        /// GetScomCount.
        /// </summary>
        public string GetScomCount()
        {
            try
            {
                // ScomCount is already held as text in Config and is returned as is; "0" is only
                // the reply when reading it throws.
                scomCount = Config.Default.ScomCount;
                log.Debug("SCOM Server count: " + scomCount);
                return scomCount;
            }
            catch (Exception ex)
            {
                log.Error("Failed to get SCOM Server count: " + ex.Message);
            }
            return "0";
        }

        /// <summary>
        /// GetValrolorCount.
        /// </summary>
        public string GetValrolorCount()
        {
            try
            {
                // Counts the configured Valrolor servers whatever their connection state; a
                // failure yields "0".
                var valrolorCount = Config.Default.ScomConnectorConfig.ValrolorServers.Count();
                log.Debug("Valrolor Server count: " + valrolorCount);
                return Convert.ToString(valrolorCount);
            }
            catch (Exception ex)
            {
                log.Error("Failed to get SCOM Server count: " + ex.Message);
            }
            return "0";
        }

        /// <summary>
        /// GetConnectorStatus.
        /// </summary>
        public string GetConnectorStatus()
        {
            try
            {
                // Returns the shared poll-time config as JSON, which is the text "null" when none
                // is set; unlike the count getters, a failure is rethrown.
                var response = Newtonsoft.Json.JsonConvert.SerializeObject(Config.Default.ScomLastPollTimeConfig);
                log.Debug("GetConnectorStatus: " + response);
                return response;
            }
            catch (Exception ex)
            {
                log.Error("Failed to get connector status: " + ex.Message);
                throw ex;
            }
        }

        /// <summary>
        /// SetSecondaryToIsolation.
        /// </summary>
        public string SetSecondaryToIsolation()
        {
            try
            {
                var response = "Please set \"IsPrimary\" has false for Isolation mode";
                // Only a connector configured as secondary (IsPrimary false) is switched, by
                // setting IsPrimary to true in the shared config; a connector that is already
                // primary is left alone and receives the instruction text.
                if (!Config.Default.ScomConnectorConfig.IsPrimary)
                {
                    Config.Default.ScomConnectorConfig.IsPrimary = true;
                    response = "Isolation mode has been activated";
                }
                return response;
            }
            catch (Exception ex)
            {
                log.Error("Failed to set Secondary Connector to Isolation mode: " + ex.Message);
            }
            return string.Empty;
        }

        /// <summary>
        /// SendResponseToPrimary.
        /// </summary>
        public string SendResponseToPrimary()
        {
            try
            {
                // Same serialization as GetConnectorStatus; StartSecondary calls it before
                // replacing the config, so the reply carries this connector's state.
                var response = Newtonsoft.Json.JsonConvert.SerializeObject(Config.Default.ScomLastPollTimeConfig);

                log.Debug("Response sent to Primary: " + response);
                return response;
            }
            catch (Exception ex)
            {
                log.Error("Failed to sent response to Primary: " + ex.Message);
                throw ex;
            }
        }

        /// <summary>
        /// GetSCOMLastPollTimeConfig.
        /// </summary>
        private SCOMLastPollTimeConfig GetSCOMLastPollTimeConfig(string jsonReceivedFromHA)
        {
            try
            {
                return JsonConvert.DeserializeObject<SCOMLastPollTimeConfig>(jsonReceivedFromHA);
            }
            catch (Exception ex)
            {
                log.ErrorFormat("Failed to deserialize received json from HA {0}", ex.Message);
                // On malformed input this connector claims the running role in the shared config
                // before rethrowing; this requires ScomLastPollTimeConfig to be set.
                Config.Default.ScomLastPollTimeConfig.IsPrimaryConnectorRunning = false;
                Config.Default.ScomLastPollTimeConfig.IsSecondaryConnectorRunning = true;
                throw ex;
            }
        }

        /// <summary>
        /// OverwriteControlChars.
        /// </summary>
        private string OverwriteControlChars(string finalJSON)
        {
            try
            {
                // Gives the status builders one place that logs and rethrows a filtering failure.
                return RemoveControlCharacters(finalJSON);
            }
            catch (Exception ex)
            {
                log.Error("Failed to overwrite control characters: " + ex.Message);
                throw ex;
            }
        }

        /// <summary>
        /// SendSecondaryStatusToValrolor.
        /// </summary>
        private void SendSecondaryStatusToValrolor()
        {
            try
            {
                // Only a connector configured as secondary reports the switch to passive; its
                // request type "SECONDARYCONNECTOR" matches neither "Alert" nor "Event", so
                // delivering it changes no poll time or counter.
                if (!Config.Default.ScomConnectorConfig.IsPrimary)
                {
                    var errorMessage = string.Format("Secondary Connector {0} has switched to Passive state, as Primary Connector is  now active", Config.Default.ScomConnectorConfig.ConnectorDisplayName);
                    var errorDesc = string.Format("Secondary Connector {0} has switched to Passive state, as Primary Connector is  now active", Config.Default.ScomConnectorConfig.ConnectorDisplayName);
                    var errorString = GenerateErrorString(errorMessage, errorDesc);
                    // Queued rather than sent, so the Valrolor sender delivers it in order; a
                    // failure is only logged and leaves the handshake reply unaffected.
                    ValrolorQueue.Instance.AddData(new ValrolorRequest(errorString, DateTime.Now, "SECONDARYCONNECTOR", Config.Default.ScomConnectorConfig.ConnectorName));
                }
            }
            catch (Exception ex)
            {
                log.ErrorFormat("Failed to add secondary status to Valrolor Queue: {0}", ex.Message);
            }
        }

        /// <summary>
        /// RemoveControlChars
        /// </summary>
        private string RemoveControlCharacters(String inString)
        {
            try
            {
                // Copies every character that Char.IsControl does not report (for example \n, \r,
                // \t), so "a\nb" becomes "ab"; null stays null.
                if (inString == null)
                {
                    return null;
                }
                StringBuilder newString = new StringBuilder();
                for (int i = 0; i < inString.Length; i++)
                {
                    char charact = inString[i];
                    if (!Char.IsControl(charact))
                    {
                        newString.Append(charact);
                    }
                }
                return newString.ToString();
            }
            catch (Exception ex)
            {
                log.Error("Failed to remove control characters: " + ex.Message);
                throw ex;
            }
        }
        /// <summary>
        /// GenerateErrorString
        /// </summary>
        public string GenerateErrorString(string errorMessage, string errorDescription)
        {
            var errorString = string.Empty;
            try
            {
                // Wraps the message in a one-event error payload with this connector's name,
                // display name and REST address, stamped with the current UTC time to the
                // millisecond; the same text fills Description and AlertDetails.ErrorMessage.
                var json = Newtonsoft.Json.JsonConvert.SerializeObject(new ValrolorError()
                {
                    events = new System.Collections.Generic.List<Event>(){
                        new Event(){
                         Id = "100009999",
                         Name = Config.Default.ScomConnectorConfig.ConnectorName,
                         MonitoringObjectDisplayName = Config.Default.ScomConnectorConfig.ConnectorDisplayName,
                         Severity = 5,
                         LastModified = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fff"),
                         Description = errorMessage,
                         AlertDetails = new AlertDetails(){
                             ErrorMessage = errorMessage

                         },
                         LamInstanceName = Config.Default.ScomConnectorConfig.ConnectorName,
                         ValrolorConnector = new ValrolorConnector(){
                             SCOMType = "Alert",
                             ConnectorAddress = Config.Default.ScomConnectorConfig.SCOMConnectorRestUrl
                         }
                        }
                     }
                });
                // Filtering runs after serialization, so line breaks inside the message are
                // dropped from the payload.
                errorString = RemoveControlCharacters(json);
                log.Error("Error Json created: " + errorString);
            }
            catch (Exception ex)
            {
                log.Error("Failed to create Valrolor Error object: " + ex.Message);
                throw ex;
            }

            return errorString;
        }

        private void doInThread(string ID, string Status, string SCOMAddress, ref string ReturnResult)
        {
            try
            {
                // First choice is any connected management group, which need not be the one at
                // SCOMAddress.
                if (ScomConnectionList.ScomConnections != null && ScomConnectionList.ScomConnections.Any(s => s.IsManagementGroupConnected))
                {
                    var scomConn = ScomConnectionList.ScomConnections.FirstOrDefault(s => s.IsManagementGroupConnected);
                    var updateSCOM = scomConn.ScomUpdate(ID, Status);
                    if (updateSCOM)
                    {
                        log.InfoFormat("Status Updated: ID {0}, Status {1}", ID, Status);
                    }
                    ReturnResult = "OK";
                }
                else
                {
                    // Otherwise servers are tried by Priority from 1 up to the number of
                    // configured servers, each through a fresh ScomConnection, and the first one
                    // that reports IsConnected takes the update and ends the loop. Example with
                    // priorities 1, 2 and 3 where only 2 connects: 1 is passed over, 2 updates and
                    // ReturnResult becomes "OK". A priority outside that range, or a second server
                    // with the same priority, is never reached.
                    for (int i = 1; i <= Config.Default.ScomConnectorConfig.ScomServers.Count; i++)
                    {
                        var server = Config.Default.ScomConnectorConfig.ScomServers.Where(s => s.Priority == i).FirstOrDefault();
                        if (server != null)
                        {
                            var scomConn = new ScomConnection(server);
                            try
                            {
                                if (scomConn.IsConnected)
                                {
                                    var updateSCOM = scomConn.ScomUpdate(ID, Status);
                                    if (updateSCOM)
                                    {
                                        log.InfoFormat("Status Updated: ID {0}, Status {1}", ID, Status);
                                    }
                                    ReturnResult = "OK";
                                    break;
                                }
                            }
                            catch (Exception)
                            {
                                // A failure on one server is logged and the loop moves on to the
                                // next priority.
                                log.DebugFormat("Failed to update status on SCOM Server {0}, This server is not connected", scomConn.ScomAddress);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors are logged only, so ReturnResult keeps the caller's "FAILED".
                log.Error("Failed to update status on any configured SCOM Server: " + ex.Message);
            }
        }
        #endregion
    }
}
