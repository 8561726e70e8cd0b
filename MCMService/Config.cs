/*
 * Holds the service's settings in one synchronized default instance. The constructor opens the
 * executable's configuration. UpdateMCMServiceConfig reads a JSON file beside the running assembly
 * into MCMServiceConfig, and ValidateConfigData runs that load and logs the HA role and URLs.
 * Other classes read settings through Config.Default, so ValidateConfigData must run on that
 * instance before they touch MCMServiceConfig, which stays null until then. Load failures are
 * logged and rethrown so the caller sees them.
 */
namespace MCMService
{
    using ConnectorUtil;
    using log4net;
    using Newtonsoft.Json;
    using System;
    using System.Configuration;
    using System.IO;
    using System.Reflection;
    using System.Runtime.CompilerServices;

    public class Config : ApplicationSettingsBase
    {
        private static readonly ILog log = LogManager.GetLogger("FileLogger");
        /// <summary>
        /// Created once per process and wrapped by SettingsBase.Synchronized; every Config.Default
        /// read returns this same object, so the JSON loaded into it is shared by all callers.
        /// </summary>
        private static Config defaultInstance = (Config)SettingsBase.Synchronized(new Config());
        private string errorMessage;
        /// <summary>
        /// Null until UpdateMCMServiceConfig succeeds; readers of Config.Default.MCMServiceConfig
        /// use it without a null check.
        /// </summary>
        private MCMServiceConfig mcmServiceConfig;
        private SCOMLastPollTimeConfig scomLastPollTimeConfig;
        private System.Configuration.Configuration config;

        public Config()
        {
            this.config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            this.errorMessage = "Failed to start MCMService, Please provide these values in configuration: ";
        }

        public MCMServiceConfig MCMServiceConfig
        {
            get
            {
                return this.mcmServiceConfig;
            }
            set
            {
                this.mcmServiceConfig = value;
            }
        }

        public static Config Default
        {
            get
            {
                return defaultInstance;
            }
        }

        public SCOMLastPollTimeConfig SCOMLastPollTimeConfig
        {
            get => scomLastPollTimeConfig;
            set => scomLastPollTimeConfig = value;
        }
        
        /// <summary>
        /// The log lines read Config.Default rather than this instance, so they reflect the load
        /// only when the method is called on the default instance, as the service constructor does.
        /// </summary>
        public void ValidateConfigData()
        {
            try
            {
                this.UpdateMCMServiceConfig();
                log.Info("IsHaPrimary: " + Default.MCMServiceConfig.IsHaPrimary);
                log.Info("SiblingHaUrl: " + Default.MCMServiceConfig.SiblingHaUrl);
                log.Info("SiblingHaUrl: " + Default.MCMServiceConfig.ConnectorUrl);
                log.Info("HaServiceUrl: " + Default.MCMServiceConfig.HaServiceUrl);
                log.Info("All required variables are available ");
            }
            catch (Exception exception)
            {
                log.Error("Failed to validate Config Data: " + exception.Message);
                // Rethrown so that a missing or unreadable file propagates out of the service
                // constructor instead of leaving the settings null.
                throw exception;
            }
        }

        public void UpdateMCMServiceConfig()
        {
            try
            {
                // Uses the folder of the running assembly rather than the current directory, so
                // the file is found wherever the process was started from.
                string directoryName = System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                using (StreamReader reader = new StreamReader(directoryName + @"\Configs\MCMServiceConfig.json"))
                {
                    this.mcmServiceConfig = JsonConvert.DeserializeObject<MCMServiceConfig>(reader.ReadToEnd());
                    reader.Close();
                }
            }
            catch (Exception exception)
            {
                log.Error("Failed to get details from MCMServiceConfig.json file: " + exception.Message);
                throw exception;
            }
        }

        /// <summary>
        /// Returns the 32-bit Program Files folder when the process is 64-bit (pointer size 8) or
        /// is a 32-bit process on a 64-bit OS (PROCESSOR_ARCHITEW6432 set). Otherwise, or if
        /// reading a variable throws, it returns ProgramFiles.
        /// </summary>
        private string ProgramFilesx86()
        {
            try
            {
                if ((8 == System.IntPtr.Size) || !string.IsNullOrEmpty(System.Environment.GetEnvironmentVariable("PROCESSOR_ARCHITEW6432")))
                {
                    return System.Environment.GetEnvironmentVariable("ProgramFiles(x86)");
                }
            }
            catch (Exception exception)
            {
                log.Error("Failed to get Program File Environment Variable: " + exception.Message);
            }
            return System.Environment.GetEnvironmentVariable("ProgramFiles");
        }
}
}
