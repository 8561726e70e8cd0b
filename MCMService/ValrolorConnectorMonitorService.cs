/*
 * Runs the connector monitor as a Windows service. The constructor loads the settings and wires
 * one ScomServiceController into the HA endpoint object, and a 30-second timer then drives
 * ScomConnectorPoll_Elapsed. On a primary node each tick checks the local connector and, while it
 * runs, copies its status into the object the HA endpoint serves. On a secondary node each tick
 * fetches that status from the sibling's HA endpoint, adds the local running flag, and posts the
 * result to the local connector. It posts when the primary's state changes or no post has yet
 * succeeded.
 */
namespace MCMService
{
    using ConnectorUtil;
    using log4net;
    using Newtonsoft.Json;
    using System;
    using System.ComponentModel;
    using System.IO;
    using System.Net;
    using System.ServiceProcess;
    using System.Text;
    using System.Timers;

    public class ValrolorConnectorMonitorService : ServiceBase
    {
        /// <summary>
        /// Elapsed fires on a thread-pool thread every 30 seconds, and because AutoReset defaults
        /// to true, a slow tick can overlap the next one.
        /// </summary>
        private Timer scomConnectorPoll;
        private HAService haService;
        private ScomServiceMethodsHA scomStatusService;
        private ScomServiceController serviceController;
        /// <summary>
        /// Secondary-mode state: null until the first secondary poll. It then holds the primary's
        /// last reported status together with this node's running flag.
        /// </summary>
        private SCOMLastPollTimeConfig connectorStatus;
        /// <summary>
        /// False until the first PostToSecondary call succeeds. While it is false, every secondary
        /// tick posts, so posting is retried until one succeeds.
        /// </summary>
        private bool postToSecondary = false;

        private static readonly ILog log = LogManager.GetLogger("FileLogger");

        private IContainer components = null;

        public ValrolorConnectorMonitorService()
        {
            this.InitializeComponent();
            // A load failure throws out of this constructor, so Main never reaches
            // ServiceBase.Run.
            Config.Default.ValidateConfigData();
            this.scomStatusService = new ScomServiceMethodsHA();
            this.serviceController = new ScomServiceController();
            // Hands this same controller to the HA endpoint so both look up the same connector
            // service.
            this.scomStatusService.ScomConnectorService = serviceController;
            this.haService = new HAService();
            this.scomConnectorPoll = new Timer();
            this.scomConnectorPoll.Interval = 30000.0;
            this.scomConnectorPoll.Elapsed += new ElapsedEventHandler(this.ScomConnectorPoll_Elapsed);
        }

        protected override void OnStart(string[] args)
        {
            try
            {
                // The timer starts before the endpoint opens. If opening fails, Stop is called,
                // which runs OnStop and stops the timer again.
                this.scomConnectorPoll.Start();
                this.haService.Start(this.scomStatusService);
            }
            catch (Exception exception)
            {
                log.Error("Failed to start HA service: " + exception.Message);
                this.Stop();
            }
        }

        protected override void OnStop()
        {
            try
            {
                this.scomConnectorPoll.Stop();
                this.haService.Stop();
                log.InfoFormat("HA Service {0} Stopped", base.ServiceName);
            }
            catch (Exception exception)
            {
                log.ErrorFormat("Failed to stop HA service {0}: {1}", base.ServiceName, exception.Message);
            }
        }

        private void ScomConnectorPoll_Elapsed(object sender, ElapsedEventArgs e)
        {
            try
            {
                // Exceptions from either mode are logged here and not rethrown, so a failed tick
                // leaves the timer running.
                if (Config.Default.MCMServiceConfig.IsHaPrimary)
                {
                    this.UpdateConnectorStatusPrimaryMode();
                }
                if (!Config.Default.MCMServiceConfig.IsHaPrimary)
                {
                    this.UpdateConnectorStatusSecondaryMode();
                }
            }
            catch (Exception exception)
            {
                log.Error("Failed to check SCOM Connector service status: " + exception.Message);
            }
        }

