/*
 * Helpers used by every test class: temporary folders published through environment variables,
 * free loopback ports, a default connector config placed in SCOMConnector.Config.Default, JSON
 * files holding a SCOM server's alerts and events, queue draining, timed waits, HTTP calls and
 * reflection calls into non-public methods. Config.Default, ValrolorQueue.Instance,
 * ScomConnectionList and the environment variables are process-wide, so the assembly attribute
 * turns off parallel test runs and each test resets them through NewConfig. Listener is the HTTP
 * endpoint that tests post to or get replies from.
 */
using ConnectorUtil;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SCOMConnector;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// Shared state of the tests: fresh connector settings, stand-in folders and loopback ports
    /// </summary>
    internal static class Support
    {
        /// <summary>
        /// The Configs folder and the service executables are expected in this folder.
        /// </summary>
        public static readonly string BinFolder = Path.GetDirectoryName(typeof(Support).Assembly.Location);

        /// <summary>
        /// Created once, when the class is first used; all tests share it and tell servers apart by
        /// host file name.
        /// </summary>
        public static readonly string ScomFolder = NewFolder("SCOM_STANDIN_DIR");

        public static string NewFolder(string variable)
        {
            // The GUID makes each call's folder new, so files from earlier calls never show up in
            // it.
            string folder = Path.Combine(Path.GetTempPath(), "connector-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            Environment.SetEnvironmentVariable(variable, folder);
            return folder;
        }

        public static int FreePort()
        {
            // Port 0 lets the operating system pick a free port; the listener is stopped at once
            // so the caller can bind the port itself.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// Settings that pass validation, polling every second, put into Config.Default
        /// </summary>
        public static ScomConnectorConfig NewConfig(params ScomServerDetail[] scomServers)
        {
            // Queued requests and listed connections from an earlier test are cleared before
            // anything else, so they cannot reach this one.
            ValrolorQueue.Instance.ClearQueue();
            ScomConnectionList.ScomConnections.Clear();
            SCOMConnector.Config.Default.AlertCount = 0;
            SCOMConnector.Config.Default.EventsCount = 0;
            // Both poll times start at the same fixed value;
            // ConnectorStopsWhenNoServerTakesTheRequest checks that the alert poll time still has
            // it after a failed send.
            SCOMConnector.Config.Default.ScomLastPollTimeConfig = new SCOMLastPollTimeConfig
            {
                LastPollTimeAlert = new DateTime(2026, 1, 1), LastPollTimeEvent = new DateTime(2026, 1, 1), IsPrimaryConnectorRunning = true
            };
            // Each call takes two new free ports, one for the REST URL and one for the sibling
            // URL; ValrolorServers keeps the class default, which tests add servers to.
            ScomConnectorConfig config = new ScomConnectorConfig
            {
                ScomServers = new List<ScomServerDetail>(scomServers), IsPrimary = true,
                SCOMConnectorRestUrl = "http://localhost:" + FreePort() + "/", SiblingConnectorUrl = "http://localhost:" + FreePort(),
                IsActiveAlertPolling = true, AlertPollCycleTime = 1, IsActiveEventPolling = true, EventPollCycleTime = 1,
                AmountOfTimeouts = 2, LowerTimeoutBound = 2, UpperTimeoutBound = 32, MaxPollRetryAttempt = 5,
                ConnectorName = "SCOMConnector", ConnectorDisplayName = "SCOM Connector", HAServiceName = "MCMService",
                PollCriteriaDateFormat = "MM/dd/yyyy HH:mm:ss.fff"
            };
            SCOMConnector.Config.Default.ScomConnectorConfig = config;
            return config;
        }

        public static ScomServerDetail ScomServer(string host, int priority)
        {
            return new ScomServerDetail { ScomAddressHost = host, Domain = "LOCALDOMAIN", UserId = "reader", Password = "pw", Priority = priority };
        }

        /// <summary>
        /// A stand-in SCOM server with one alert and one event
        /// </summary>
        public static Guid WriteScomServer(string host, DateTime lastModified)
        {
            // The alert's Id is returned so tests can post status updates for it and read its
            // ResolutionState back.
            Guid alertId = Guid.NewGuid();
            // The event's TimeAdded is five seconds after the alert's LastModified, so the alert
            // and event poll times end on different values.
            File.WriteAllText(Path.Combine(ScomFolder, host + ".json"), JsonConvert.SerializeObject(new
            {
                Alerts = new[] { new { Id = alertId, Name = "Disk full", Severity = "Error", ResolutionState = 0, LastModified = lastModified } },
                Events = new[] { new { Id = Guid.NewGuid(), Number = 7036, Description = "Spooler stopped", TimeAdded = lastModified.AddSeconds(5) } }
            }));
            return alertId;
        }

        public static byte ResolutionState(string host, Guid alertId)
        {
            // The file is read back because state changes are expected to be written into it;
            // Single throws if the alert is missing or listed twice, and both 249 and 255 fit the
            // byte cast.
            JObject server = JObject.Parse(File.ReadAllText(Path.Combine(ScomFolder, host + ".json")));
            return (byte)server["Alerts"].Single(alert => (Guid)alert["Id"] == alertId)["ResolutionState"];
        }

        /// <summary>
        /// Takes every request out of the Valrolor queue
        /// </summary>
        public static List<ValrolorRequest> Drain()
        {
            List<ValrolorRequest> requests = new List<ValrolorRequest>();
            // Each request is read with GetData and then taken off with RemoveData until IsEmpty;
            // an empty queue gives an empty list.
            while (!ValrolorQueue.Instance.IsEmpty)
            {
                requests.Add(ValrolorQueue.Instance.GetData());
                ValrolorQueue.Instance.RemoveData();
            }
            return requests;
        }

        /// <summary>
        /// Checks once, then every 100 ms, and returns false once more than the given seconds have
        /// passed; a condition that is already true returns at once. With the default of 15 seconds
        /// that is about 150 checks.
        /// </summary>
        public static bool WaitFor(Func<bool> condition, int seconds = 15)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!condition())
            {
                if (watch.Elapsed.TotalSeconds > seconds)
                    return false;
                Thread.Sleep(100);
            }
            return true;
        }

        public static string Get(string url)
        {
            // DownloadString throws WebException on a failed connection or an error status, which
            // Answers in ServiceControlTests relies on.
            using (WebClient client = new WebClient())
                return client.DownloadString(url);
        }

        public static string Post(string url, string json)
        {
            using (WebClient client = new WebClient())
            {
                client.Headers[HttpRequestHeader.ContentType] = "application/json";
                return client.UploadString(url, json);
            }
        }

        public static object Call(object target, string method, params object[] args)
        {
            // Searches public and non-public instance methods by name; a name that is not found
            // gives null and then a NullReferenceException, and exceptions thrown inside the
            // method arrive wrapped in TargetInvocationException.
            return target.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).Invoke(target, args);
        }

        public static void WriteConnectorConfigs(ScomConnectorConfig config, SCOMLastPollTimeConfig pollTime)
        {
            // Writes the two files the connector reads when it starts; the Configs folder must
            // already exist.
            File.WriteAllText(Path.Combine(BinFolder, "Configs", "SCOMConnectorConfig.json"), JsonConvert.SerializeObject(config));
            File.WriteAllText(Path.Combine(BinFolder, "Configs", "SCOMLastPollTime.json"), JsonConvert.SerializeObject(pollTime));
        }

        /// <summary>
        /// Installs SCOMConnector and MCMService with the install example
        /// </summary>
        public static void InstallServices()
        {
            // The install program gets the connector name and display name, the HA service name
            // and display name, a false flag, then the two executable paths, in that order.
            string args = string.Format("InstallServices.exe SCOMConnector \"SCOM Connector\" MCMService \"HA Service\" false {0} {1}",
                Path.Combine(BinFolder, "SCOMConnector.exe"), Path.Combine(BinFolder, "MCMService.exe"));
            // Runs the program under mono from BinFolder and fails the test on any non-zero exit
            // code.
            using (Process process = Process.Start(new ProcessStartInfo("mono", args) { WorkingDirectory = BinFolder, UseShellExecute = false }))
            {
                process.WaitForExit();
                Assert.Equal(0, process.ExitCode);
            }
        }
    }

    /// <summary>
    /// Loopback HTTP server that keeps the bodies posted to it
    /// </summary>
    internal sealed class Listener : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();

        /// <summary>
        /// Holds the bodies in arrival order; a concurrent queue lets tests read while the server
        /// thread adds.
        /// </summary>
        public readonly ConcurrentQueue<string> Bodies = new ConcurrentQueue<string>();

        public Listener(string reply = "")
        {
            Url = "http://localhost:" + Support.FreePort() + "/";
            listener.Prefixes.Add(Url);
            listener.Start();
            // A single background thread serves one request at a time, storing the body before
            // writing the fixed reply, and it cannot keep the process alive.
            new Thread(() =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context;
                    // Close in Dispose makes GetContext throw, which ends the thread.
                    try { context = listener.GetContext(); } catch (Exception) { return; }
                    using (StreamReader reader = new StreamReader(context.Request.InputStream))
                        Bodies.Enqueue(reader.ReadToEnd());
                    // Disposing the writer closes the response stream, which completes the
                    // response.
                    using (StreamWriter writer = new StreamWriter(context.Response.OutputStream))
                        writer.Write(reply);
                }
            }) { IsBackground = true }.Start();
        }

        public string Url { get; private set; }

        public void Dispose()
        {
            listener.Close();
        }
    }
}
