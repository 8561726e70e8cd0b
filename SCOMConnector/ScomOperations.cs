/*
 * Polls SCOM servers chosen by their configured Priority and fails over among them.
 * ProcessScomOperations opens a connection, registers it in the shared ScomConnectionList and
 * starts a timer whose callback, ProcessAlerts, polls alerts and events for the current priority
 * while this connector instance is the active one. A failure drops the connection from the shared
 * list and counts a retry. Once the configured limit is reached, the code queues a SCOM-down
 * message on ValrolorQueue and moves to the next priority through GetCurrentPriority, or invokes
 * the ConnectorException callback at the last priority. StopScomOperations stops the connection
 * and disposes the timers.
 */
using log4net;
using Microsoft.EnterpriseManagement.Monitoring;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using ConnectorUtil;
namespace SCOMConnector
{
    /// <summary>
    /// Callback with no arguments that ProcessAlerts invokes when retries run out while the current
    /// priority equals the number of configured servers.
    /// </summary>
    public delegate void ConnectorException();

    public class ScomOperations
    {
        /// <summary>
        /// Timer Thread to execute Alert Processes
        /// </summary>
        private Timer alertThread;

        /// <summary>
        /// Thread to execute Event Processes
        /// </summary>
        private Timer eventThread;

        /// <summary>
        /// SCOM Operation handler class object
        /// </summary>
        private ScomConnection scomConnection;
        private ValrolorConnection valrolorConnection;
        private ConnectorException connectorException;

        public ScomOperations(ValrolorConnection valrolorConnection)
        {
            this.valrolorConnection = valrolorConnection;

        }
        /// <summary>
        /// Chains to the single-argument constructor and then stores the callback; only this
        /// overload sets connectorException.
        /// </summary>
        public ScomOperations(ConnectorException connectorException, ValrolorConnection valrolorConnection) : this(valrolorConnection)
        {
            this.connectorException = connectorException;
            
        }
        /// <summary>
        /// Process SCOM Operations with or without RMS Emulator based on
        /// the given parameters
        /// </summary>
        /// <param name="scomServerDetails">SCOM Server Details</param>
        public void ProcessScomOperations(ScomServerDetail scomServerDetails)
        {
            try
            {
                // Create Connection with SCOM
                scomConnection = new ScomConnection(scomServerDetails);
                // Registering the connection lets ProcessAlerts reuse it by address instead of
                // opening a second connection to the same host.
                ScomConnectionList.ScomConnections.Add(scomConnection);
                // Polling starts only after the connection exists, because the timer callback
                // reads scomConnection on its first tick one second later.
                InitializeAlertPoll();

                log.Info("SCOM Operations started successfully for Server: " + scomServerDetails.ScomAddressHost);
            }
            catch (Exception ex)
            {
                log.Error(string.Format("Failed to Process SCOM Operations for Server {0} : {1}", scomServerDetails?.ScomAddressHost, ex.Message));
                throw ex;
            }
        }