        private void UpdateConnectorStatusSecondaryMode()
        {
            try
            {
                // Remembers the primary's previous state before refreshing. With no prior status
                // it assumes true, so a first poll that finds the primary down counts as a change.
                bool isPrimaryConnectorRunning = (this.connectorStatus != null) ? this.connectorStatus.IsPrimaryConnectorRunning : true;
                string json = this.GetConnectorStatusFromHA();
                // An empty or failed fetch marks the primary as down. When no status exists yet,
                // the else branch builds one with the same two values.
                if (string.IsNullOrEmpty(json) && (this.connectorStatus != null))
                {
                    this.connectorStatus.IsPrimaryConnectorRunning = false;
                    this.connectorStatus.IsSecondaryConnectorRunning = this.IsConnectorRunning();
                }
                else
                {
                    this.GetConnectorStatus(json);
                }
                // Example: the primary was true and is now false, and the local connector runs, so
                // the change is posted. If nothing changed, a post is still made while no earlier
                // post has succeeded.
                if (((this.connectorStatus != null) && this.connectorStatus.IsSecondaryConnectorRunning) && (isPrimaryConnectorRunning != this.connectorStatus.IsPrimaryConnectorRunning))
                {
                    this.PostToSecondary();
                    log.Info("Primary status sent to Secondary connector");
                }
                else if (!this.postToSecondary)
                {
                    this.PostToSecondary();
                    log.Info("Primary Connector running status sent to Secondary connector");
                }
            }
            catch (Exception exception)
            {
                log.Error("Failed to update connector status from Secondary HA: " + exception.Message);
                throw exception;
            }
        }

        /// <summary>
        /// Queries the local connector's status route only while the connector runs. When it is
        /// stopped, the status already being served is kept, with only its primary flag set to
        /// false.
        /// </summary>
        private void UpdateConnectorStatusPrimaryMode()
        {
            try
            {
                bool isRunning = this.IsConnectorRunning();
                if (isRunning)
                {
                    // Replaces the served object outright, so the next HA request returns the
                    // connector's latest answer.
                    this.scomStatusService.ConnectorStatus = this.GetConnectorStatus();
                }
                else
                {
                    this.scomStatusService.ConnectorStatus.IsPrimaryConnectorRunning = isRunning;
                }
            }
            catch (Exception exception)
            {
                log.Error("Failed to update connector status from Primary HA: " + exception.Message);
                throw exception;
            }
        }

        private bool IsConnectorRunning()
        {
            try
            {
                bool isRunning = this.serviceController.IsServiceRunning();
                // Also records the result in ServiceStatus.Default for other readers.
                ServiceStatus.Default.IsConnectorRunning = isRunning;
                log.Debug("Connector running status: " + isRunning);
                return isRunning;
            }
            catch (Exception exception)
            {
                log.Error("Failed to get Connector running status: " + exception.Message);
                throw exception;
            }
        }

        /// <summary>
        /// Returns null on any exception or on a status other than OK, and the secondary poll
        /// treats that as the primary being down.
        /// </summary>
        private string GetConnectorStatusFromHA()
        {
            string json = null;
            try
            {
                // The route is appended directly, so a trailing slash on SiblingHaUrl would give a
                // doubled slash in the path.
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(Config.Default.MCMServiceConfig.SiblingHaUrl + Routing.CONNECTOR_STATUS_FROM_HA);
                log.Debug("Connector Status from HA Url: " + Config.Default.MCMServiceConfig.SiblingHaUrl + Routing.CONNECTOR_STATUS_FROM_HA);
                using (HttpWebResponse response = request.GetResponse() as HttpWebResponse)
                {
                    log.Info(response.StatusCode + " Response");
                    if (response.StatusCode == HttpStatusCode.OK)
                    {
                        using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                        {
                            json = reader.ReadToEnd();
                            reader.Close();
                        }
                        log.Debug("Connector Status received Json: " + json);
                    }
                }
            }
            catch (Exception exception)
            {
                log.Error("Failed to get connector status: " + exception.Message);
            }
            return json;
        }

