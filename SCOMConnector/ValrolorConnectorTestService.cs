/*
 * Windows service that wires the connector together and drives its start and stop. OnStart loads
 * and validates the config into Config.Default, starts the Valrolor sender and then the REST host,
 * hands the primary's state to the sibling connector when the HA service is installed, starts SCOM
 * operations and finally the config writer; any failure stops the service. One stop handler is
 * shared with the Valrolor connection and SCOM operations, letting them end the service: it waits
 * for the queue to drain while any Valrolor server is up, then calls Stop. OnStop tears down SCOM
 * operations, the sender, the config writer and the REST host, in that order.
 */
using ConnectorUtil;
using log4net;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using SCOMConnector;

namespace SCOMConnector
{
    /// <summary>
    /// Service class to start execution
    /// </summary>
    public class ValrolorConnectorTestService : ServiceBase
    {

        /// <summary>
        /// Logger 
        /// </summary>
        private static readonly ILog log = LogManager.GetLogger("FileLogger");

        /// <summary>
        /// Valrolor connection instance
        /// </summary>
        private ValrolorConnection valrolorConnection;

        /// <summary>
        /// Rest Server instance 
        /// </summary>
        private RestServer restServer;

        /// <summary>
        /// instance of config util
        /// </summary>
        private ConfigUtil configUtil;

        /// <summary>
        /// instance of SCOMConnectorConfig
        /// </summary>
        private ScomConnectorConfig scomConnectorConfig;

        /// <summary>
        /// list of serverObjects
        /// </summary>
        private List<ScomOperations> serverObjectList = new List<ScomOperations>();

        /// <summary>
        /// Handler invoked to stop the connector
        /// </summary>
        private ConnectorException serviceException;

        /// <summary>
        /// checks if any SCOM Server is connected
        /// </summary>
        private bool isAnySCOMServerConnected = false;

        /// <summary>
        /// Required designer variable
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Default constructor
        /// </summary>
        public ValrolorConnectorTestService()
        {
            // InitializeComponent only sets the service name; an error here is logged so the
            // service object is still created.
            try
            {
                InitializeComponent();
            }
            catch (Exception ex)
            {
                log.Error("Failed to initialize SCOM Connector");
                log.Error(ex.Message);
            }
        }

        /// <summary>
        /// Initialize other modules and configurations
        /// </summary>
        private void InitializeConnector()
        {
            try
            {
                // set global exception handling
                AppDomain currentDomain = AppDomain.CurrentDomain;
                // Logs exceptions escaping any thread of the process; it does not prevent the
                // runtime from terminating.
                currentDomain.UnhandledException += new UnhandledExceptionEventHandler(app_UnhandledException);

                configUtil = new ConfigUtil();
                // The loaded config is published to Config.Default before validation and before
                // any other component is created, since they all read it from there.
                scomConnectorConfig = configUtil.GetScomConnectorConfig();
                Config.Default.ScomConnectorConfig = scomConnectorConfig;
                Config.Default.ValidateConfigData();
                restServer = new RestServer();
                // One delegate is shared with the Valrolor connection and each ScomOperations, so
                // any of them can stop the whole service through StopScomConnector.
                serviceException += new ConnectorException(StopScomConnector);
                valrolorConnection = new ValrolorConnection(serviceException);

                //Update Connector Running Status
                UpdateConnectorRunningStatus();
            }
            catch (Exception ex)
            {
                log.ErrorFormat("Failed to initialize SCOM Connector; {0}", ex.Message);
                throw ex;
            }
        }

        /// <summary>
        /// Global exception handlers
        /// </summary>
        /// <param name="sender">Exception sender</param>
        /// <param name="e">Event Args</param>
        private void app_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            Exception ex = (Exception)(e.ExceptionObject);
            log.ErrorFormat("SCOM Unhandled Exception caught : " + ex.Message);
            log.ErrorFormat("Runtime terminating: {0}", e.IsTerminating);
            log.ErrorFormat("Sender " + sender.ToString());

        }