        /// <summary>
        /// Stop SCOM Operations
        /// </summary>
        public void StopScomOperations()
        {
            // Stops the connection first and then disposes the timers so no further ticks are
            // scheduled; the fields are set to null so a repeated call skips the disposals.
            try
            {
                //Stop Connectivity And Disconnect
                if (scomConnection!=null)
                {
                    scomConnection.StopScomServerConnection();
                    log.Info("SCOM Operations Stopped for Server " + scomConnection.ScomAddress);
                }
                // Stop Alert thread
                if (alertThread != null)
                    alertThread.Dispose();

                // Stop Event thread
                if (eventThread != null)
                    eventThread.Dispose();

                alertThread = null;
                eventThread = null;
              
            }
            catch (Exception ex)
            {
                log.Error("Failed to stop SCOM Operations" + ex.Message);
                throw ex;
            }
        }
        /// <summary>
        /// Failover state kept across timer ticks: priority selects the server to poll and starts
        /// at Priority 1, pollCount rests at 1 between polls, retryCount counts failed ticks from
        /// 1, and nextPriority stays 0 until the first successful poll sets it to 1.
        /// </summary>
        private int priority = 1;
        private int pollCount = 1;
        private int retryCount = 1;
        private int nextPriority = 0;
        /// <summary>
        /// After any successful poll (nextPriority 1), a move from a priority other than 1 returns
        /// straight to 1; otherwise the priority advances by one and wraps after the last server.
        /// With three servers and no success yet the moves are 1→2, 2→3, 3→1; after a success they
        /// are 1→2, then 2→1.
        /// </summary>
        private int GetCurrentPriority(int prevPriority)
        {
            log.Debug("Prev Priority: "+prevPriority);
            if (prevPriority!=1 && nextPriority== 1)
            {
                return 1;
            }
            if (prevPriority == Config.Default.ScomConnectorConfig.ScomServers.Count)
            {
                return 1;
            }
            else
            {
                return prevPriority + 1;
            }
        }
        /// <summary>
        /// Timer callback that polls the server at the current priority. A tick is skipped while
        /// the connection is still waiting for a server response. Polling also needs this instance
        /// to be the active connector and the connection to report connected and actively polling;
        /// otherwise the tick does nothing and counts no retry.
        /// </summary>
        private void ProcessAlerts(Object obj)
        {
            if (!scomConnection.IsWaitingServerResponse)
            {
                bool isPollCounted = false;
                log.Debug("Priority is " + priority);
                // GetCurrentPriority only yields values from 1 up to the server count, so lookups
                // here range over those priorities.
                var scomServerDetails = Config.Default.ScomConnectorConfig.ScomServers.Where(s => s.Priority.Equals(priority)).FirstOrDefault();
                log.DebugFormat("Activated Server HostName {0}, Priority {1}", scomServerDetails.ScomAddressHost, scomServerDetails.Priority);
                try
                {
                    // Reuses the registered connection for this host when there is one. Otherwise
                    // it creates a new connection, which joins the shared list only once it is
                    // found connected and polling below.
                    if (ScomConnectionList.ScomConnections == null || ScomConnectionList.ScomConnections.Count <= 0 || ScomConnectionList.ScomConnections.Where(s => s.ScomAddress.Equals(scomServerDetails.ScomAddressHost)).Count() <= 0)
                    {
                        scomConnection = new ScomConnection(scomServerDetails);
                    }
                    else
                    {
                        scomConnection = ScomConnectionList.ScomConnections.Where(s => s.ScomAddress.Equals(scomServerDetails.ScomAddressHost)).FirstOrDefault();
                    }
                    log.DebugFormat("SCOM Address {0}, Priority {1}", scomConnection.ScomAddress, scomServerDetails.Priority);

                    if (IsActiveConnector() && (scomConnection.IsConnected) && (scomConnection.IsActivePolling))
                    {
                        if (ScomConnectionList.ScomConnections.Where(s => s.ScomAddress.Equals(scomConnection.ScomAddress)).Count() == 0)
                            ScomConnectionList.ScomConnections.Add(scomConnection);
                        // pollCount is raised on entry and lowered when the poll ends, here or in
                        // the catch below. Polls that are still running leave it raised, and once
                        // it passes MaxPollRetryAttempt the server is treated as stuck.
                        Interlocked.Increment(ref pollCount);
                        isPollCounted = true;
                        log.Debug("ProcessAlerts, Poll Retry Count increased to - " + pollCount);
                        // Starting from 1, with MaxPollRetryAttempt 3, this tick brings the count
                        // to 2 when no poll is outstanding. It reaches 4 when two earlier polls
                        // are still counted, and 4 trips the check.
                        if (pollCount > Config.Default.ScomConnectorConfig.MaxPollRetryAttempt)
                        {
                            // IsActivePolling has to be false before SendErrorJsonToValrolor runs,
                            // because that method only queues a message for inactive connections.
                            scomConnection.IsActivePolling = false;
                            SendErrorJsonToValrolor(alertThread, scomConnection);
                            // This method's own catch handles the throw, so a stuck server also
                            // counts as a failed attempt and is dropped from the shared list.
                            throw new Exception(string.Format("SCOM Server {0} is taking longer than expected time to Process Alerts and Events.", scomConnection.ScomAddress));
                        }

                        if (Config.Default.ScomConnectorConfig.IsActiveAlertPolling)
                            scomConnection.ProcessScomAlerts();

                        if (Config.Default.ScomConnectorConfig.IsActiveEventPolling)
                            scomConnection.ProcessScomEvents();

                        Interlocked.Decrement(ref pollCount);
                        log.Debug("ProcessAlerts, Poll Retry Count decreased to - " + pollCount);

                        log.Debug("Alert Processed");
                        // A complete poll resets the retry count and sets nextPriority, so a later
                        // failover away from a backup server goes back to priority 1.
                        retryCount = 1;
                        nextPriority = 1;
                    }
                }
                catch (Exception e)
                {
                    log.Error("Failed to Process Alerts: " + e.Message);
                    // Undoes only the increment this tick made; an exception raised before the
                    // increment leaves the count at its baseline.
                    if (isPollCounted)
                        Interlocked.Decrement(ref pollCount);
                    // Removing the failed connection makes the next tick build a new
                    // ScomConnection for the same host instead of reusing this one.
                    if (ScomConnectionList.ScomConnections != null && ScomConnectionList.ScomConnections.Count > 0 && scomConnection != null)
                    {
                        var failedConnection = ScomConnectionList.ScomConnections.Where(s => s.ScomAddress.Equals(scomConnection.ScomAddress)).FirstOrDefault();
                        if (failedConnection != null)
                            ScomConnectionList.ScomConnections.Remove(failedConnection);
                    }
                    log.InfoFormat("Retry attempt {0} for SCOM Server {1}", retryCount, scomConnection.ScomAddress);
                    retryCount++;
                    // With AmountOfTimeouts 3, retryCount goes to 2, 3 and 4 over three failures,
                    // and the third failure takes this branch.
                    if (Config.Default.ScomConnectorConfig.AmountOfTimeouts > 0 && retryCount > Config.Default.ScomConnectorConfig.AmountOfTimeouts)
                    {
                        
                        // SendErrorJsonToValrolor queues nothing unless IsActivePolling is already
                        // false on this connection.
                        SendErrorJsonToValrolor(alertThread, scomConnection);
                        retryCount = 1;
                        // At the last priority the callback runs and priority is not advanced in
                        // this branch.
                        if (priority == Config.Default.ScomConnectorConfig.ScomServers.Count)
                        {
                            log.Error("Retry attempt exhausted, failed to connect with any SCOM Server.");
                            connectorException();                            
                        }
                        else
                        {
                            priority = GetCurrentPriority(priority);
                        }
                    }
                    else if (Config.Default.ScomConnectorConfig.AmountOfTimeouts <= 0)
                    {
                        if(priority == Config.Default.ScomConnectorConfig.ScomServers.Count)
                        {
                            SendErrorJsonToValrolor(alertThread, scomConnection, true);
                        }
                        priority = GetCurrentPriority(priority);
                    }
                }
            }
        }
        /// <summary>
        /// Builds an error text and a detail text naming either this connection's address or, when
        /// isAllScomDown is set, every configured host joined with commas. The connection formats
        /// them, and the result is queued on ValrolorQueue with the tag SCOMNOTCONNECTED and this
        /// connection's address. Errors are logged and rethrown.
        /// </summary>
        private void SendErrorJsonToValrolor(Timer activeThread, ScomConnection scomConnection, bool isAllScomDown = false)
        {
            try
            {
                if (!scomConnection.IsActivePolling)
                {
                    string error = "Failed to connect with SCOM Server " + (isAllScomDown ?
                                    string.Join(", ", Config.Default.ScomConnectorConfig.ScomServers.Select(s => s.ScomAddressHost)) :
                                    scomConnection.ScomAddress);
                    string detail = @"SCOM Server " + (isAllScomDown ?
                                    string.Join(", ", Config.Default.ScomConnectorConfig.ScomServers.Select(s => s.ScomAddressHost)) :
                                    scomConnection.ScomAddress) + @" is down, Please take necessary action.";
                    string generateString = scomConnection.GenerateErrorString(error, detail);
                    ValrolorQueue.Instance.AddData(new ValrolorRequest(generateString, DateTime.Now, "SCOMNOTCONNECTED",
                                            scomConnection.ScomAddress));
                    log.Error(error);
                }
            }
            catch (Exception ex)
            {
                log.Error("Failed to send SCOM Down Message to Valrolor: " + ex.Message);
                throw ex;
            }
        }

