/*
 * Describes a whole connector setup as one data contract: the SCOM and Valrolor servers it works
 * with, its HA role, the REST URLs of itself and its sibling, alert and event polling settings,
 * timeout and retry limits, naming, authentication options, a version string and a date format for
 * poll criteria. Every property is marked DataMember, so the whole object round-trips through
 * DataContractSerializer. The backing fields carry no attributes and are reached only through the
 * properties.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace ConnectorUtil
{
    [DataContract] 
    public class ScomConnectorConfig
    {
        /// <summary>
        /// Starts as an empty list, so a new instance never returns null here.
        /// DataContractSerializer skips field initializers when it builds an object, so a payload
        /// without this member leaves the list null, and the setter also accepts null.
        /// </summary>
        private IList<ScomServerDetail> scomServers = new List<ScomServerDetail>();
        [DataMember]
        public IList<ScomServerDetail> ScomServers
        {
            get
            {
                return scomServers;
            }
            set
            {
                scomServers = value;
            }
        }
        /// <summary>
        /// Only DataContract members are written by the serializer; each ValrolorServerDetail item
        /// therefore needs its own serializable contract to round-trip.
        /// </summary>
        private IList<ValrolorServerDetail> valrolorServers = new List<ValrolorServerDetail>();
        /// <summary>
        /// The same rule as for ScomServers applies: the list is empty when constructed, but null
        /// after deserializing data that lacks it.
        /// </summary>
        [DataMember]
        public IList<ValrolorServerDetail> ValrolorServers
        {
            get
            {
                return valrolorServers;
            }
            set
            {
                valrolorServers = value;
            }
        }
        /// <summary>
        /// Together with SCOMConnectorRestUrl and SiblingConnectorUrl, this flag places the
        /// configuration beside a sibling connector; it defaults to false.
        /// </summary>
        private bool isPrimary;
        [DataMember]
        public bool IsPrimary
        {
            get { return isPrimary; }
            set { isPrimary = value; }
        }
        private string sCOMConnectorRestUrl;
        [DataMember]
        public string SCOMConnectorRestUrl
        {
            get { return sCOMConnectorRestUrl; }
            set { sCOMConnectorRestUrl = value; }
        }
        private string siblingConnectorUrl;
        [DataMember]
        public string SiblingConnectorUrl
        {
            get { return siblingConnectorUrl; }
            set { siblingConnectorUrl = value; }
        }
        /// <summary>
        /// Integer settings default to 0 when never set or when absent from the data; the class
        /// stores them as given and checks no range or unit.
        /// </summary>
        private int alertStormThreshold;
        [DataMember]
        public int AlertStormThreshold
        {
            get { return alertStormThreshold; }
            set { alertStormThreshold = value; }
        }
        private bool isActiveAlertPolling;
        [DataMember]
        public bool IsActiveAlertPolling
        {
            get { return isActiveAlertPolling; }
            set { isActiveAlertPolling = value; }
        }
        private int alertPollCycleTime;
        [DataMember]
        public int AlertPollCycleTime
        {
            get { return alertPollCycleTime; }
            set { alertPollCycleTime = value; }
        }
        private bool isActiveEventPolling;
        [DataMember]
        public bool IsActiveEventPolling
        {
            get { return isActiveEventPolling; }
            set { isActiveEventPolling = value; }
        }
        private int eventPollCycleTime;
        [DataMember]
        public int EventPollCycleTime
        {
            get { return eventPollCycleTime; }
            set { eventPollCycleTime = value; }
        }
        private int amountOfTimeouts;
        [DataMember]
        public int AmountOfTimeouts
        {
            get { return amountOfTimeouts; }
            set { amountOfTimeouts = value; }
        }
        /// <summary>
        /// No relation between LowerTimeoutBound and UpperTimeoutBound is enforced here, so code
        /// that needs lower &lt;= upper has to check it itself.
        /// </summary>
        private int lowerTimeoutBound;
        [DataMember]
        public int LowerTimeoutBound
        {
            get { return lowerTimeoutBound; }
            set { lowerTimeoutBound = value; }
        }
        private int upperTimeoutBound;
        [DataMember]
        public int UpperTimeoutBound
        {
            get { return upperTimeoutBound; }
            set { upperTimeoutBound = value; }
        }
        private string connectorName;
        /// <summary>
        /// A DataMember without a Name uses the property name as the serialized element name, so
        /// renaming any of these properties stops older saved data from filling it.
        /// </summary>
        [DataMember]
        public string ConnectorName
        {
            get { return connectorName; }
            set { connectorName = value; }
        }
        private string connectorDescription;
        [DataMember]
        public string ConnectorDescription
        {
            get { return connectorDescription; }
            set { connectorDescription = value; }
        }
        private string connectorDisplayName;
        [DataMember]
        public string ConnectorDisplayName
        {
            get { return connectorDisplayName; }
            set { connectorDisplayName = value; }
        }

        private string haServiceName;
        [DataMember]
        public string HAServiceName
        {
            get { return haServiceName; }
            set { haServiceName = value; }
        }
        private int maxPollRetryAttempt;
        [DataMember]
        public int MaxPollRetryAttempt
        {
            get { return maxPollRetryAttempt; }
            set { maxPollRetryAttempt = value; }
        }
        private bool winAuthOverride;
        [DataMember]
        public bool WinAuthOverride
        {
            get { return winAuthOverride; }
            set { winAuthOverride = value; }
        }

        private bool authTokenRequired;
        [DataMember]
        public bool AuthTokenRequired
        {
            get { return authTokenRequired; }
            set { authTokenRequired = value; }
        }
        /// <summary>
        /// Stored and serialized as plain text alongside the other members. AuthTokenRequired is a
        /// separate flag, and nothing here ties the two together.
        /// </summary>
        private string authTokenCode;
        [DataMember]
        public string AuthTokenCode
        {
            get { return authTokenCode; }
            set { authTokenCode = value; }
        }

        private string version;
        [DataMember]
        public string Version
        {
            get { return version; }
            set { version = value; }
        }

        /// <summary>
        /// Held only as a string; nothing in this class parses dates with it.
        /// </summary>
        private string pollCriteriaDateFormat;
        [DataMember]
        public string PollCriteriaDateFormat
        {
            get { return pollCriteriaDateFormat; }
            set { pollCriteriaDateFormat = value; }
        }

    }
}
