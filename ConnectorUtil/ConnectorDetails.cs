/*
 * Keeps one process-wide set of connector settings in static fields: the connector's name, display
 * name and description, the HA service name and display name, and an auto-start flag.
 */
namespace ConnectorUtil
{
    public static class ConnectorDetails
    {
        /// <summary>
        /// Each static field starts as null, or false for AutoStart, and keeps whatever any caller
        /// last assigned; there is no per-instance copy.
        /// </summary>
        private static string connectorName;
        public static string ConnectorName
        {
            get { return connectorName; }
            set { connectorName = value; }
        }
        private static string connectorDisplayName;
        public static string ConnectorDisplayName
        {
            get { return connectorDisplayName; }
            set { connectorDisplayName = value; }
        }
        private static string connectorDescription;
        public static string ConnectorDescription
        {
            get { return connectorDescription; }
            set { connectorDescription = value; }
        }
        private static string haServicename;
        public static string HAServiceName
        {
            get { return haServicename; }
            set { haServicename = value; }
        }
        private static string _HADisplayName;
        public static string HADisplayName
        {
            get { return _HADisplayName; }
            set { _HADisplayName = value; }
        }
        private static bool autoStart;
        public static bool AutoStart
        {
            get { return autoStart; }
            set { autoStart = value; }
        }
    }


}
