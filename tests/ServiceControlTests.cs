/*
 * Checks the start and stop paths of the connector service and the HA service, calling their
 * OnStart, OnStop and timer handler methods through reflection. Connector settings and poll times
 * are written as JSON into the Configs folder next to the test binaries. A fresh folder behind
 * SERVICE_STANDIN_DIR starts each test, and Support.InstallServices runs the install program so
 * that the services count as installed. A connector counts as up when its REST URL answers at
 * /connector_status/.
 */
using ConnectorUtil;
using MCMService;
using Newtonsoft.Json;
using SCOMConnector;
using System;
using System.Linq;
using System.Net;
using Xunit;

namespace Tests
{
    public class ServiceControlTests
    {
        [Fact]
        public void ConnectorStartSendsThePrimaryStatusToTheSiblingOnlyWhenTheHAServiceIsInstalled()
        {
            // A fresh folder means no service counts as installed until InstallServices runs.
            Support.NewFolder("SERVICE_STANDIN_DIR");
            SCOMLastPollTimeConfig siblingStatus = new SCOMLastPollTimeConfig { LastPollTimeAlert = new DateTime(2026, 12, 3) };
            // The reply is serialized twice, so the sibling answers with a JSON string that itself
            // holds the poll time JSON; the connector is expected to take LastPollTimeAlert from
            // it.
            using (Listener sibling = new Listener(JsonConvert.SerializeObject(JsonConvert.SerializeObject(siblingStatus))))
            {
                StartAndStopConnector(sibling);
                // Before installation the connector posts nothing to its sibling.
                Assert.Empty(sibling.Bodies);

                Support.InstallServices();
                StartAndStopConnector(sibling);
                // After installation exactly one body reaches the sibling, a poll time config with
                // IsPrimaryConnectorRunning set, and the sibling's alert poll time replaces the
                // local one.
                Assert.True(JsonConvert.DeserializeObject<SCOMLastPollTimeConfig>(sibling.Bodies.Single()).IsPrimaryConnectorRunning);
                Assert.Equal(siblingStatus.LastPollTimeAlert, SCOMConnector.Config.Default.ScomLastPollTimeConfig.LastPollTimeAlert);
            }
        }

        [Fact]
        public void HAServiceStartsAndStopsTheInstalledConnector()
        {
            Support.NewFolder("SERVICE_STANDIN_DIR");
            string status = WriteConnectorConfigs(true, new SCOMLastPollTimeConfig()) + "/connector_status/";
            MCMService.Config.Default.MCMServiceConfig = new MCMServiceConfig { ConnectorName = "SCOMConnector" };
            ScomServiceMethodsHA ha = new ScomServiceMethodsHA();

            // Before installation starting fails; after it, each call reports the service state,
            // and these exact strings are what the assertions compare.
            Assert.Equal("Failed to start Service", ha.StartService());
            Support.InstallServices();
            Assert.Equal("Service is already stoped", ha.StopService());
            Assert.Equal("Service has been started", ha.StartService());
            Assert.True(Support.WaitFor(() => Answers(status)));
            Assert.Equal("Service is already running", ha.StartService());
            Assert.Equal("Service has been stoped", ha.StopService());
            // Stopping may finish after StopService returns, so the test waits until a further
            // stop reports the service as already stopped and the status URL stops answering.
            Assert.True(Support.WaitFor(() => ha.StopService() == "Service is already stoped"));
            Assert.True(Support.WaitFor(() => !Answers(status)));
        }

