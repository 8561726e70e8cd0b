/*
 * Loads the connector's two JSON files from the Configs folder next to the executing assembly into
 * Config.Default. It also saves the last-poll-time object back to disk on a timer.
 * GetScomConnectorConfig reads SCOMConnectorConfig.json and then calls GetScomLastPollTimeConfig
 * for SCOMLastPollTime.json; both log and rethrow on failure. The timer starts writing as soon as
 * a ConfigUtil is constructed and keeps going until StopThreadOperations disposes it. The small
 * classes after ConfigUtil describe the per-event JSON shape, with its nested ValrolorConnector
 * and AlertDetails objects.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading;
using ConnectorUtil;
using log4net;
using Newtonsoft.Json;

namespace SCOMConnector
{
    #region ConfigUtil
    public class ConfigUtil
    {
        private static readonly ILog log = LogManager.GetLogger("FileLogger");

        /// <summary>
        /// Holding the System.Threading.Timer in this field keeps it referenced, so it is not
        /// collected while the instance lives.
        /// </summary>
        private Timer threadWriteConfig;

        /// <summary>
        /// Intialize and write data to config
        /// </summary>
        public ConfigUtil()
        {
            try
            {
                log.Debug("Thread has been activated for file update process");
                // Due time 10000 ms and period 45000 ms: the first write runs 10 s after
                // construction and then every 45 s, on a thread-pool thread.
                // Config.Default.ScomLastPollTimeConfig must be loaded before the first tick,
                // because a null value is serialized as the text null and written over the file.
                threadWriteConfig = new Timer(WriteScomConfigFile, null, 10000, 45000);
                log.Info("Initialized config timer");
            }
            catch (Exception ex)
            {
                log.Error("Failed to intialize config util: " + ex.Message);
                throw ex;
            }
        }

        /// <summary>
        /// Start write operations
        /// </summary>
        public void StartThreadOperations()
        {
            // The timer is already running from the constructor. This method only touches it and
            // logs when it exists, and any error is logged rather than thrown.
            try
            {
                if (threadWriteConfig != null)
                {
                    threadWriteConfig.InitializeLifetimeService();
                    GC.KeepAlive(threadWriteConfig);
                    log.Info("Config write operations started");
                }
            }
            catch (Exception ex)
            {
                log.ErrorFormat("Failed to start config write operations {0}", ex.Message);
            }
        }

        /// <summary>
        /// Stop write operations
        /// </summary>
        public void StopThreadOperations()
        {
            try
            {
                if (threadWriteConfig != null)
                {
                    // After Dispose no new writes start, though a tick already in progress can
                    // still finish.
                    threadWriteConfig.Dispose();
                    log.Debug("Config thread disposed");
                }
            }
            catch (Exception ex)
            {
                log.ErrorFormat("Failed to stop config timer {0}", ex.Message);
            }
        }

        /// <summary>
        /// Get SCOM Connector config from json file
        /// </summary>
        public ScomConnectorConfig GetScomConnectorConfig()
        {
            try
            {
                ScomConnectorConfig jsonConfig = new ScomConnectorConfig();

                string path = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

                // Throws if the file is missing. The deserialized object replaces
                // Config.Default.ScomConnectorConfig before the poll-time file is read.
                using (StreamReader sr = new StreamReader(path + "\\Configs\\SCOMConnectorConfig.json"))
                {
                    string scomConnectorConfig = sr.ReadToEnd();

                    jsonConfig = JsonConvert.DeserializeObject<ScomConnectorConfig>(scomConnectorConfig);
                    Config.Default.ScomConnectorConfig = jsonConfig;
                    sr.Close();
                }

                // A failure here also propagates out of this method, after
                // Config.Default.ScomConnectorConfig has already been replaced.
                GetScomLastPollTimeConfig();
                return jsonConfig;
            }
            catch (Exception ex)
            {
                log.Error("Failed to get details from SCOMConnectorConfig.json file: " + ex.Message);
                throw ex;
            }
        }

        /// <summary>
        /// Get poll time details from json file
        /// </summary>
        public void GetScomLastPollTimeConfig()
        {
            try
            {
                string path = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

                using (StreamReader sr = new StreamReader(path + "\\Configs\\SCOMLastPollTime.json"))
                {
                    string scomLastPollTimeConfig = sr.ReadToEnd();

                    // Replaces the shared object that the timer later serializes back to this same
                    // file.
                    Config.Default.ScomLastPollTimeConfig = JsonConvert
                        .DeserializeObject<SCOMLastPollTimeConfig>(scomLastPollTimeConfig);

                    log.Debug("SCOMLastPollTime.json: " + scomLastPollTimeConfig);
                    sr.Close();
                }
            }
            catch (Exception ex)
            {
                log.ErrorFormat("Failed to get SCOMLastPollTime {0}", ex.Message);
                throw ex;
            }
        }

        /// <summary>
        /// Responsible for updating configuration files
        /// </summary>
        public void WriteScomConfigFile(object obj)
        {
            // Runs on the timer thread. Errors are only logged, so the timer keeps firing.
            // StreamWriter truncates the file, so each tick replaces its whole content with the
            // indented JSON.
            try
            {
                string scomLastPollTimeConfig = JsonConvert
                    .SerializeObject(Config.Default.ScomLastPollTimeConfig, Formatting.Indented);

                string path = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

                using (StreamWriter sw = new StreamWriter(path + "\\Configs\\SCOMLastPollTime.json"))
                {
                    sw.Write(scomLastPollTimeConfig);
                    sw.Close();
                }

                log.Debug("Updated SCOMLastPollTime.json: " + scomLastPollTimeConfig);
            }
            catch (Exception ex)
            {
                log.Error("Failed to update SCOMLastPollTime.json: " + ex.Message);
            }
        }
    }
    #endregion ConfigUtil

    #region AlertDetails
    public class AlertDetails
    {
        public string ErrorMessage { get; set; }
    }
    #endregion AlertDetails

    #region ValrolorConnector
    /// <summary>
    /// Its two properties match the SCOMType and ConnectorAddress keys that AlertBody and EventBody
    /// append by hand to each serialized item.
    /// </summary>
    public class ValrolorConnector
    {
        public string SCOMType { get; set; }

        public string ConnectorAddress { get; set; }
    }
    #endregion ValrolorConnector

    #region Event
    /// <summary>
    /// One entry of an events array. ValrolorError holds a list of these under the lower-case key
    /// events, the same key the payload builders write.
    /// </summary>
    public class Event
    {
        public string Id { get; set; }

        public string Name { get; set; }

        public string MonitoringObjectDisplayName { get; set; }

        public AlertDetails AlertDetails { get; set; }

        public string LamInstanceName { get; set; }

        public ValrolorConnector ValrolorConnector { get; set; }

        public int Severity { get; set; }

        public string Description { get; set; }

        public string LastModified { get; set; }
    }
    #endregion Event

    #region ValrolorError
    public class ValrolorError
    {
        public List<Event> events { get; set; }
    }
    #endregion ValrolorError
}
