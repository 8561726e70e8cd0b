/*
 * Holds the connection details for one SCOM server (host, domain, user ID, password, a GUID string
 * and a priority) as a data contract whose every property is serialized.
 */
using System;
using System.Runtime.Serialization;



namespace ConnectorUtil
{
    [DataContract]
    public class ScomServerDetail
    {
        private string scomAddressHost;
        [DataMember]
        public string ScomAddressHost { get { return scomAddressHost; } set { scomAddressHost = value; } }

        private string domain;
        [DataMember]
        public string Domain { get { return domain; } set { domain = value; } }

        private string userId;
        [DataMember]
        public string UserId { get { return userId; } set { userId = value; } }

        private string password;
        [DataMember]
        public string Password { get { return password; } set { password = value; } }

        private string guid;
        [DataMember]
        public string Guid { get { return guid; } set { guid = value; } }
        /// <summary>
        /// Defaults to 0; this class stores the value but applies no ordering among servers.
        /// </summary>
        private int priority;
        [DataMember]
        public int Priority { get { return priority; } set { priority = value; } }
    }
}
