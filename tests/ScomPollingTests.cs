/*
 * Drives ScomOperations, ScomConnection and ScomStatusService against host-named JSON files in
 * Support.ScomFolder, which the tests write, fill with bad text or delete to shape what each
 * server holds. Each test first calls Support.NewConfig so Config.Default, ValrolorQueue.Instance
 * and ScomConnectionList start fresh. It then starts polling or posts a status update and waits on
 * shared state: the queue, the poll times in ScomLastPollTimeConfig, the alert and event counters,
 * or a count of stop callbacks. Polling is stopped in finally blocks so that it does not run into
 * the next test.
 */
using SCOMConnector;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace Tests
{
    public class ScomPollingTests
    {
        [Fact]
        public void PollSendsNewAlertsAndEventsAndMovesThePollTimes()
        {
            // Carries milliseconds so that the equality checks below also prove the poll times
            // keep sub-second precision.
            DateTime lastModified = new DateTime(2026, 12, 1, 10, 0, 0, 123, DateTimeKind.Utc);
            Support.WriteScomServer("scom-poll", lastModified);
            Support.NewConfig(Support.ScomServer("scom-poll", 1));
            // Counts calls to the stop callbacks given to both ValrolorConnection and
            // ScomOperations; the test expects none.
            int stops = 0;
            using (Listener valrolor = new Listener())
            {
                // Added after NewConfig, so this listener is the only Valrolor server in the fresh
                // config and receives every send.
                SCOMConnector.Config.Default.ScomConnectorConfig.ValrolorServers.Add(new ConnectorUtil.ValrolorServerDetail { ValrolorUrl = valrolor.Url });
                ValrolorConnection valrolorConnection = new ValrolorConnection(() => stops++);
                ScomOperations operations = new ScomOperations(() => stops++, valrolorConnection);
                valrolorConnection.StartValrolorOperations();
                // Polling begins with the first and only configured server, priority 1.
                operations.ProcessScomOperations(SCOMConnector.Config.Default.ScomConnectorConfig.ScomServers[0]);
                try
                {
                    // a poll before the sends end queues the same again, until the poll times move
                    Assert.True(Support.WaitFor(() => ValrolorQueue.Instance.IsEmpty
                        && SCOMConnector.Config.Default.ScomLastPollTimeConfig.LastPollTimeEvent == lastModified.AddSeconds(5)));
                    // The event poll time lands on the event's TimeAdded, five seconds after
                    // lastModified, and the alert poll time lands on the alert's LastModified, so
                    // both come from the sent data and not from the clock.
                    Assert.Equal(lastModified, SCOMConnector.Config.Default.ScomLastPollTimeConfig.LastPollTimeAlert);
                    int sent = valrolor.Bodies.Count;
                    // Waiting over two one-second poll cycles checks that no further bodies are
                    // posted once the poll times have moved past the data.
                    System.Threading.Thread.Sleep(2500);
                    Assert.Equal(sent, valrolor.Bodies.Count);
                    string alert = valrolor.Bodies.First();
                    Assert.Contains("\"SCOMType\": \"Alert\"", alert);
                    Assert.Contains("\"Name\":\"Disk full\"", alert);
                    // Holds only if each counter rises once per body that reached the listener,
                    // repeats included.
                    Assert.Equal(SCOMConnector.Config.Default.AlertCount, valrolor.Bodies.Count(body => body.Contains("\"SCOMType\": \"Alert\"")));
                    Assert.Equal(SCOMConnector.Config.Default.EventsCount, valrolor.Bodies.Count(body => body.Contains("\"SCOMType\": \"Event\"")));
                    Assert.Equal(0, stops);
                }
                finally
                {
                    operations.StopScomOperations();
                    valrolorConnection.StopValrolorOperations();
                }
            }
        }

        [Fact]
        public void EventPostSetsTheAlertStateOnItsServer()
        {
            // The alert starts at resolution state 0, and its returned Id is the id the posted
            // bodies name.
            Guid alertId = Support.WriteScomServer("scom-post", DateTime.UtcNow);
            Support.NewConfig(Support.ScomServer("scom-post", 1));
            // scom-post.json exists, so the connection is connected at once; listing it gives
            // GetEventPost a connection for the host named by externalId.
            ScomConnection connection = new ScomConnection(SCOMConnector.Config.Default.ScomConnectorConfig.ScomServers[0]);
            Assert.True(connection.IsConnected);
            ScomConnectionList.ScomConnections.Add(connection);
            ScomStatusService service = new ScomStatusService();
            // The body is built by hand: detail carries the requested state name and externalId
            // names the server host.
            Func<string, string> post = detail => service.GetEventPost(new MemoryStream(Encoding.UTF8.GetBytes(
                "{\"id\":\"" + alertId + "\",\"detail\":\"" + detail + "\",\"externalId\":\"scom-post\"}")));

            // Unknown leaves the state at 0, acknowledged gives 249 and Closed gives 255; the
            // lower-case acknowledged here and Acknowledged in the next test both give 249, so the
            // name is matched regardless of case.
            Assert.Equal("OK", post("Unknown"));
            Assert.Equal(0, Support.ResolutionState("scom-post", alertId));
            Assert.Equal("OK", post("acknowledged"));
            Assert.Equal(249, Support.ResolutionState("scom-post", alertId));
            Assert.Equal("OK", post("Closed"));
            Assert.Equal(255, Support.ResolutionState("scom-post", alertId));
        }

        [Fact]
        public void EventPostWithoutAConnectedServerAnswersAfterTheUpdate()
        {
            // No connection is listed, so the first post has to reach the server through the
            // configured server detail alone, and the file must already hold the new state when
            // the answer comes back.
            Guid alertId = Support.WriteScomServer("scom-post-late", DateTime.UtcNow);
            Support.NewConfig(Support.ScomServer("scom-post-late", 1));
            ScomStatusService service = new ScomStatusService();
            Func<string, string> post = detail => service.GetEventPost(new MemoryStream(Encoding.UTF8.GetBytes(
                "{\"id\":\"" + alertId + "\",\"detail\":\"" + detail + "\",\"externalId\":\"scom-post-late\"}")));

            Assert.Equal("OK", post("Acknowledged"));
            Assert.Equal(249, Support.ResolutionState("scom-post-late", alertId));
            // a listed connection that isn't connected is passed over for a configured server
            ScomConnectionList.ScomConnections.Add(new ScomConnection(Support.ScomServer("scom-post-late", 1)));
            // Closed still reaches the server and writes 255 even though the listed connection is
            // not connected.
            Assert.Equal("OK", post("Closed"));
            Assert.Equal(255, Support.ResolutionState("scom-post-late", alertId));
        }

        [Fact]
        public void PollingGoesOnAfterPollsThatFailed()
        {
            // The file holds text that is not JSON, so every poll of scom-flaky fails until a
            // proper file replaces it.
            File.WriteAllText(Path.Combine(Support.ScomFolder, "scom-flaky.json"), "the server can't answer");
            Support.NewConfig(Support.ScomServer("scom-flaky", 1));
            // With AmountOfTimeouts at 100 and two retry attempts per poll, the test expects
            // several failed polls during the wait below without the polling ending.
            SCOMConnector.Config.Default.ScomConnectorConfig.AmountOfTimeouts = 100;
            SCOMConnector.Config.Default.ScomConnectorConfig.MaxPollRetryAttempt = 2;
            // This sender is never started, so requests stay in the queue where Drain can read
            // them.
            ScomOperations operations = new ScomOperations(() => { }, new ValrolorConnection());
            operations.ProcessScomOperations(SCOMConnector.Config.Default.ScomConnectorConfig.ScomServers[0]);
            try
            {
                // 4.5 seconds covers several one-second poll cycles that fail before a valid file
                // is written.
                System.Threading.Thread.Sleep(4500);
                Support.WriteScomServer("scom-flaky", DateTime.UtcNow);
                Assert.True(Support.WaitFor(() => Support.Drain().Any(r => r.Type == "Alert")));
            }
            finally
            {
                operations.StopScomOperations();
            }
        }

        [Fact]
        public void FailedServerHandsOverToTheNextPriorityAndTheLastOneStopsTheConnector()
        {
            // Only scom-second has a file, so scom-first cannot connect.
            Support.WriteScomServer("scom-second", DateTime.UtcNow);
            Support.NewConfig(Support.ScomServer("scom-first", 1), Support.ScomServer("scom-second", 2));
            int stops = 0;
            ScomOperations operations = new ScomOperations(() => stops++, new ValrolorConnection());
            operations.ProcessScomOperations(SCOMConnector.Config.Default.ScomConnectorConfig.ScomServers[0]);
            try
            {
                List<ValrolorRequest> requests = new List<ValrolorRequest>();
                // Drain removes what it returns, so the requests are collected across tries; the
                // wait ends once an alert from scom-second has been queued.
                Assert.True(Support.WaitFor(() => { requests.AddRange(Support.Drain()); return requests.Any(r => r.Type == "Alert"); }));
                // The SCOMNOTCONNECTED report for scom-first comes before anything from the next
                // server by priority.
                Assert.Equal("SCOMNOTCONNECTED", requests[0].Type);
                Assert.Equal("scom-first", requests[0].ScomAddress);
                Assert.Contains("Failed to connect with SCOM Server scom-first", requests[0].ScomData);
                Assert.Equal("scom-second", requests[1].ScomAddress);
                Assert.Equal(0, stops);

                // Removing the file makes scom-second fail too; with no server left to hand over
                // to, the stop callback runs once and a SCOMNOTCONNECTED for scom-second is
                // queued.
                File.Delete(Path.Combine(Support.ScomFolder, "scom-second.json"));
                Assert.True(Support.WaitFor(() => stops == 1));
                Assert.Contains(Support.Drain(), r => r.Type == "SCOMNOTCONNECTED" && r.ScomAddress == "scom-second");
            }
            finally
            {
                operations.StopScomOperations();
            }
        }
    }
}
