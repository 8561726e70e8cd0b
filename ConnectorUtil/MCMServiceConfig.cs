/*
 * Groups the settings for one MCM service instance: whether it is the HA primary, its own and its
 * sibling's HA and connector URLs, the service name and display name, and the connector name.
 * Unlike ConnectorDetails, each instance holds its own values, and the class carries no
 * serialization attributes.
 */
namespace ConnectorUtil
{
    public class MCMServiceConfig
    {
        /// <summary>
        /// False by default, so a freshly built instance describes a non-primary node until it is
        /// set.
        /// </summary>
        private bool isHaPrimary;
        public bool IsHaPrimary
        {
            get { return isHaPrimary; }
            set { isHaPrimary = value; }
        }
        private string haServiceUrl;
        public string HaServiceUrl
        {
            get { return haServiceUrl; }
            set { haServiceUrl = value; }
        }
        private string siblingHaUrl;
        public string SiblingHaUrl
        {
            get { return siblingHaUrl; }
            set { siblingHaUrl = value; }
        }
        private string connectorUrl;
        public string ConnectorUrl
        {
            get { return connectorUrl; }
            set { connectorUrl = value; }
        }
        private string siblingConnectorUrl;
        public string SiblingConnectorUrl
        {
            get { return siblingConnectorUrl; }
            set { siblingConnectorUrl = value; }
        }
        private string mcmServiceName;
        public string MCMServiceName
        {
            get { return mcmServiceName; }
            set { mcmServiceName = value; }
        }
        private string mcmServiceDisplayName;
        public string MCMServiceDisplayName
        {
            get { return mcmServiceDisplayName; }
            set { mcmServiceDisplayName = value; }
        }
        /// <summary>
        /// Independent of the static ConnectorDetails.ConnectorName; nothing in this class copies
        /// one to the other.
        /// </summary>
        private string connectorName;
        public string ConnectorName
        {
            get { return connectorName; }
            set { connectorName = value; }
        }
    }
}