        /// <summary>
        /// Service Task OnStart
        /// </summary>
        /// <param name="args">console args</param>
        protected override void OnStart(string[] args)
        {
            try
            {
                // InitializeConnector creates the objects used by every later step, so it runs
                // first; the sender thread is started before SCOM operations, which are handed
                // valrolorConnection.
                InitializeConnector();
                StartValrolorOperations();
                restServer.Start();

                //continue the execution only if service exist
                if (IsMCMServiceInstalled())
                    SendStatusToSecondary();

                StartSCOMOperations();

                StartConfigOperations();
                log.Info("SCOM connector service started");
            }
            catch (Exception ex)
            {
                log.Error("Failed to start SCOM Connector: " + ex.Message);
                // Any start-up failure stops the service, and OnStop releases whatever had already
                // been started.
                Stop();
            }
        }

        /// <summary>
        /// Start Thread Operations for writing config 
        /// </summary>
        private void StartConfigOperations()
        {
            try
            {
                configUtil.StartThreadOperations();
            }
            catch (Exception ex)
            {
                // Rewrapped so OnStart logs a single message that includes the cause.
                throw new Exception("Failed to start config write operatons: " + ex.Message);
            }
        }

        /// <summary>
        /// Update Connector Status to Running
        /// </summary>
        private void UpdateConnectorRunningStatus()
        {
            try
            {
                // ScomLastPollTimeConfig must exist at this point; a null value throws and aborts
                // InitializeConnector. Only the flag for this connector's own role is set.
                if (Config.Default.ScomConnectorConfig.IsPrimary)
                {
                    Config.Default.ScomLastPollTimeConfig.IsPrimaryConnectorRunning = true;
                }
                else
                {
                    Config.Default.ScomLastPollTimeConfig.IsSecondaryConnectorRunning = true;
                }


            }
            catch (Exception ex)
            {
                log.ErrorFormat("Failed to update connector status: {0}", ex.Message);
                throw ex;
            }
        }

        /// <summary>
        /// Initialize Valrolor Connections
        /// </summary>
        private void StartValrolorOperations()
        {
            if (valrolorConnection != null)
            {
                // Starting the same connection twice throws, since its thread can be started only
                // once.
                valrolorConnection.StartValrolorOperations();
            }
            else
            {
                throw new Exception("ValrolorConnection not initialized.");
            }
        }

        /// <summary>
        /// Initialize SCOMConnection
        /// </summary>
        private void StartSCOMOperations()
        {
            try
            {
                // Only the server with Priority 1 is started here.
                if (scomConnectorConfig != null && scomConnectorConfig.ScomServers != null && scomConnectorConfig.ScomServers.Count > 0)
                {

                    int priority = 1;
                    int i = 0;
                    var scomServer = scomConnectorConfig.ScomServers.Where(s => s.Priority == priority).FirstOrDefault();

                    try
                    {
                        // The operations object gets the stop handler and the Valrolor connection
                        // it feeds; it is added to serverObjectList before processing, so OnStop
                        // also stops it when ProcessScomOperations throws.
                        var serverObject = new ScomOperations(serviceException, valrolorConnection);
                        serverObjectList.Insert(i, serverObject);
                        serverObjectList[i].ProcessScomOperations(scomServer);
                        i++;
                        // Set only after ProcessScomOperations returns without throwing.
                        isAnySCOMServerConnected = true;
                    }
                    catch (Exception ex)
                    {
                        log.Error(string.Format("Failed to connector with SCOM Server {0}: {1}", scomServer?.ScomAddressHost, ex.Message));
                    }
                }

                // A failed start of the priority-1 server makes the whole service start fail.
                if (!isAnySCOMServerConnected)
                    throw new Exception("All SCOM Server is down, Please verify config and retry!");
            }
            catch (Exception ex)
            {
                log.Error("Failed to start SCOM server Operations " + ex.Message);
                throw ex;
            }
        }

