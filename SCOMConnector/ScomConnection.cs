/*
 * Keeps one connection per SCOM management server in a shared static list, and through each
 * connection polls that server for alerts and events and writes alert resolution states back. The
 * IsConnected getter must be read before ProcessScomAlerts, ProcessScomEvents or ScomUpdate,
 * because only that getter creates the management group those methods call; a failed connect
 * switches IsActivePolling off and rethrows. Each poll filters on a last poll time kept in
 * Config.Default. It queues one ValrolorRequest carrying the JSON body, the newest item time and
 * the item count, so nothing is queued when the server returns no items. IsWaitingServerResponse
 * is true only while a poll waits for the server's reply.
 */
using ConnectorUtil;
using log4net;
using Microsoft.EnterpriseManagement;
using Microsoft.EnterpriseManagement.Monitoring;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security;

namespace SCOMConnector
{
    /// <summary>
    /// Connections to the SCOM management servers that are in use
    /// </summary>
    public static class ScomConnectionList
    {
        /// <summary>
        /// One list for the whole process; callers add the connections, as the REST tests do before
        /// starting the RestServer.
        /// </summary>
        private static readonly List<ScomConnection> scomConnections = new List<ScomConnection>();

        public static List<ScomConnection> ScomConnections
        {
            get { return scomConnections; }
        }
    }

    /// <summary>
    /// Connection to one SCOM management server; it connects on first use of IsConnected and
    /// queues the alerts and events it reads for the Valrolor servers.
    /// </summary>
    public class ScomConnection
    {
        private static readonly ILog log = LogManager.GetLogger("FileLogger");

        /// <summary>
        /// Resolution states of SCOM alerts by the status name a Valrolor server sends
        /// </summary>
        private static readonly Dictionary<string, byte> resolutionStates = new Dictionary<string, byte>(StringComparer.OrdinalIgnoreCase)
        {
            { "New", 0 }, { "Acknowledged", 249 }, { "Resolved", 254 }, { "Closed", 255 }
        };

        /// <summary>
        /// Source of the host and the credentials; ScomAddress reads its ScomAddressHost.
        /// </summary>
        private ScomServerDetail scomServerDetail;

        /// <summary>
        /// Null until IsConnected is first read; later reads reuse it while it is still connected
        /// and replace it once it has dropped.
        /// </summary>
        private ManagementGroup managementGroup;

        public ScomConnection(ScomServerDetail scomServerDetail)
        {
            this.scomServerDetail = scomServerDetail;
            // New connections start with polling on; in this class only a failed connect turns it
            // off.
            IsActivePolling = true;
        }

        public string ScomAddress
        {
            get { return scomServerDetail.ScomAddressHost; }
        }

        public bool IsActivePolling { get; set; }

        public bool IsWaitingServerResponse { get; private set; }

        public bool IsManagementGroupConnected
        {
            get { return managementGroup != null && managementGroup.IsConnected; }
        }

        /// <summary>
        /// Connects to the management server when not yet connected
        /// </summary>
        public bool IsConnected
        {
            get
            {
                try
                {
                    if (!IsManagementGroupConnected)
                    {
                        ManagementGroupConnectionSettings settings = new ManagementGroupConnectionSettings(ScomAddress);
                        // With WinAuthOverride set, the settings carry only the host and no
                        // credentials; otherwise the stored domain, user and password are applied.
                        if (!Config.Default.ScomConnectorConfig.WinAuthOverride)
                        {
                            settings.Domain = scomServerDetail.Domain;
                            settings.UserName = scomServerDetail.UserId;
                            settings.Password = new SecureString();
                            // A null password becomes an empty SecureString instead of failing in
                            // the loop.
                            foreach (char c in scomServerDetail.Password ?? string.Empty)
                                settings.Password.AppendChar(c);
                        }
                        managementGroup = ManagementGroup.Connect(settings);
                        log.Info("Connected to SCOM Server " + ScomAddress);
                    }
                    return managementGroup.IsConnected;
                }
                catch (Exception ex)
                {
                    // Polling is turned off for this server before the error is rethrown, so the
                    // caller still sees the failure.
                    IsActivePolling = false;
                    log.ErrorFormat("Failed to connect with SCOM Server {0}: {1}", ScomAddress, ex.Message);
                    throw ex;
                }
            }
        }

