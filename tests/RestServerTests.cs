/*
 * Starts the connector's RestServer on the configured SCOMConnectorRestUrl and checks its routes
 * over HTTP through Support.Get and Support.Post. Every GET answer is a JSON string holding the
 * value, so it is deserialized once before comparing. The first test sets counters and server
 * lists, then reads each status route. The second runs as secondary: it follows the status posts
 * from the HA service and checks the stored poll state, the notice queued on the switch to
 * passive, and the isolation route.
 */
using ConnectorUtil;
using Newtonsoft.Json;
using SCOMConnector;
using System;
using System.Linq;
using Xunit;

namespace Tests
{
    public class RestServerTests
    {
        [Fact]
        public void StatusRoutesAnswerFromTheSettingsAndConnections()
        {
            ScomConnectorConfig config = Support.NewConfig(Support.ScomServer("scom-rest", 1));
            config.ValrolorServers.Add(new ValrolorServerDetail { ValrolorUrl = "http://valrolor-a/", IsConnected = true });
            config.ValrolorServers.Add(new ValrolorServerDetail { ValrolorIp = "valrolor-b", ValrolorPort = "9000" });
            SCOMConnector.Config.Default.AlertCount = 7;
            SCOMConnector.Config.Default.EventsCount = 3;
            // The connection is added but never connected, so scom_up reports it as Down.
            ScomConnectionList.ScomConnections.Add(new ScomConnection(config.ScomServers[0]));
            new RestServer().Start();
            Func<string, string> get = route => JsonConvert.DeserializeObject<string>(Support.Get(config.SCOMConnectorRestUrl + route));

            Assert.Equal("7", get("alerts_processed/"));
            Assert.Equal("3", get("events_processed/"));
            Assert.Equal("2", get("valrolor_count/"));
            Assert.Equal("1", get("scom_count/"));
            // A server with ValrolorUrl is listed by that URL, one without it by ip:port;
            // IsConnected picks UP or Down.
            Assert.Equal("{\"operations\": [{\"address\": \"http://valrolor-a/\",\"status\": \"UP\"},{\"address\": \"valrolor-b:9000\",\"status\": \"Down\"}]}", get("valrolor_up/"));
            Assert.Equal("{\"operations\": [{\"address\": \"scom-rest\",\"status\": \"Down\"}]}", get("scom_up/"));
            Assert.True(JsonConvert.DeserializeObject<SCOMLastPollTimeConfig>(get("connector_status/")).IsPrimaryConnectorRunning);
        }

        [Fact]
        public void SecondaryFollowsThePrimaryStatusPostedByTheHAService()
        {
            ScomConnectorConfig config = Support.NewConfig();
            config.IsPrimary = false;
            new RestServer().Start();

            // The first post reports primary down and secondary running; the secondary answers OK
            // and stores both flags and the alert poll time as sent.
            Assert.Equal("\"OK\"", Support.Post(config.SCOMConnectorRestUrl + "update_Primary_status/",
                "{\"LastPollTimeAlert\":\"2026-12-01T10:00:00\",\"IsPrimaryConnectorRunning\":false,\"IsSecondaryConnectorRunning\":true}"));
            Assert.False(SCOMConnector.Config.Default.ScomLastPollTimeConfig.IsPrimaryConnectorRunning);
            Assert.True(SCOMConnector.Config.Default.ScomLastPollTimeConfig.IsSecondaryConnectorRunning);
            Assert.Equal(new DateTime(2026, 12, 1, 10, 0, 0), SCOMConnector.Config.Default.ScomLastPollTimeConfig.LastPollTimeAlert);

            // A later post without LastPollTimeAlert keeps the stored time. The reply is the
            // config as JSON text inside a JSON string, hence the double deserialize.
            string reply = Support.Post(config.SCOMConnectorRestUrl + "update_Primary_status/",
                "{\"IsPrimaryConnectorRunning\":true,\"IsSecondaryConnectorRunning\":false}");
            Assert.Equal(new DateTime(2026, 12, 1, 10, 0, 0), JsonConvert.DeserializeObject<SCOMLastPollTimeConfig>(JsonConvert.DeserializeObject<string>(reply)).LastPollTimeAlert);
            Assert.True(SCOMConnector.Config.Default.ScomLastPollTimeConfig.IsPrimaryConnectorRunning);
            // The primary coming back must queue exactly one request, a SECONDARYCONNECTOR notice
            // of the switch to passive.
            ValrolorRequest passive = Support.Drain().Single();
            Assert.Equal("SECONDARYCONNECTOR", passive.Type);
            Assert.Contains("SCOM Connector has switched to Passive state", passive.ScomData);

            // Calling set_isolation_mode turns this secondary into the primary.
            Assert.Equal("Isolation mode has been activated", JsonConvert.DeserializeObject<string>(Support.Get(config.SCOMConnectorRestUrl + "set_isolation_mode/")));
            Assert.True(config.IsPrimary);
        }
    }
}