        /// <summary>
        /// On Service stopped
        /// </summary>
        protected override void OnStop()
        {
            try
            {
                // SCOM operations are stopped first, before the sender they hand data to.
                if (serverObjectList != null && serverObjectList.Count > 0)
                {
                    foreach (var server in serverObjectList)
                    {
                        server.StopScomOperations();
                    }
                }
                if (valrolorConnection != null)
                {
                    // Sets the shutdown flag, interrupts the sender and waits up to 30000 ms for
                    // it.
                    valrolorConnection.StopValrolorOperations();
                }
                if (configUtil != null)
                {
                    configUtil.StopThreadOperations();
                }
                if (restServer != null)
                {
                    restServer.Stop();
                }

                log.Info("SCOM connector service stopped");
            }
            catch (Exception ex)
            {
                // Errors are logged only, so an exception in one step skips the steps after it.
                log.Error("Failed to Stop SCOM Connector: " + ex.Message);
            }
        }

        /// <summary>
        /// Stops SCOM connector
        /// </summary>
        private void StopScomConnector()
        {
            try
            {
                // Waits for delivery while the queue still holds items and at least one Valrolor
                // server is up, sleeping Timeouts[0], Timeouts[1] and so on for at most
                // MaxPollRetryAttempt rounds. Example: with MaxPollRetryAttempt 2 it sleeps
                // Timeouts[0] and Timeouts[1], then stops even if items remain.
                int retryCount = 0;
                //wait until queue is empty or a retry timeout is reached
                while (!ValrolorQueue.Instance.IsEmpty && !IsAllValrolorServerDown())
                {
                    if (retryCount < Config.Default.ScomConnectorConfig.MaxPollRetryAttempt)
                    {
                        Thread.Sleep(Config.Default.Timeouts[retryCount]);
                        retryCount++;
                        log.Info("Failed to stop connector. Retry attempt " + retryCount);
                    }
                    else
                    {
                        break;
                    }
                }

                // Stop runs however the wait ended, so items left in the queue are not delivered.
                Stop();
            }
            catch (Exception ex)
            {
                log.Error("Failed to stop SCOM Connector: " + ex.Message);
            }
        }

        /// <summary>
        /// Check If all valrolor servers are down 
        /// </summary>
        private bool IsAllValrolorServerDown()
        {
            try
            {
                // Counts servers whose IsConnected flag is true; an empty server list also counts
                // as all down.
                int connectedCount = Config.Default.ScomConnectorConfig.ValrolorServers.Where(o => o.IsConnected == true).Count();
                if (connectedCount == 0)
                {
                    return true;
                }

                return false;
            }
            catch (Exception ex)
            {
                log.Error("Failed to check Valrolor Server Status: " + ex.Message);
                throw ex;
            }

        }



        /// <summary>
        /// Send Primary connector running status to Secondary connection
        /// </summary>
        private void SendStatusToSecondary()
        {
            try
            {
                // Only the primary posts its state; a secondary receives it through
                // StartSecondary.
                if (Config.Default.ScomConnectorConfig.IsPrimary)
                {
                    PostToSecondary();
                    log.InfoFormat("Primary status sent to Secondary connector on Start of Connector {0}", Config.Default.ScomConnectorConfig.ConnectorName);
                }
            }
            catch (Exception ex)
            {
                log.Error("Failed to send Primary Status to Secondary: " + ex.Message);
            }
        }

        /// <summary>
        /// Post request to Sibling to send last execution time
        /// SIBLING_URL/update_Primary_status/
        /// </summary>
        private void PostToSecondary()
        {
            try
            {
                log.Debug("Inside the method PostToSecondary");
                // Posts this connector's poll-time config; the sibling answers through
                // StartSecondary and SetLastTimeFromSecondary adopts its reply.
                String postData = JsonConvert.SerializeObject(Config.Default.ScomLastPollTimeConfig);

                HttpWebRequest httpWebRequest = RequestBody(postData);

                WebResponse response = httpWebRequest.GetResponse();
                System.IO.Stream responseDataStream = response.GetResponseStream();
                SetLastTimeFromSecondary(responseDataStream);

                // Cleanup the streams and the response.
                responseDataStream.Close();
                response.Close();
            }
            catch (Exception ex)
            {
                // Failures such as an unreachable sibling are logged and start-up continues with
                // the local state.
                log.ErrorFormat("Failed to connect to secondary Server {0} : {1}", Config.Default.ScomConnectorConfig.SiblingConnectorUrl, ex.Message);
            }
        }