        /// <summary>
        /// Queues the alerts changed since the last alert poll
        /// </summary>
        public void ProcessScomAlerts()
        {
            try
            {
                IsWaitingServerResponse = true;
                // The filter is strictly greater than the last alert poll time, so an alert last
                // modified exactly at the stored time is not fetched again.
                IList<MonitoringAlert> alerts = managementGroup.GetMonitoringAlerts(new MonitoringAlertCriteria(
                    "LastModified > '" + FormatCriteriaDate(Config.Default.ScomLastPollTimeConfig.LastPollTimeAlert) + "'"));
                IsWaitingServerResponse = false;
                log.DebugFormat("{0} alerts received from SCOM Server {1}", alerts.Count, ScomAddress);
                if (alerts.Count > 0)
                {
                    // The newest LastModified goes with the request; for example, alerts modified
                    // at 10:00:01 and 10:00:05 give 10:00:05. Max is reached only with at least
                    // one alert, since it throws on an empty list.
                    ValrolorQueue.Instance.AddData(new ValrolorRequest(new AlertBody(alerts, ScomAddress).GetHTTPAlertJson(),
                        alerts.Max(a => a.LastModified), "Alert", ScomAddress, alerts.Count));
                }
            }
            catch (Exception ex)
            {
                IsWaitingServerResponse = false;
                log.ErrorFormat("Failed to process alerts of SCOM Server {0}: {1}", ScomAddress, ex.Message);
                throw ex;
            }
        }

        /// <summary>
        /// Queues the events added since the last event poll
        /// </summary>
        public void ProcessScomEvents()
        {
            try
            {
                IsWaitingServerResponse = true;
                // Same scheme as the alert poll, but keyed on TimeAdded and the separate last
                // event poll time.
                IList<MonitoringEvent> events = managementGroup.GetMonitoringEvents(new MonitoringEventCriteria(
                    "TimeAdded > '" + FormatCriteriaDate(Config.Default.ScomLastPollTimeConfig.LastPollTimeEvent) + "'"));
                IsWaitingServerResponse = false;
                log.DebugFormat("{0} events received from SCOM Server {1}", events.Count, ScomAddress);
                if (events.Count > 0)
                {
                    ValrolorQueue.Instance.AddData(new ValrolorRequest(new EventBody(events, ScomAddress).GetHTTPEventJson(),
                        events.Max(e => e.TimeAdded), "Event", ScomAddress, events.Count));
                }
            }
            catch (Exception ex)
            {
                IsWaitingServerResponse = false;
                log.ErrorFormat("Failed to process events of SCOM Server {0}: {1}", ScomAddress, ex.Message);
                throw ex;
            }
        }

        /// <summary>
        /// Sets the resolution state of an alert from the status sent by a Valrolor server
        /// </summary>
        public bool ScomUpdate(string id, string status)
        {
            try
            {
                byte resolutionState;
                Guid alertId;
                // A null status is rejected before TryGetValue, which would throw on a null key.
                // The lookup ignores case, so "resolved" gives 254. An unlisted status such as
                // "Open", or an id that is not a GUID, returns false without contacting the
                // server.
                if (status == null || !resolutionStates.TryGetValue(status, out resolutionState) || !Guid.TryParse(id, out alertId))
                {
                    log.ErrorFormat("Unknown alert {0} or status {1}", id, status);
                    return false;
                }
                // The parsed Guid, not the raw id text, goes into the criteria. FirstOrDefault
                // gives null when no alert has that id.
                MonitoringAlert alert = managementGroup.GetMonitoringAlerts(new MonitoringAlertCriteria("Id = '" + alertId + "'")).FirstOrDefault();
                if (alert == null)
                {
                    log.ErrorFormat("Alert {0} not found on SCOM Server {1}", id, ScomAddress);
                    return false;
                }
                // Update saves the new state with a comment naming the status as sent; for
                // example, "Closed" stores 255.
                alert.ResolutionState = resolutionState;
                alert.Update("Resolution state set to " + status + " by Valrolor");
                return true;
            }
            catch (Exception ex)
            {
                // Unknown input returns false, but server failures are logged and rethrown.
                log.ErrorFormat("Failed to update alert {0} on SCOM Server {1}: {2}", id, ScomAddress, ex.Message);
                throw ex;
            }
        }

        /// <summary>
        /// Disconnects from the management server
        /// </summary>
        public void StopScomServerConnection()
        {
            // Without a prior connect there is nothing to disconnect, yet the disconnect is still
            // logged.
            if (managementGroup != null)
                managementGroup.Disconnect();
            log.Info("Disconnected from SCOM Server " + ScomAddress);
        }

        /// <summary>
        /// Valrolor error event of this connector
        /// </summary>
        public string GenerateErrorString(string error, string detail)
        {
            // A new ScomStatusService is created for each call.
            return new ScomStatusService().GenerateErrorString(error, detail);
        }

        private string FormatCriteriaDate(DateTime date)
        {
            // Formats with the invariant culture, so the criteria date text does not change with
            // the machine's locale; the pattern itself comes from PollCriteriaDateFormat.
            return date.ToString(Config.Default.ScomConnectorConfig.PollCriteriaDateFormat, CultureInfo.InvariantCulture);
        }
    }
}
