/*
 * Builds the same payload shape as AlertBody, but for SCOM MonitoringEvent objects. The payload
 * holds an optional auth_token, then an events array in which each serialized event gets a
 * ValrolorConnector object with the type Event and the connector REST URL. Control characters are
 * stripped at the end. Settings come from Config.Default.ScomConnectorConfig, which must be loaded
 * first. There is no outer try, so an exception outside the guarded blocks reaches the caller
 * without being logged here.
 */
using log4net;
using Microsoft.EnterpriseManagement.Monitoring;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Text;

namespace SCOMConnector
{
    class EventBody
    {
        private static readonly ILog log = LogManager.GetLogger("FileLogger");

        private string ipAddress;

        public EventBody(IList<MonitoringEvent> events, string ipAddress)
        {
            Events = events;

            this.ipAddress = ipAddress;
        }

        public IList<MonitoringEvent> Events { get; set; }

        #region GetHTTPEventJson
        /// <summary>
        /// Two events without a token give '{"events": [{...,"ValrolorConnector": {"SCOMType":
        /// "Event","ConnectorAddress": "U"}},{...}]}', with the wrapping single quotes kept.
        /// </summary>
        public string GetHTTPEventJson()
        {
            StringBuilder json = new StringBuilder();
            json.Append("'{");
            string authToken = null;

            // A failure while reading the token settings is logged, and building goes on without
            // auth_token.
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

            foreach (var monitoringEvent in Events)
            {
                var sb = new StringBuilder();

                // If serialization throws, sb stays empty and this event is left out, while the
                // other events are still added.
                try
                {
                    sb.Append(JsonConvert.SerializeObject(monitoringEvent));

                    // Removes the event's own closing brace so the connector object lands inside
                    // it; the "}}," below then closes both.
                    int index = sb.ToString().LastIndexOf('}');
                    if (index >= 0)
                    {
                        sb.Remove(index, 1);
                    }

                    sb.Append(",\n\"ValrolorConnector\": {\n");
                    sb.Append("\"SCOMType\": \"Event\",");
                    sb.Append("\"ConnectorAddress\": \"" +
                        Config.Default.ScomConnectorConfig.SCOMConnectorRestUrl
                        + "\"\n}},");
                }
                catch (Exception ex)
                {
                    log.Error("INFORMATION: Json did not serialise correctly " + ex.Message);
                }

                log.Debug("Event appended: " + sb.ToString());
                json.Append(sb.ToString());
            }

            // Only the comma after the last event is trimmed; with no events the last character is
            // '[' and nothing changes.
            if (json[json.Length - 1] == ',')
                json.Remove(json.Length - 1, 1);
            json.Append("]}'");

            string finalJSON = overwriteControlChars(json.ToString());

            // Masking applies to the log line only; the returned payload keeps the token.
            log.Debug(string.IsNullOrEmpty(authToken) ? finalJSON : finalJSON.Replace(authToken, "****"));
            return finalJSON;
        }
        #endregion GetEventJson

        #region overwriteControlChars
        private string overwriteControlChars(string finalJSON)
        {
            return removeControlCharacters(finalJSON);
        }
        #endregion overwriteControlChars

        #region removeControlCharacters
        /// <summary>
        /// Drops each character for which char.IsControl is true, including the \n written by the
        /// loop above. A null input returns null, and errors are logged while the characters copied
        /// so far are kept.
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
