/*
 * Holds the process-wide connector settings and status in one synchronized ApplicationSettingsBase
 * instance reached through Config.Default: the loaded ScomConnectorConfig, the last-poll-time
 * object, connection flags and counters. ValidateConfigData checks the timeout bounds, then
 * rewrites each Valrolor server entry in place. It builds the entry's Url and replaces its
 * ProxyPassword with the value returned by Decrypt. Timeouts derives the retry delays from the
 * same bounds on first read and caches them. ScomConnectorConfig must be set before Timeouts is
 * read or validation runs, since both read it without a null check.
 */
using log4net;
using Newtonsoft.Json;
using System;
using System.Configuration;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace SCOMConnector
{
    public class Config : ApplicationSettingsBase
    {
        private static readonly ILog log = LogManager.GetLogger("FileLogger");

        /// <summary>
        /// Created once, when the type is first used; SettingsBase.Synchronized wraps it so that
        /// settings access goes through a synchronized wrapper.
        /// </summary>
        private static Config defaultInstance = ((Config)(SettingsBase.Synchronized(new Config())));

        private bool isScomConnected;

        private bool isValrolorConnected;

        private int alertCount;

        private int eventsCount;

        /// <summary>
        /// Prefix for the validation error text. ValidateConfigData appends reasons to a copy of
        /// it, but the Version getter appends "Version, " to this field itself, once.
        /// </summary>
        private string errorMessage = @"Failed to start SCOM Connector, Please provide these values in configuration: ";

        // Open App.Config of executable
        System.Configuration.Configuration config =
                  ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);

        private ConnectorUtil.ScomConnectorConfig scomConnectorConfig;

        private int[] timeouts;

        /// <summary>
        /// Computed on the first read and reused after that, so bounds changed later are not picked
        /// up. An empty array, which CalculateTimeouts returns when MaxPollRetryAttempt is 0, is
        /// recomputed on every read. If the calculation throws, every slot is set to 10;
        /// MaxPollRetryAttempt 3 gives 10, 10, 10.
        /// </summary>
        public int[] Timeouts
        {
            get
            {
                var isCalculationFailed = false;
                try
                {
                    if (timeouts == null || timeouts.Length == 0)
                        timeouts = CalculateTimeouts(Config.Default.ScomConnectorConfig.LowerTimeoutBound,
                            Config.Default.ScomConnectorConfig.UpperTimeoutBound,
                            Config.Default.ScomConnectorConfig.MaxPollRetryAttempt);
                }
                catch (Exception ex)
                {
                    log.Error("Failed to calculate timeouts: " + ex.Message);
                    isCalculationFailed = true;
                }

                if (isCalculationFailed)
                {
                    timeouts = new int[Config.Default.ScomConnectorConfig.MaxPollRetryAttempt];
                    for (int i = 0; i < ScomConnectorConfig.MaxPollRetryAttempt; i++)
                    {
                        timeouts[i] = 10;
                    }
                }

                return timeouts;
            }
        }

        /// <summary>
        /// Builds a geometric series from min to max, with the exponent of max/min stepping from 0
        /// to 1 in number-1 equal steps q. For min=2, max=32, number=5 the step q is 0.25 and the
        /// result is 2, 4, 8, 16, 32; a single delay is min.
        /// </summary>
        private int[] CalculateTimeouts(int min, int max, int number)
        {
            int[] l = new int[number];

            // With a single attempt q is 0, so the only delay is min. Rounding can merge close
            // values: min=1, max=3, number=4 gives 1, 1.44, 2.08, 3, which round to 1, 1, 2, 3.
            double q = number > 1 ? 1.0 / (number - 1) : 0;

            for (int i = 0; i < l.Length; i++)
            {
                if (i != number)
                {
                    // In the last slot i*q is 1, so x is min times max/min, which rounds back to
                    // max.
                    double x = min * Math.Pow((double)max / min, i * q);
                    l[i] = (int)Math.Round(x);
                }
                else { l[i] = max; }
            }

            return l;
        }

        public ConnectorUtil.ScomConnectorConfig ScomConnectorConfig
        {
            get
            {
                return this.scomConnectorConfig;
            }
            set
            {
                this.scomConnectorConfig = value;
            }
        }

        /// <summary>
        /// Filled by ConfigUtil from SCOMLastPollTime.json; ConfigUtil's timer writes this same
        /// object back to that file.
        /// </summary>
        public ConnectorUtil.SCOMLastPollTimeConfig ScomLastPollTimeConfig { get; set; }

        /// <summary>
        /// Reads the Version key from appSettings, not ScomConnectorConfig.Version, which
        /// ValidateConfigData logs.
        /// </summary>
        public string Version
        {
            get
            {
                // The first read while the key is empty appends "Version, " to errorMessage.
                if (string.IsNullOrEmpty(ConfigurationManager.AppSettings["Version"]) && !this.errorMessage.Contains("Version, "))
                {
                    this.errorMessage += "Version, ";
                }
                return ConfigurationManager.AppSettings["Version"];
            }
        }

        public bool IsScomConnected
        {
            get
            {
                return this.isScomConnected;
            }
            set
            {
                this.isScomConnected = value;
            }
        }

        public bool IsValrolorConnected
        {
            get
            {
                return this.isValrolorConnected;
            }
            set
            {
                this.isValrolorConnected = value;
            }
        }

        public int AlertCount
        {
            get
            {
                return this.alertCount;
            }
            set
            {
                this.alertCount = value;
            }
        }

        public int EventsCount
        {
            get
            {
                return this.eventsCount;
            }
            set
            {
                this.eventsCount = value;
            }
        }

        /// <summary>
        /// Reports the size of ScomConnectionList.ScomConnections as text.
        /// </summary>
        public string ScomCount
        {
            get
            {
                return Convert.ToString(ScomConnectionList.ScomConnections.Count);
            }
        }

        public static Config Default
        {
            get
            {
                return defaultInstance;
            }
        }

        /// <summary>
        /// Validates app.config data
        /// </summary>
        public void ValidateConfigData()
        {
            // Collects every failed check into one message before throwing, so a single run
            // reports them all; lower and upper bounds both at 0 add all three reasons. The server
            // loop runs before that throw, so Url and ProxyPassword are rewritten even when
            // validation fails. Run this once per load, because a second call would pass an
            // already decrypted ProxyPassword to Decrypt.
            try
            {
                Boolean isConfigValid = true;
                // Copies errorMessage at this moment, so the text includes "Version, " only if
                // Version was read earlier.
                StringBuilder error = new StringBuilder(errorMessage);

                log.Info("Version: " + Default.ScomConnectorConfig.Version);
                log.Info("ScomConnector RestUrl: " + Default.ScomConnectorConfig.SCOMConnectorRestUrl);
                log.Info("Valrolor Server Count : " + Default.ScomConnectorConfig.ValrolorServers.Count);
                log.Info("SCOM Server Count: " + Default.ScomConnectorConfig.ScomServers.Count);

                if (Default.ScomConnectorConfig.LowerTimeoutBound <= 0)
                {
                    error.Append("LowerTimeoutBound should be greater than 0, ");
                    isConfigValid = false;
                }

                if (Default.ScomConnectorConfig.UpperTimeoutBound <= 0)
                {
                    error.Append("UpperTimeoutBound should be greater than 0, ");
                    isConfigValid = false;
                }

                // Equal bounds fail as well; 5 and 5 add this reason.
                if (Default.ScomConnectorConfig.UpperTimeoutBound <= Default.ScomConnectorConfig.LowerTimeoutBound)
                {
                    error.Append("UpperTimeoutBound should be greater than LowerTimeoutBound, ");
                    isConfigValid = false;
                }

                foreach (ConnectorUtil.ValrolorServerDetail valrolorServerDetail in Default.ScomConnectorConfig.ValrolorServers)
                {
                    if (valrolorServerDetail.ValrolorAddressDisplay.StartsWith("http://",
                        StringComparison.OrdinalIgnoreCase) || valrolorServerDetail.ValrolorAddressDisplay
                        .StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                    {
                        valrolorServerDetail.Url = valrolorServerDetail.ValrolorAddressDisplay;
                    }
                    else
                    {
                        string urlPrefix = valrolorServerDetail.IsSslEnabled ? "https" : "http";
                        valrolorServerDetail.Url = urlPrefix + "://" + valrolorServerDetail.ValrolorAddressDisplay;
                    }

                    // Servers without a proxy get an empty ProxyPassword. With a proxy, the stored
                    // value must decrypt through Decrypt, or the exception ends the whole
                    // validation.
                    valrolorServerDetail.ProxyPassword = valrolorServerDetail.IsProxyRequired ?
                        Decrypt(valrolorServerDetail.ProxyPassword) : "";

                    log.Debug("Valrolor Server URL: " + valrolorServerDetail.Url);
                }

                if (!isConfigValid)
                {
                    throw new Exception(error.ToString());
                }
                log.Info("All required variables are available ");
            }
            catch (Exception ex)
            {
                log.Error("Config data not valid: " + ex.Message);
                throw ex;
            }
        }

        /// <summary>
        /// Decript string
        /// </summary>
        public string Decrypt(string password)
        {
            // Expects Base64 text. The decoded bytes are run through AesManaged, which keeps its
            // default CBC mode and PKCS7 padding, using the fixed Key and IV below. The plaintext
            // is then read back as text by StreamReader. An empty string decodes to no bytes and
            // raises ArgumentNullException for cipherText. Malformed Base64, or bytes that do not
            // decrypt with this key and padding, throw to the caller.
            try
            {
                byte[] cipherText = Convert.FromBase64String(password);

                // This is the InitializationVector and Key to use for decrypting the password 
                String sIV = "yWiTSF8IZUkDOKrd4uJf9Q==";
                String sKey = "8lfOzuGXTNU3gA8SVa9srdvBod/m2XfCIJohigFOEfM=";

                byte[] Key = Convert.FromBase64String(sKey);
                byte[] IV = Convert.FromBase64String(sIV);

                if (cipherText == null || cipherText.Length <= 0)
                    throw new ArgumentNullException("cipherText");
                if (Key == null || Key.Length <= 0)
                    throw new ArgumentNullException("Key");
                if (IV == null || IV.Length <= 0)
                    throw new ArgumentNullException("IV");

                // Declare the string used to hold the decrypted text.
                string plaintext = null;

                // Create an AesManaged object with the specified key and IV.
                using (var rijAlg = new AesManaged())
                {
                    rijAlg.Key = Key;
                    rijAlg.IV = IV;

                    // Create a decrytor to perform the stream transform.
                    ICryptoTransform decryptor = rijAlg.CreateDecryptor(rijAlg.Key, rijAlg.IV);

                    // Create the streams used for decryption.
                    using (MemoryStream msDecrypt = new MemoryStream(cipherText))
                    {
                        using (CryptoStream csDecrypt = new CryptoStream(msDecrypt, decryptor, CryptoStreamMode.Read))
                        {
                            using (StreamReader srDecrypt = new StreamReader(csDecrypt))
                            {
                                // Read the decrypted bytes from the decrypting stream
                                // and place them in a string.
                                plaintext = srDecrypt.ReadToEnd();

                                srDecrypt.Close();
                            }

                            csDecrypt.Close();
                        }

                        msDecrypt.Close();
                    }
                }
                return plaintext;
            }
            catch (Exception e)
            {
                throw e;
            }
        }
    }
}
