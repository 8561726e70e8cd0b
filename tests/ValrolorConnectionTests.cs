/*
 * Covers ValrolorConnection sending queued ValrolorRequest items: delivery to a listening server
 * along with a report about a dead one, the stop callback when no server accepts a request, and
 * sending through an HTTP proxy that asks for Basic authentication. Each test fills
 * ValrolorQueue.Instance directly, starts the sender and stops it in a finally block. A successful
 * send shows up in the alert poll time and AlertCount in SCOMConnector.Config.Default.
 */
using ConnectorUtil;
using SCOMConnector;
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace Tests
{
    public class ValrolorConnectionTests
    {
        [Fact]
        public void RequestGoesToTheLiveServerAndTheDeadOneIsReported()
        {
            // Called with no SCOM servers, since only the sending side is tested here.
            ScomConnectorConfig config = Support.NewConfig();
            using (Listener live = new Listener())
            {
                ValrolorServerDetail liveServer = new ValrolorServerDetail { ValrolorUrl = live.Url };
                // Nothing listens on this port, and the server starts marked connected so the test
                // can see the flag drop.
                ValrolorServerDetail deadServer = new ValrolorServerDetail { ValrolorUrl = "http://localhost:" + Support.FreePort() + "/", IsConnected = true };
                config.ValrolorServers.Add(liveServer);
                config.ValrolorServers.Add(deadServer);
                DateTime pollTime = new DateTime(2026, 12, 2, 8, 0, 0);
                // The assertions below expect this poll time and the count 3 to end up in
                // LastPollTimeAlert and AlertCount after a send.
                ValrolorQueue.Instance.AddData(new ValrolorRequest("{\"events\": []}", pollTime, "Alert", "scom", 3));
                ValrolorConnection connection = new ValrolorConnection(() => { });
                connection.StartValrolorOperations();
                try
                {
                    // Two bodies reach the live server: the request itself, then a report that
                    // sending to the dead server's Url failed.
                    Assert.True(Support.WaitFor(() => live.Bodies.Count == 2));
                    Assert.Equal("{\"events\": []}", live.Bodies.First());
                    Assert.Contains("Failed to send Events on REST Url " + deadServer.Url, live.Bodies.Last());
                    Assert.True(liveServer.IsConnected);
                    Assert.False(deadServer.IsConnected);
                    Assert.Equal(pollTime, SCOMConnector.Config.Default.ScomLastPollTimeConfig.LastPollTimeAlert);
                    Assert.Equal(3, SCOMConnector.Config.Default.AlertCount);
                }
                finally
                {
                    connection.StopValrolorOperations();
                }
            }
        }

        [Fact]
        public void ConnectorStopsWhenNoServerTakesTheRequest()
        {
            ScomConnectorConfig config = Support.NewConfig();
            config.AlertPollCycleTime = 0;
            config.ValrolorServers.Add(new ValrolorServerDetail { ValrolorUrl = "http://localhost:" + Support.FreePort() + "/" });
            ValrolorQueue.Instance.AddData(new ValrolorRequest("{}", DateTime.Now, "Alert", "scom", 1));
            int stops = 0;
            ValrolorConnection connection = new ValrolorConnection(() => stops++);
            connection.StartValrolorOperations();
            try
            {
                // With no server reachable, the stop callback runs once and the alert poll time
                // keeps the value NewConfig set.
                Assert.True(Support.WaitFor(() => stops == 1));
                Assert.Equal(new DateTime(2026, 1, 1), SCOMConnector.Config.Default.ScomLastPollTimeConfig.LastPollTimeAlert);
            }
            finally
            {
                connection.StopValrolorOperations();
            }
        }

        [Fact]
        public void RequestGoesThroughTheProxyWithTheDecryptedPassword()
        {
            ScomConnectorConfig config = Support.NewConfig();
            TcpListener proxy = new TcpListener(IPAddress.Loopback, 0);
            proxy.Start();
            // A .invalid host name never resolves, so the request can only get out through the
            // proxy.
            config.ValrolorServers.Add(new ValrolorServerDetail
            {
                ValrolorUrl = "http://valrolor.invalid/events", IsProxyRequired = true, ValrolorProxyIP = "localhost",
                ValrolorProxyPort = ((IPEndPoint)proxy.LocalEndpoint).Port.ToString(), ProxyUsername = "proxyuser", ProxyPassword = "qQqLcATUgimIF7JxUbnS+L=="
            });
            // Runs before sending; the test expects the stored ProxyPassword to reach the proxy in
            // decrypted form.
            SCOMConnector.Config.Default.ValidateConfigData();
            ValrolorQueue.Instance.AddData(new ValrolorRequest("{}", DateTime.Now, "Alert", "scom", 1));
            ValrolorConnection connection = new ValrolorConnection(() => { });
            connection.StartValrolorOperations();
            try
            {
                // The first request carries no credentials; a 407 answer with a Basic challenge
                // makes the client send it again with Proxy-Authorization.
                string first = ProxyAnswer(proxy, "407 Proxy Authentication Required\r\nProxy-Authenticate: Basic realm=\"proxy\"");
                // A request sent through a proxy names the full target URL in its request line.
                Assert.StartsWith("POST http://valrolor.invalid/events HTTP/1.1", first);
                string second = ProxyAnswer(proxy, "200 OK");
                Assert.Contains("Proxy-Authorization: Basic " + Convert.ToBase64String(Encoding.ASCII.GetBytes("proxyuser:proxy-secret")), second);
                // Only the 200 answer counts as a send, so AlertCount reaches 1.
                Assert.True(Support.WaitFor(() => SCOMConnector.Config.Default.AlertCount == 1));
            }
            finally
            {
                connection.StopValrolorOperations();
                proxy.Stop();
            }
        }

        /// <summary>
        /// Reads one request's head at the proxy and answers it
        /// </summary>
        private static string ProxyAnswer(TcpListener proxy, string status)
        {
            // Each answer closes its connection, so every request arrives on a newly accepted
            // client.
            using (TcpClient client = proxy.AcceptTcpClient())
            {
                NetworkStream stream = client.GetStream();
                StringBuilder head = new StringBuilder();
                // Reads one byte at a time until the blank line that ends the head; the body is
                // left unread.
                while (!head.ToString().EndsWith("\r\n\r\n"))
                    head.Append((char)stream.ReadByte());
                Thread.Sleep(200);
                // Content-Length 0 together with Connection: close lets the client treat the reply
                // as complete without any body.
                byte[] reply = Encoding.ASCII.GetBytes("HTTP/1.1 " + status + "\r\nContent-Length: 0\r\nConnection: close\r\n\r\n");
                stream.Write(reply, 0, reply.Length);
                return head.ToString();
            }
        }
    }
}