        [Fact]
        public void MonitorServesThePrimaryStatusAndActivatesTheSecondaryWhenTheSiblingIsGone()
        {
            Support.NewFolder("SERVICE_STANDIN_DIR");
            // The connector is configured as secondary, with poll times saying the primary is
            // running.
            string connectorUrl = WriteConnectorConfigs(false, new SCOMLastPollTimeConfig { IsPrimaryConnectorRunning = true });
            Support.InstallServices();
            ValrolorConnectorMonitorService monitor = new ValrolorConnectorMonitorService();
            // Two fresh loopback ports: one for this HA service and one for a sibling HA URL that
            // nothing serves, so the sibling always looks gone.
            MCMServiceConfig haConfig = new MCMServiceConfig
            {
                IsHaPrimary = true, HaServiceUrl = "http://localhost:" + Support.FreePort() + "/",
                SiblingHaUrl = "http://localhost:" + Support.FreePort(), ConnectorUrl = connectorUrl, ConnectorName = "SCOMConnector"
            };
            MCMService.Config.Default.MCMServiceConfig = haConfig;
            Assert.Equal("Service has been started", new ScomServiceMethodsHA().StartService());
            Func<SCOMLastPollTimeConfig> connectorStatus = () => JsonConvert.DeserializeObject<SCOMLastPollTimeConfig>(
                JsonConvert.DeserializeObject<string>(Support.Get(connectorUrl + "/connector_status/")));
            // Passing an array holding one null gives OnStart a single null argument rather than
            // no arguments.
            Support.Call(monitor, "OnStart", new object[] { null });
            try
            {
                Assert.True(Support.WaitFor(() => Answers(connectorUrl + "/connector_status/")));
                // Calling the timer handler with a null sender and null args runs one monitor
                // cycle at once instead of waiting on the timer.
                Support.Call(monitor, "ScomConnectorPoll_Elapsed", null, null);
                // While primary, the HA service hands out the connector's status body unchanged at
                // connector_status_from_ha.
                Assert.Equal(Support.Get(connectorUrl + "/connector_status/"), Support.Get(haConfig.HaServiceUrl + "connector_status_from_ha/"));
                Assert.True(connectorStatus().IsPrimaryConnectorRunning);

                // The next cycle sees this change because MCMService.Config.Default holds this
                // same object.
                haConfig.IsHaPrimary = false;
                Support.Call(monitor, "ScomConnectorPoll_Elapsed", null, null);
                // With the sibling unreachable, the cycle makes the connector report the secondary
                // as running in place of the primary.
                Assert.True(Support.WaitFor(() => !connectorStatus().IsPrimaryConnectorRunning && connectorStatus().IsSecondaryConnectorRunning));
            }
            finally
            {
                Support.Call(monitor, "OnStop");
                new ScomServiceMethodsHA().StopService();
                Support.WaitFor(() => !Answers(connectorUrl + "/connector_status/"));
            }
        }

        /// <summary>
        /// Settings of a connector that runs without SCOM server and Valrolor servers; returns its URL
        /// </summary>
        private static string WriteConnectorConfigs(bool isPrimary, SCOMLastPollTimeConfig pollTime, string siblingConnectorUrl = null)
        {
            ScomConnectorConfig config = Support.NewConfig(Support.ScomServer("scom-none", 1));
            config.IsPrimary = isPrimary;
            // A null sibling URL keeps the one NewConfig picked, on a port nothing listens on.
            config.SiblingConnectorUrl = siblingConnectorUrl ?? config.SiblingConnectorUrl;
            config.AmountOfTimeouts = 100;
            Support.WriteConnectorConfigs(config, pollTime);
            // The trailing slash is trimmed so callers can append paths that start with a slash.
            return config.SCOMConnectorRestUrl.TrimEnd('/');
        }

        private static void StartAndStopConnector(Listener sibling)
        {
            // The connector's sibling URL points at the listener, so anything it sends to its
            // sibling lands in sibling.Bodies.
            string connectorUrl = WriteConnectorConfigs(true, new SCOMLastPollTimeConfig(), sibling.Url.TrimEnd('/'));
            ValrolorConnectorTestService service = new ValrolorConnectorTestService();
            Support.Call(service, "OnStart", new object[] { null });
            // There is no wait here, so the REST endpoint must already answer once OnStart
            // returns.
            Assert.True(Answers(connectorUrl + "/connector_status/"));
            Support.Call(service, "OnStop");
        }

        /// <summary>
        /// Any WebException, an HTTP error status included, counts as not answering; other
        /// exceptions propagate.
        /// </summary>
        private static bool Answers(string url)
        {
            try
            {
                Support.Get(url);
                return true;
            }
            catch (WebException)
            {
                return false;
            }
        }
    }
}