        private void ProcessEvents(Object obj)
        {
        }


        /// <summary>
        /// A primary is active while the primary-running flag is set. A secondary is active only
        /// while the primary-running flag is clear and the secondary-running flag is set, so a
        /// secondary with primary false and secondary true returns true, and every other secondary
        /// combination returns false.
        /// </summary>
        private bool IsActiveConnector()
        {
            try
            {
                bool isActiveConnector = false;
                if (Config.Default.ScomConnectorConfig.IsPrimary && Config.Default.ScomLastPollTimeConfig.IsPrimaryConnectorRunning)
                {
                    isActiveConnector = true;
                }
                else if (!Config.Default.ScomConnectorConfig.IsPrimary && !Config.Default.ScomLastPollTimeConfig.IsPrimaryConnectorRunning && Config.Default.ScomLastPollTimeConfig.IsSecondaryConnectorRunning)
                {
                    isActiveConnector = true;
                }
                log.InfoFormat("Connector Activated: {0}", isActiveConnector);
                return isActiveConnector;

            }
            catch (Exception ex)
            {
                log.ErrorFormat("Failed to get active connector {0} ", ex.Message);
                throw ex;
            }
        }

        /// <summary>
        /// Create an alert thread for processing alert
        /// </summary>
        private void InitializeAlertPoll()
        {
            try
            {
                // With alert polling disabled no timer is created, so ProcessAlerts never runs,
                // and event polling, which runs from the same tick, does not run either.
                if (Config.Default.ScomConnectorConfig.IsActiveAlertPolling)
                {
                    log.Info("Alert Polling Started ");
                    // The first tick comes after 1000 ms and then every AlertPollCycleTime
                    // seconds, so a value of 30 gives a 30000 ms period; the field keeps the Timer
                    // reachable while it polls.
                    alertThread = new Timer(ProcessAlerts, null, 1000, (Config.Default.ScomConnectorConfig.AlertPollCycleTime * 1000));
                    alertThread.InitializeLifetimeService();
                    GC.KeepAlive(alertThread);
                }
            }
            catch (Exception ex)
            {
                log.Error("Failed to Initialize Alert Poll: " + ex.Message);
                throw ex;
            }
        }

        /// <summary>
        /// Create an event thread for processing events
        /// </summary>
        private void InitializeEventPoll()
        {
            try
            {
                if (Config.Default.ScomConnectorConfig.IsActiveEventPolling)
                {
                    // Same schedule as the alert timer, using EventPollCycleTime seconds and
                    // ProcessEvents as the callback.
                    eventThread = new Timer(ProcessEvents, null, 1000, (Config.Default.ScomConnectorConfig.EventPollCycleTime * 1000));
                    eventThread.InitializeLifetimeService();
                    log.Info("Event Polling Started ");
                    GC.KeepAlive(eventThread);
                }
            }
            catch (Exception ex)
            {
                log.Error("Failed to Initialize Event Poll: " + ex.Message);
                throw ex;
            }
        }

        /// <summary>
        /// Track and log all messages
        /// </summary>
        private static readonly ILog log = LogManager.GetLogger("FileLogger");
    }
}
