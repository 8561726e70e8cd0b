/*
 * Delivers queued payloads to every configured Valrolor server over HTTP or HTTPS. A single sender
 * thread, started by StartValrolorOperations, peeks the head of ValrolorQueue, posts it to each
 * server in turn on a short-lived thread, and removes it only once at least one server answered
 * "OK"; otherwise the same item is retried after a pause. Each attempt updates the shared
 * IsConnected flag of that server and, when more than one server is configured, queues an error
 * payload about a failed URL. After a configured number of consecutive failed rounds the stop
 * handler given at construction is invoked, and StopValrolorOperations ends the thread by flag and
 * interrupt.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using log4net;
using System.Threading;
using Newtonsoft.Json;
using System.Collections.Generic;
using ConnectorUtil;
using SCOMConnector;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;

namespace SCOMConnector
{
    /// <summary>
    /// Valrolor connection class
    /// </summary>
    public class ValrolorConnection
    {
        /// <summary>
        /// Holds logger instance
        /// </summary>
        private readonly ILog log = LogManager.GetLogger("FileLogger");

        /// <summary>
        /// Valrolor thread handler
        /// </summary>
        private Thread valrolorThread;

        /// <summary>
        /// flag to check if data is send to any of Valrolor Servers
        /// </summary>
        private bool isDataSendToValrolorServer = false;

        /// <summary>
        /// error id
        /// </summary>
        private string errorId = string.Empty;

        /// <summary>
        /// retry attempt
        /// </summary>
        private int retryAttempt = 0;

        /// <summary>
        /// connector exception
        /// </summary>
        private ConnectorException connectorException;

        /// <summary>
        /// Indicates whether to shutdown the connection or not
        /// </summary>
        private bool isShutdown = false;

        /// <summary>
        /// Default Constructor
        /// </summary>
        public ValrolorConnection()
        {
            // The thread is created here but only started by StartValrolorOperations; a thread
            // cannot be started twice, so each instance sends for one run.
            valrolorThread = new Thread(new ThreadStart(RunValrolorThread));
            // One id per connection instance, shared by every send-failure payload that
            // GetErrorMessage builds.
            errorId = Guid.NewGuid().ToString();
            log.Debug("Initialized Valrolor Connection");
        }

        /// <summary>
        /// Constructor with the handler that stops the connector
        /// </summary>
        /// <param name="connectorException">stop handler</param>
        public ValrolorConnection(ConnectorException connectorException) : this()
        {
            // This handler is what SendToValrolor invokes when retries are exhausted; the
            // parameterless constructor leaves it unset.
            this.connectorException = connectorException;
        }

        /// <summary>
        /// Start Valrolor Thread Operations
        /// </summary>
        public void StartValrolorOperations()
        {
            try
            {
                // The exception is rethrown so OnStart of the service fails and stops the service.
                valrolorThread.Start();
                log.Debug("Valrolor  Thread Started");
            }
            catch (Exception ex)
            {
                log.Error("Failed to Start Valrolor Operations " + ex.Message);
                throw ex;
            }
        }

        /// <summary>
        /// Stops Valrolor Operations
        /// </summary>
        public void StopValrolorOperations()
        {
            try
            {
                // Set first so the loop ends even when the interrupt arrives while the thread is
                // not waiting.
                isShutdown = true;
                // The stop handler is invoked on the sender thread itself (through
                // StopScomConnector and Stop), so a stop reached that way skips interrupting and
                // joining its own thread.
                if (valrolorThread != null && valrolorThread != Thread.CurrentThread)
                {
                    // wakes the thread where it waits for data
                    valrolorThread.Interrupt();
                    // Waits at most 30000 ms; a sender still busy after that keeps running while
                    // the rest of the stop continues.
                    valrolorThread.Join(30000);//set time out for 30sec
                }
                log.Info("Valrolor operations stopped");
            }
            catch (System.Threading.ThreadAbortException ex)
            {
                log.Error(ex);
            }
            catch (Exception ex)
            {
                log.Error("Failed to stop Valrolor Operations" + ex.Message);
                throw ex;
            }

        }

        /// <summary>
        /// Valrolor thread, which StopValrolorOperations interrupts wherever it waits
        /// </summary>
        private void RunValrolorThread()
        {
            try
            {
                // SendToValrolor returns once isShutdown is set, or ends through the interrupt
                // caught here.
                SendToValrolor();
            }
            catch (ThreadInterruptedException)
            {
                log.Debug("Valrolor thread interrupted");
            }
        }

        /// <summary>
        /// Sends data to Valrolor
        /// </summary>
        private void SendToValrolor()
        {
            // Holds the per-server threads of one round and is cleared after it; each thread is
            // joined right after it starts.
            IList<Thread> valrolorThreadList = new List<Thread>();

            while (!isShutdown)
            {
                try
                {
                    // Blocks until the queue has an item and returns the head without removing it,
                    // so an undelivered item is tried again next round.
                    ValrolorRequest valrolorRequest = ValrolorQueue.Instance.GetData();

                    if (valrolorRequest != null && !string.IsNullOrEmpty(valrolorRequest.ScomData))
                    {
                        // Reset for each item; StartValrolorThreadOperation sets it when any
                        // server answers "OK".
                        isDataSendToValrolorServer = false;
                        Thread serverThread;


                        foreach (ValrolorServerDetail valrolorServer in Config.Default.ScomConnectorConfig.ValrolorServers)
                        {
                            // A request whose Type equals a server's URL is an error payload about
                            // that server (see AddErrorDataInQueue), so it is sent only to the
                            // other servers.
                            if (!valrolorRequest.Type.Equals(valrolorServer.Url))
                            {

                                serverThread = new Thread(StartValrolorThreadOperation);
                                valrolorThreadList.Add(serverThread);
                                log.Debug("Valrolor Server URL : " + valrolorServer.Url);
                                if (string.IsNullOrEmpty(valrolorServer.Url))
                                {
                                    if (valrolorServer.ValrolorAddressDisplay.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || valrolorServer.ValrolorAddressDisplay.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                                    {
                                        valrolorServer.Url = valrolorServer.ValrolorAddressDisplay;
                                    }
                                    else
                                    {
                                        var protocol = valrolorServer.IsSslEnabled == true ? "https" : "http";
                                        valrolorServer.Url = protocol + "://" + valrolorServer.ValrolorAddressDisplay;
                                    }
                                    log.Debug("Updated Valrolor Server URL: " + valrolorServer.Url);

                                }
                                // Started and joined at once, so servers are contacted one at a
                                // time in configuration order.
                                serverThread.Start(valrolorServer);
                                serverThread.Join();
                            }
                        }

                        valrolorThreadList.Clear();

                        // One successful server is enough: poll time and counters are updated, the
                        // item is dequeued and the failure streak restarts at 0.
                        if (isDataSendToValrolorServer)
                        {
                            UpdateConfigForLastPollTime(valrolorRequest);
                            ValrolorQueue.Instance.RemoveData();
                            log.Info("Data has been successfully sent to Valrolor Servers");
                            retryAttempt = 0;
                        }
                        else
                        {
                            // AmountOfTimeouts of 0 or less means retrying without limit. With
                            // AmountOfTimeouts 3, failed rounds at streak 0, 1 and 2 sleep and
                            // count up, and the fourth consecutive failure sets isShutdown and
                            // invokes the stop handler.
                            if (Config.Default.ScomConnectorConfig.AmountOfTimeouts > 0 && retryAttempt >= Config.Default.ScomConnectorConfig.AmountOfTimeouts)
                            {
                                log.Info("All Valrolor Servers are down, Please check connection and re-start connector");

                                isShutdown = true;
                                connectorException.Invoke();
                            }
                            else
                            {
                                // AlertPollCycleTime is in seconds; a value of 30 gives a 30000 ms
                                // pause before the same head item is tried again.
                                Thread.Sleep(Config.Default.ScomConnectorConfig.AlertPollCycleTime * 1000);//converting to Seconds
                                retryAttempt++;
                                log.Error(string.Format("Failed to send data on any of the configured Valrolor Server. Retry Attempt: {0}", retryAttempt));
                            }
                        }

                    }
                }
                catch (ThreadInterruptedException)
                {
                    // ends the thread in RunValrolorThread
                    throw;
                }
                catch (Exception ex)
                {
                    // Unexpected errors count toward the same failure streak and pause as a failed
                    // round.
                    log.Error("Failed to send data on Valrolor : " + ex.Message);

                    if (Config.Default.ScomConnectorConfig.AmountOfTimeouts > 0 && retryAttempt >= Config.Default.ScomConnectorConfig.AmountOfTimeouts)
                    {
                        isShutdown = true;
                        connectorException.Invoke();
                    }
                    else
                    {
                        Thread.Sleep(Config.Default.ScomConnectorConfig.AlertPollCycleTime * 1000);//converting to Seconds
                        retryAttempt++;
                    }

                }
            }

        }

        /// <summary>
        /// Valrolor Thread Operation for 1 server
        /// </summary>
        /// <param name="valrolorServer">valrolor Server Url and Status</param>
        public void StartValrolorThreadOperation(object valrolorServer)
        {
            String valrolorUrl = string.Empty;
            ValrolorServerDetail valrolorServerDetailObj = null;
            try
            {
                //take top record for send the data
                if (valrolorServer != null && valrolorServer is ValrolorServerDetail)
                {
                    // The argument is the server detail passed to Thread.Start by SendToValrolor.
                    valrolorServerDetailObj = valrolorServer as ValrolorServerDetail;
                    valrolorUrl = valrolorServerDetailObj.Url;
                }
                else
                    throw new Exception("Unknown Valrolor Url " + valrolorServerDetailObj.Url);


                HttpWebRequest request = GetHttpWebRequest(valrolorServerDetailObj);

                byte[] postBytes;

                using (Stream requestStream = request.GetRequestStream())
                {
                    // Re-reads the queue head instead of taking the payload as an argument; the
                    // sender has not dequeued yet, so this is the item of the current round.
                    postBytes = Encoding.UTF8.GetBytes(ValrolorQueue.Instance.GetData().ScomData);
                    requestStream.Write(postBytes, 0, postBytes.Length);
                }

                // HttpWebRequest.GetResponse throws a WebException for an error status, so only
                // non-error replies reach this line; success is then judged by the status
                // description, compared with "OK" ignoring case.
                String response = ((HttpWebResponse)request.GetResponse()).StatusDescription;
                request.Abort();
                log.Debug(string.Format("Valrolor Server {0} response: {1}", valrolorUrl, response));

                if (StringComparer.CurrentCultureIgnoreCase.Equals(response, "OK"))
                {
                    log.Info(string.Format("Valrolor response for Url {0}: {1}", valrolorUrl, response));
                    // Marks this server as up and flags the round as delivered for SendToValrolor.
                    UpdateValrolorServerStatus(valrolorUrl, true);
                    isDataSendToValrolorServer = true;
                }
                else
                {
                    // A non-error reply whose description is not "OK" is handled like a failure.
                    AddErrorDataInQueue(valrolorUrl, response);
                }
            }
            catch (Exception ex)
            {
                // an error status comes with a response that holds the connection until closed
                (ex as WebException)?.Response?.Close();
                // Any exception, including a bad URL, proxy setting or certificate file, counts as
                // a failure of this server.
                AddErrorDataInQueue(valrolorUrl, ex.Message);
            }
        }

        /// <summary>
        /// Add Error data in Queue
        /// </summary>
        /// <param name="valrolorUrl">valrolor url</param>
        /// <param name="message">error message</param>
        private void AddErrorDataInQueue(string valrolorUrl, string message)
        {
            try
            {
                log.Error(string.Format("Failed to send data to Valrolor Address {0}: {1}", valrolorUrl, message));
                // With a single server no error payload is queued; with more, it is queued behind
                // the current item with the failed URL as its Type, so SendToValrolor sends it
                // only to the other servers.
                if (Config.Default.ScomConnectorConfig.ValrolorServers.Count > 1)
                {
                    ValrolorQueue.Instance.AddData(new ValrolorRequest(GetErrorMessage(valrolorUrl), DateTime.Now, valrolorUrl, ""));
                }
                // The server is marked down whether or not a payload was queued; GetValrolorUp and
                // IsAllValrolorServerDown read this flag.
                UpdateValrolorServerStatus(valrolorUrl, false);
            }
            catch (Exception ex)
            {
                log.Error("Failed to add Error data in Queue" + ex.Message);
            }
        }

        /// <summary>
        /// Update Valrolor Server Status
        /// </summary>
        /// <param name="valrolorUrl">valrolor Url</param>
        /// <param name="status">valrolor server status</param>
        private void UpdateValrolorServerStatus(string valrolorUrl, bool status)
        {
            try
            {
                // Matches on the derived Url stored by SendToValrolor; an unknown URL only
                // produces a debug log line.
                var serverStatus = Config.Default.ScomConnectorConfig.ValrolorServers.Where(o => o.Url.Equals(valrolorUrl)).FirstOrDefault();
                if (serverStatus != null)
                {
                    serverStatus.IsConnected = status;
                    log.Debug(string.Format("Valrolor Server {0} status update to {1}", valrolorUrl, status));
                }
                else
                {
                    log.Debug(string.Format("Failed to update Valrolor Server {0} status to {1}", valrolorUrl, status));
                }
            }
            catch (Exception ex)
            {
                log.Error("Failed to update Valrolor Server Status " + ex.Message);
            }
        }

        /// <summary>
        /// Create Error message
        /// </summary>
        /// <returns>error message</returns>
        private string GetErrorMessage(string valrolorUrl)
        {
            string jsonString = string.Empty;
            try
            {
                // Same payload shape as ScomStatusService.GenerateErrorString, but with this
                // instance's errorId and a description naming the failed URL.
                string json = JsonConvert.SerializeObject(new ValrolorError()
                {
                    events = new List<Event>()
                    {
                        new Event
                        {
                            Id = errorId,
                            Name = Config.Default.ScomConnectorConfig.ConnectorName,
                            MonitoringObjectDisplayName = Config.Default.ScomConnectorConfig.ConnectorDisplayName,
                            Severity = 5,
                            LastModified = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fff"),
                            Description = string.Format("Failed to send Events on REST Url {0}", valrolorUrl),
                            AlertDetails = new AlertDetails { ErrorMessage = string.Format("Failed to send Events on REST Url {0}", valrolorUrl)},
                            LamInstanceName = Config.Default.ScomConnectorConfig.ConnectorName,
                            ValrolorConnector = new ValrolorConnector { SCOMType = "Alert", ConnectorAddress = Config.Default.ScomConnectorConfig.SCOMConnectorRestUrl }
                        }
                    }
                });
                jsonString = removeControlCharacters(json);
                log.Error("Error Json created: " + jsonString);
            }
            catch (Exception ex)
            {
                log.Error("Failed to create Valrolor Error object: " + ex.Message);
                throw ex;
            }
            return jsonString;
        }

        /// <summary>
        /// Update Config only if all the Valrolor servers are connected
        /// </summary>
        /// <param name="valrolorRequest">valrolorRequest</param>
        private void UpdateConfigForLastPollTime(ValrolorRequest valrolorRequest)
        {
            try
            {
                // Only "Alert" and "Event" items move poll times and counters; error payloads and
                // other types are dequeued without any config change. Example: an "Alert" item
                // with Count 25 adds 25 to AlertCount and sets LastPollTimeAlert to its
                // LastPollTime.
                if (valrolorRequest.Type.Equals("Alert"))
                {
                    // A throw here happens before RemoveData in SendToValrolor, so the item stays
                    // queued and the round counts as failed.
                    Config.Default.ScomLastPollTimeConfig.LastPollTimeAlert = valrolorRequest.LastPollTime;
                    Config.Default.AlertCount += valrolorRequest.Count;

                }
                else if (valrolorRequest.Type.Equals("Event"))
                {
                    Config.Default.ScomLastPollTimeConfig.LastPollTimeEvent = valrolorRequest.LastPollTime;
                    Config.Default.EventsCount += valrolorRequest.Count;
                }
            }
            catch (Exception ex)
            {
                log.Error("Failed to update config" + ex.Message);
                throw ex;
            }
        }

        /// <summary>
        /// Get Http WebRequest
        /// </summary>
        /// <param name="valrolorServer">Valrolor Server</param>
        /// <returns>WebRequest</returns>
        private HttpWebRequest GetHttpWebRequest(ValrolorServerDetail valrolorServer)
        {
            try
            {
                // Create a request using a URL that can receive a POST. 
                HttpWebRequest request = (HttpWebRequest)HttpWebRequest.Create(new Uri(valrolorServer.Url));

                if (valrolorServer.IsProxyRequired)
                {
                    // The proxy is addressed over http with the configured IP and port; a port
                    // that is not a number makes Convert.ToInt32 throw. The second WebProxy
                    // argument bypasses the proxy for local addresses.
                    var proxy = new Uri(string.Format("http://{0}:{1}", valrolorServer.ValrolorProxyIP, Convert.ToInt32(valrolorServer.ValrolorProxyPort)));
                    var credentials = new NetworkCredential(valrolorServer.ProxyUsername, valrolorServer.ProxyPassword);
                    request.Proxy = new WebProxy(proxy, true, null, credentials);
                }

                request.Method = "POST";
                request.ContentType = "application/json";

                // For https, TLS 1.2 is set on ServicePointManager, which applies process-wide;
                // with a public key file configured, that file is loaded and, only if its chain
                // builds, attached as a client certificate, otherwise the request goes ahead
                // without it.
                if (valrolorServer.Url.StartsWith("https", StringComparison.OrdinalIgnoreCase))
                {
                    if (string.IsNullOrEmpty(valrolorServer.ValrolorPublicKey))
                    {
                        log.Debug("Establishing SSL Connection, No Certificate");

                        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                    }
                    else
                    {
                        X509Certificate certificate = X509Certificate.CreateFromCertFile(valrolorServer.ValrolorPublicKey);
                        if (SSLCertAuth(certificate))
                        {
                            log.Debug("Establishing SSL Connection with Authentication Certificate");
                            request.ClientCertificates.Add(certificate);
                        }

                    }

                }
                // KeepAlive lets later items to the same server reuse the connection; redirects
                // are followed automatically.
                request.KeepAlive = true;
                request.AllowAutoRedirect = true;
                log.Debug("HttpWebRequest Created Successfully!");
                return request;
            }
            catch (Exception ex)
            {
                log.Error("Failed to create HttpWebRequest: " + ex.Message);
                throw ex;
            }


        }

        /// <summary>
        /// Auth X509 certificate
        /// </summary>
        /// <param name="certificate">X509Certificate</param>
        /// <returns>true or false</returns>
        private bool SSLCertAuth(X509Certificate certificate)
        {
            bool isCertVerified = false;
            try
            {
                X509Chain chain = new X509Chain();
                // The chain may end at an unknown root and revocation is not checked, so a
                // self-signed certificate file still builds.
                chain.ChainPolicy.VerificationFlags = X509VerificationFlags.AllowUnknownCertificateAuthority;
                chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
                chain.ChainPolicy.RevocationFlag = X509RevocationFlag.ExcludeRoot;
                if (chain.Build(new X509Certificate2(certificate)))
                {
                    // Installs a process-wide server certificate callback: a server certificate is
                    // accepted when the platform found no policy errors or when its hash equals
                    // that of the configured certificate. Being global, the callback from the last
                    // certificate verified applies to every later HTTPS request in the process.
                    ServicePointManager.ServerCertificateValidationCallback = new RemoteCertificateValidationCallback(
                              delegate (object sender, X509Certificate cert, X509Chain serverChain, SslPolicyErrors sslPolicyErrors)
                              {
                                  return sslPolicyErrors == SslPolicyErrors.None
                                      || (cert != null && cert.GetCertHashString() == certificate.GetCertHashString());
                              });

                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                    isCertVerified = true;

                }
            }
            catch (Exception ex)
            {
                log.Error("Not able to verify X509 certificate: " + ex.Message);
            }
            // false when the chain does not build or verification throws.
            return isCertVerified;
        }

        /// <summary>
        /// Remove control characters
        /// </summary>
        /// <param name="inString">input text</param>
        /// <returns>text without control characters</returns>
        private string removeControlCharacters(String inString)
        {
            // Same filter as ScomStatusService.RemoveControlCharacters, without its logging; null
            // stays null.
            if (inString == null) return null;
            StringBuilder newString = new StringBuilder();
            char ch;

            for (int i = 0; i < inString.Length; i++)
            {

                ch = inString[i];

                if (!Char.IsControl(ch))
                {
                    newString.Append(ch);
                }
            }
            return newString.ToString();
        }

    }
}