        /// <summary>
        /// Create Http Request Body
        /// </summary>
        /// <param name="postData">string to be posted to Secondary</param>
        /// <returns>Http Request</returns>
        private HttpWebRequest RequestBody(string postData)
        {
            try
            {
                // SiblingConnectorUrl and the route are joined by plain string concatenation.
                HttpWebRequest httpWebRequest = (HttpWebRequest)HttpWebRequest.Create(Config.Default.ScomConnectorConfig.SiblingConnectorUrl + Routing.UPDATE_Primary_STATUS);
                log.Debug("Primary status data: " + postData);
                byte[] postBytes = Encoding.UTF8.GetBytes(postData);
                httpWebRequest.ContentType = "application/json";
                httpWebRequest.Method = "POST";
                httpWebRequest.KeepAlive = true;
                // ContentLength must be set before the request stream is opened for the
                // fixed-length body.
                httpWebRequest.ContentLength = postBytes.Length;

                var body = httpWebRequest.GetRequestStream();
                body.Write(postBytes, 0, postBytes.Length);
                body.Close();
                return httpWebRequest;
            }
            catch (Exception ex)
            {
                log.ErrorFormat("Secondary Connector Url {0} not running ", Config.Default.ScomConnectorConfig.SiblingConnectorUrl);
                throw ex;
            }
        }

        /// <summary>
        /// Serialize and set Response
        /// </summary>
        /// <param name="dataStream">Request DataStream</param>
        private void SetLastTimeFromSecondary(System.IO.Stream dataStream)
        {
            try
            {
                // Open the stream using a StreamReader for easy access.
                using (System.IO.StreamReader reader = new System.IO.StreamReader(dataStream))
                {
                    // Read the content.
                    string response = reader.ReadToEnd();

                    // The sibling's reply is a JSON string whose text is itself the serialized
                    // config, so it is decoded twice: first to that string, then to the object; a
                    // reply that is a JSON object makes the string cast throw.
                    String json = (string)JsonConvert.DeserializeObject(response);
                    SCOMLastPollTimeConfig scomLastPollTimeConfig = JsonConvert.DeserializeObject<SCOMLastPollTimeConfig>(json);
                    Config.Default.ScomLastPollTimeConfig = scomLastPollTimeConfig;
                    // Whatever the sibling reported, this connector then records itself as the
                    // running primary and the secondary as stopped.
                    Config.Default.ScomLastPollTimeConfig.IsPrimaryConnectorRunning = true;
                    Config.Default.ScomLastPollTimeConfig.IsSecondaryConnectorRunning = false;
                    log.Debug("SetLastTimeFromSecondary: " + json);
                    reader.Close();
                }
            }
            catch (Exception ex)
            {
                log.Error("Failed to fetch the last poll time from Secondary Connector: " + ex.Message);
                throw ex;
            }
        }

        /// <summary>
        /// Check MCM Service Installed
        /// </summary>
        private bool IsMCMServiceInstalled()
        {
            try
            {
                // Looks up the HA service by exact name among the services installed on this
                // machine; the handshake is skipped when none matches.
                var service = ServiceController.GetServices().FirstOrDefault(s => s.ServiceName == scomConnectorConfig.HAServiceName);
                return (service != null);
            }
            catch (Exception ex)
            {
                log.Error("Failed to check MCM Service status: " + ex.Message);
                throw ex;
            }
        }


        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            // Disposes the designer container only when called from Dispose, then lets the base
            // class release the service.
            if (disposing && (components != null))
                components.Dispose();

            base.Dispose(disposing);
        }

        /// <summary>
        /// Initialize all components 
        /// </summary>
        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            // 
            // ValrolorConnectorTestService
            // 
            this.ServiceName = "SCOMConnector";

        }
    }
}
