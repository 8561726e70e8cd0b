/*
 * Holds the last known connector state and two long update times in one synchronized default
 * instance, and the monitor service writes IsConnectorRunning on each status check. The values are
 * plain fields rather than declared settings properties, so they are kept only in memory.
 */
namespace MCMService
{
    using System.Configuration;
    using System.Runtime.CompilerServices;

    public class ServiceStatus : ApplicationSettingsBase
    {
        private long lastTimeUpdateEvent;
        private static ServiceStatus defaultInstance = (ServiceStatus)SettingsBase.Synchronized(new ServiceStatus());
        private bool isConnectorRunning;
        private long lastTimeUpdateAlert;

        public bool IsConnectorRunning
        {
            get
            {
                return this.isConnectorRunning;
            }
            set
            {
                this.isConnectorRunning = value;
            }
        }

        public long LastTimeUpdateEvent
        {
            get
            {
                return this.lastTimeUpdateEvent;
            }
            set
            {
                this.lastTimeUpdateEvent = value;
            }
        }

        public long LastTimeUpdateAlert
        {
            get
            {
                return this.lastTimeUpdateAlert;
            }
            set
            {
                this.lastTimeUpdateAlert = value;
            }
        }

        public static ServiceStatus Default
        {
            get
            {
                return defaultInstance;
            }
        }
    }
}
