/*
 * Builds one text payload from a list of SCOM MonitoringAlert objects. The payload holds an
 * optional auth_token and an events array. Each alert is serialized with Json.NET and extended
 * with a ValrolorConnector object carrying the type Alert and the connector REST URL. Token
 * settings and the URL come from Config.Default.ScomConnectorConfig, so that configuration must be
 * loaded before GetHTTPAlertJson is called. The assembled text has every control character
 * stripped before it is logged and returned.
 */
using log4net;
using Microsoft.EnterpriseManagement.Monitoring;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace SCOMConnector
{
    class AlertBody
    {
        private static readonly ILog log = LogManager.GetLogger("FileLogger");

        private string ipAddress;

        public IList<MonitoringAlert> alerts { get; set; }

        public AlertBody(IList<MonitoringAlert> alerts, string ipAddress)
        {
            this.alerts = alerts;

            this.ipAddress = ipAddress;
        }

        #region GetAlertJson
        /// <summary>
        /// Returns the payload wrapped in single quotes; with a token and no alerts it is
        /// '{"auth_token": "T","events": []}'. Any exception reaching the outer block is logged and
        /// rethrown to the caller.
        /// </summary>
        public string GetHTTPAlertJson()
        {
            try
            {
                StringBuilder json = new StringBuilder();
                json.Append("'{");
                // Kept only so the logged copy can mask the token; stays null when no token is
                // added.
                string authToken = null;

                // A failure while reading the token settings is logged, and the payload is then
                // built without auth_token.
                try
                {
                    if (Config.Default.ScomConnectorConfig.AuthTokenRequired)
                    {
                        json.Append("\"auth_token\": \"");
                        json.Append(Config.Default.ScomConnectorConfig.AuthTokenCode);
                        json.Append("\",");
                        authToken = Config.Default.ScomConnectorConfig.AuthTokenCode;

                        log.Debug("auth_token added ");
                    }
                }
                catch (Exception ex)
                {
                    log.Error("Exception caught while adding auth token " + ex.Message);
                }

                json.Append("\"events\": [");

                foreach (var alert in alerts)
                {
                    var sb = new StringBuilder();

                    // If serialization throws, sb stays empty, the error is logged and nothing is
                    // added for this alert, so the remaining alerts are still sent.
                    try
                    {
                        sb.Append(JsonConvert.SerializeObject(alert));

                        // Drops the alert's closing brace so the connector object can sit inside
                        // the same object. The "}}," then closes both, e.g. {"Id":"a"} becomes
                        // {"Id":"a",\n"ValrolorConnector": {...}},
                        int index = sb.ToString().LastIndexOf('}');
                        if (index >= 0)
                        {
                            sb.Remove(index, 1);
                        }

                        // The \n characters written here never reach the result, because
                        // removeControlCharacters drops them later.
                        sb.Append(",\n\"ValrolorConnector\": {\n");
                        sb.Append("\"SCOMType\": \"Alert\",");
                        sb.Append("\"ConnectorAddress\": \"" +
                            Config.Default.ScomConnectorConfig.SCOMConnectorRestUrl
                            + "\"\n}},");
                    }
                    catch (Exception ex)
                    {
                        log.Error("Json did not serialise correctly: " + ex.Message);
                    }

                    log.Debug("Alert added: " + sb.ToString());
                    json.Append(sb.ToString());
                }

                // Every alert ends with a comma, so the last one is trimmed before the array is
                // closed; with no alerts the last character is '[' and nothing is trimmed.
                if (json[json.Length - 1] == ',')
                    json.Remove(json.Length - 1, 1);
                json.Append("]}'");

                string finalJSON = overwriteControlChars(json.ToString());

                // Only the logged copy is masked; the returned string still carries the real
                // token.
                log.Debug(string.IsNullOrEmpty(authToken) ? finalJSON : finalJSON.Replace(authToken, "****"));
                return finalJSON;
            }
            catch (Exception ex)
            {
                log.Error("Error converting SCOM Alert to Json: " + ex.Message);
                throw ex;
            }
        }
        #endregion GetAlertJson

        #region overwriteControlChars
        private string overwriteControlChars(string finalJSON)
        {
            return removeControlCharacters(finalJSON);
        }
        #endregion overwriteControlChars

        #region removeControlCharacters
        /// <summary>
        /// Copies each character for which char.IsControl is false, so newlines, tabs and carriage
        /// returns are dropped, including any inside the alert's string values: "a\nb" becomes
        /// "ab". A null input returns null, and an error is logged while the characters copied so
        /// far are kept.
        /// </summary>
        private string removeControlCharacters(string inString)
        {
            StringBuilder cleanString = new StringBuilder();

            try
            {
                if (inString == null)
                {
                    return null;
                }
                for (int i = 0; i < inString.Length; i++)
                {
                    try
                    {
                        char currentChar = inString[i];
                        if (!char.IsControl(currentChar))
                        {
                            cleanString.Append(currentChar);
                        }
                    }
                    catch (Exception ex)
                    {
                        log.Error(string.Format("Failed to remove control character {0}: {1}",
                            inString[i], ex.Message));
                    }
                }
            }
            catch (Exception ex)
            {
                log.Error(string.Format("Failed to remove control character : {0}",
                    ex.Message));
            }

            return cleanString.ToString();
        } 
        #endregion removeControlCharacters
    }
}