        private void GetConnectorStatus(string json)
        {
            try
            {
                if (!string.IsNullOrEmpty(json))
                {
                    // The sibling's body is a JSON string that contains JSON. The first pass
                    // unwraps the string into the inner JSON text, and the second pass builds the
                    // status object from it.
                    string statusJson = (string)JsonConvert.DeserializeObject(json);
                    this.connectorStatus = JsonConvert.DeserializeObject<SCOMLastPollTimeConfig>(statusJson);
                    // Overwrites whatever secondary flag the primary sent with this node's own
                    // running state.
                    this.connectorStatus.IsSecondaryConnectorRunning = this.IsConnectorRunning();
                }
                else
                {
                    this.connectorStatus = new SCOMLastPollTimeConfig
                    {
                        IsPrimaryConnectorRunning = false,
                        IsSecondaryConnectorRunning = this.IsConnectorRunning()
                    };
                }
            }
            catch (Exception exception)
            {
                log.Error("GetConnectorStatus: " + exception.Message);
                throw exception;
            }
        }

        private SCOMLastPollTimeConfig GetConnectorStatus()
        {
            try
            {
                // Calls the local connector's URL, and a non-OK response becomes an exception that
                // propagates to the poll.
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(Config.Default.MCMServiceConfig.ConnectorUrl + Routing.CONNECTOR_STATUS);
                using (HttpWebResponse response = request.GetResponse() as HttpWebResponse)
                {
                    if (response.StatusCode != HttpStatusCode.OK)
                    {
                        throw new Exception(string.Format("Server error (HTTP {0}: {1}).", response.StatusCode, response.StatusDescription));
                    }
                    using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                    {
                        string json = reader.ReadToEnd();
                        SCOMLastPollTimeConfig connectorStatusFromJson = this.GetConnectorStatusFromJson(json);
                        reader.Close();
                        return connectorStatusFromJson;
                    }
                }
            }
            catch (Exception exception)
            {
                log.Error("Failed to get connector status: " + exception.Message);
                throw exception;
            }
        }

        private SCOMLastPollTimeConfig GetConnectorStatusFromJson(string json)
        {
            try
            {
                log.Info("GetConnectorStatus received Json : " + json);
                // The same two-step decoding is used here; the cast throws if the body is a JSON
                // object rather than a JSON string.
                string statusJson = (string)JsonConvert.DeserializeObject(json);
                return JsonConvert.DeserializeObject<SCOMLastPollTimeConfig>(statusJson);
            }
            catch (Exception exception)
            {
                log.Error("Failed to deserialize json string to Connector Status object: " + exception.Message);
                throw exception;
            }
        }

        /// <summary>
        /// Sends the whole secondary-side status as JSON to the local connector's update route. The
        /// flag is set only after a response arrives, and failures are logged rather than thrown,
        /// so the flag stays false and the next tick retries.
        /// </summary>
        private void PostToSecondary()
        {
            try
            {
                string json = JsonConvert.SerializeObject(this.connectorStatus);
                log.Debug("Primary status data: " + json);
                HttpWebRequest request = this.GetHttpWebPostRequest(Config.Default.MCMServiceConfig.ConnectorUrl + "/update_Primary_status/");
                byte[] bytes = Encoding.UTF8.GetBytes(json);
                // The length is the UTF-8 byte count rather than the string length, and it must be
                // set before the request stream is opened.
                request.ContentLength = bytes.Length;
                using (Stream requestStream = request.GetRequestStream())
                {
                    requestStream.Write(bytes, 0, bytes.Length);
                }
                // the response is awaited, since an abort can drop the post before it is sent
                request.GetResponse().Close();
                this.postToSecondary = true;
                log.Info("Connector Status Sent to Secondary Connector.");
            }
            catch (Exception exception)
            {
                log.Error("Failed to Post data on Secondary Connector: " + exception.Message);
            }
        }

        /// <summary>
        /// Builds a JSON POST request; the caller sets the content length and writes the body.
        /// </summary>
        private HttpWebRequest GetHttpWebPostRequest(string url)
        {
            try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                request.ContentType = "application/json";
                request.Method = "POST";
                request.KeepAlive = true;
                log.Debug("HttpWebRequest created for URL: " + url);
                return request;
            }
            catch (Exception exception)
            {
                log.Error("Failed to create HttpWebRequest for POST: " + exception.Message);
                throw exception;
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (this.components != null))
            {
                this.components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Sets ServiceName, which OnStop uses in its log lines.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new Container();
            this.ServiceName = "MCMService1";
        }
    }
}
