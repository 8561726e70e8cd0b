/*
 * Carries the last alert and event poll times and whether the primary and secondary connectors are
 * running, as a data contract that can be serialized and read back.
 */
using System;
using System.Runtime.Serialization;

namespace ConnectorUtil
{
    [DataContract]
    public class SCOMLastPollTimeConfig
    {
        /// <summary>
        /// An unset DateTime field holds DateTime.MinValue, so a poll time that was never written
        /// reads as that value, not as null.
        /// </summary>
        private DateTime _lastPollTimeAlert;
        private DateTime _lastPollTimeEvent;
        private bool _isPrimaryConnectorRunning;
        private bool _isSecondaryConnectorRunning;

        [DataMember]
        public DateTime LastPollTimeAlert
        {
            get { return _lastPollTimeAlert; }
            set { _lastPollTimeAlert = value; }
        }
        [DataMember]
        public DateTime LastPollTimeEvent
        {
            get { return _lastPollTimeEvent; }
            set { _lastPollTimeEvent = value; }
        }
        [DataMember]
        public bool IsPrimaryConnectorRunning
        {
            get { return _isPrimaryConnectorRunning; }
            set { _isPrimaryConnectorRunning = value; }
        }
        [DataMember]
        public bool IsSecondaryConnectorRunning
        {
            get { return _isSecondaryConnectorRunning; }
            set { _isSecondaryConnectorRunning = value; }
        }
    }
}
