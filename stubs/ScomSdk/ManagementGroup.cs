// STAND-IN: not SCOM's SDK. A small replacement for the parts of Microsoft.EnterpriseManagement
// that SCOMConnector calls. Its "management server" is one JSON file per server host,
// <host>.json, in the folder named by the environment variable SCOM_STANDIN_DIR (default:
// <temp>/scom-standin), holding that server's "Alerts" and "Events". A host without a file
// can't be connected.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Security;
using Microsoft.EnterpriseManagement.Monitoring;
using Newtonsoft.Json;

namespace Microsoft.EnterpriseManagement
{
    public class ManagementGroupConnectionSettings
    {
        public ManagementGroupConnectionSettings(string serverName)
        {
            ServerName = serverName;
        }

        public string ServerName { get; private set; }

        public string Domain { get; set; }

        public string UserName { get; set; }

        public SecureString Password { get; set; }
    }

    public class ManagementGroup
    {
        private static readonly object fileLock = new object();

        private readonly string serverFile;

        private ManagementGroup(string serverFile)
        {
            this.serverFile = serverFile;
            IsConnected = true;
        }

        public bool IsConnected { get; private set; }

        /// <summary>
        /// This stub's Connect ignores Domain, UserName and Password and only checks that the
        /// host's JSON file exists. The SCOM SDK instead authenticates with those credentials
        /// against the management server.
        /// </summary>
        public static ManagementGroup Connect(ManagementGroupConnectionSettings settings)
        {
            string folder = Environment.GetEnvironmentVariable("SCOM_STANDIN_DIR");
            if (string.IsNullOrEmpty(folder))
                folder = Path.Combine(Path.GetTempPath(), "scom-standin");
            string serverFile = Path.Combine(folder, settings.ServerName + ".json");
            if (!File.Exists(serverFile))
                throw new InvalidOperationException("The management server " + settings.ServerName + " could not be reached.");
            return new ManagementGroup(serverFile);
        }

        public void Disconnect()
        {
            IsConnected = false;
        }

        public ReadOnlyCollection<MonitoringAlert> GetMonitoringAlerts(MonitoringAlertCriteria criteria)
        {
            List<MonitoringAlert> alerts = ReadServer().Alerts.FindAll(criteria.Matches);
            alerts.ForEach(alert => alert.ManagementGroup = this);
            return alerts.AsReadOnly();
        }

        public ReadOnlyCollection<MonitoringEvent> GetMonitoringEvents(MonitoringEventCriteria criteria)
        {
            return ReadServer().Events.FindAll(criteria.Matches).AsReadOnly();
        }

        internal void UpdateAlert(MonitoringAlert alert)
        {
            lock (fileLock)
            {
                ServerData server = ReadServer();
                int index = server.Alerts.FindIndex(a => a.Id == alert.Id);
                if (index < 0)
                    throw new InvalidOperationException("Alert " + alert.Id + " does not exist on the management server.");
                server.Alerts[index] = alert;
                File.WriteAllText(serverFile, JsonConvert.SerializeObject(server, Formatting.Indented));
            }
        }

        private ServerData ReadServer()
        {
            if (!IsConnected)
                throw new InvalidOperationException("Not connected to the management server.");
            lock (fileLock)
            {
                if (!File.Exists(serverFile))
                    throw new InvalidOperationException("The management server is no longer reachable.");
                ServerData server = JsonConvert.DeserializeObject<ServerData>(File.ReadAllText(serverFile));
                server.Alerts = server.Alerts ?? new List<MonitoringAlert>();
                server.Events = server.Events ?? new List<MonitoringEvent>();
                return server;
            }
        }

        private class ServerData
        {
            public List<MonitoringAlert> Alerts { get; set; }

            public List<MonitoringEvent> Events { get; set; }
        }
    }
}
