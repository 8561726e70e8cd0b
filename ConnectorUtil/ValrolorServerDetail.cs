/*
 * Holds the settings for one Valrolor server: its address as a URL or as IP and port, a public
 * key, SSL and proxy options with proxy credentials, an extra URL and a connection flag. Only
 * ValrolorAddressDisplay has logic, and it builds a readable address from the other fields. The
 * class carries no data contract attributes.
 */
namespace ConnectorUtil
{
    public class ValrolorServerDetail
    {
        private string valrolorUrl;
        public string ValrolorUrl { get { return valrolorUrl; } set { valrolorUrl = value; } }

        private string valrolorIp;
        public string ValrolorIp { get { return valrolorIp; } set { valrolorIp = value; } }
        private string valrolorPort;
        public string ValrolorPort { get { return valrolorPort; } set { valrolorPort = value; } }

        private string valrolorAddressDisplay;
        /// <summary>
        /// Prefers valrolorUrl when it is non-empty. Otherwise it joins IP and port with a colon,
        /// so IP "host1" and port "443" give "host1:443"; null parts concatenate as empty strings,
        /// which gives ":" when both are null.
        /// </summary>
        public string ValrolorAddressDisplay { get
            {
                if (string.IsNullOrEmpty(valrolorUrl))
                {
                    return valrolorIp + ":" + valrolorPort;
                }
                else
                    return valrolorUrl;
            } set { valrolorAddressDisplay = value; } }
        private string valrolorPublicKey;
        public string ValrolorPublicKey { get { return valrolorPublicKey; } set { valrolorPublicKey = value; } }
        private bool isSslEnabled;
        public bool IsSslEnabled { get { return isSslEnabled; } set { isSslEnabled = value; } }
        private bool isProxyRequired;
        public bool IsProxyRequired { get { return isProxyRequired; } set { isProxyRequired = value; } }
        private string proxyUsername;
        public string ProxyUsername { get { return proxyUsername; } set { proxyUsername = value; } }
        private string proxyPassword;
        public string ProxyPassword { get { return proxyPassword; } set { proxyPassword = value; } }
        private string valrolorProxyIP;
        public string ValrolorProxyIP { get { return valrolorProxyIP; } set { valrolorProxyIP = value; } }
        private string valrolorProxyPort;
        public string ValrolorProxyPort { get { return valrolorProxyPort; } set { valrolorProxyPort = value; } }
        /// <summary>
        /// Separate from ValrolorUrl; the display address never reads this field.
        /// </summary>
        private string url;
        public string Url { get { return url; } set { url = value; } }
        private bool isConnected;
        public bool IsConnected { get { return isConnected; } set { isConnected = value; } }
    }
}
