using log4net;
using System;
using System.Collections;
using System.Threading;

namespace SCOMConnector {

    /// <summary>
    /// Has the FIFO queue which contains the data to be sent between SCOM and Valrolor
    /// </summary>
    public sealed class ValrolorQueue 
    {
        /// <summary>
        /// Message Holder, synchronized for the threads that add and take data
        /// </summary>
        private static readonly Queue mq = Queue.Synchronized(new Queue());

        /// <summary>
        /// Given Singleton instance
        /// </summary>
        private static readonly ValrolorQueue instance = new ValrolorQueue();

        /// <summary>
        /// Event Reset
        /// </summary>
        private static AutoResetEvent dataAddedEvent = new AutoResetEvent(false);

        /// <summary>
        /// Logger
        /// </summary>
        private readonly  ILog log = LogManager.GetLogger("FileLogger");

        /// <summary>
        /// Default Constructor
        /// </summary>
        ValrolorQueue()
        {
        }

        /// <summary>
        /// check if the empty
        /// </summary>
        public bool IsEmpty
        {
            get
            {
                log.Debug("Valrolor Queue count: " + mq.Count);
                return mq.Count == 0;
            }
        }

        /// <summary>
        /// ValrolorQueue instance
        /// </summary>
        public static ValrolorQueue Instance
        {
            get
            {
                return instance;
            }
        }

        /// <summary>
        /// Add the data to Queue
        /// </summary>
        /// <param name="data">data</param>
        public void AddData(ValrolorRequest data)
        {
            try
            {
                mq.Enqueue(data);
                dataAddedEvent.Set();
                log.Debug("Data added to queue: " + data);
            }
            catch (Exception ex)
            {
                log.Error("Failed to add data to queue: " + data);
                throw ex;
            }


        }

        /// <summary>
        /// Remove data from queue
        /// </summary>
        public void RemoveData()
        {
            try
            {
                if (mq.Count > 0)
                {
                    mq.Dequeue();
                }
                log.Debug("Data Removed from Valrolor Queue");
            }
            catch (Exception ex)
            {
                log.Error("Failed to delete data from queue: " + ex.Message);
                throw ex;
            }
        }

        /// <summary>
        /// Gets the data from the queue
        /// </summary>
        /// <returns>Valrolor data</returns>
        public ValrolorRequest GetData()
        {
            try
            {
                while (mq.Count == 0)
                {
                    dataAddedEvent.WaitOne();
                }

                log.Debug("Data Fetched from Valrolor Queue");
                return (ValrolorRequest)mq.Peek();
            }
            catch (Exception ex)
            {
                log.Error("Failed to fetch data from queue: " + ex.Message);
                throw ex;
            }

        }

        /// <summary>
        /// Clear data from queue
        /// </summary>
        public void ClearQueue()
        {
            try
            {
                mq.Clear();
                log.Info("ValrolorQueue has been cleared");

            }
            catch (Exception ex)
            {
                log.Error("Failed to clear queue" + ex.Message);
                throw ex;
            }

        }
    }

    /// <summary>
    /// Valrolor Request body
    /// </summary>
    public class ValrolorRequest
    {
        /// <summary>
        /// holds type
        /// </summary>
        private string type;

        /// <summary>
        /// last poll time
        /// </summary>
        private DateTime lastPollTime;

        /// <summary>
        /// holds the SCOM data
        /// </summary>
        private string scomData;

        /// <summary>
        /// holds the SCOM address 
        /// </summary>
        private string scomAddress;

        /// <summary>
        /// logger instance
        /// </summary>
        private ILog log = LogManager.GetLogger("FileLogger");
        private int count;

        /// <summary>
        /// Valrolor request
        /// </summary>
        /// <param name="data">Scom Data</param>
        /// <param name="lastPollTime">last poll time</param>
        /// <param name="type">alert/event</param>
        /// <param name="scomAddress">scom address</param>
        public ValrolorRequest(string data, DateTime lastPollTime, string type, string scomAddress)
        {
            ScomData = data;
            Type = type;
            this.scomAddress = scomAddress;
            this.lastPollTime = lastPollTime;
        }

        /// <summary>
        /// Valrolor request
        /// </summary>
        /// <param name="data">Scom Data</param>
        /// <param name="lastPollTime">last poll time</param>
        /// <param name="type">alert/event</param>
        /// <param name="scomAddress">scom address</param>
        /// <param name="count">events count</param>
        public ValrolorRequest( string data, DateTime lastPollTime, string type, string scomAddress, int count) : this(data, lastPollTime, type, scomAddress)
        {
            Count = count;
        }

        /// <summary>
        ///  scom data
        /// </summary>
        public string ScomData
        {
            get
            {
                return scomData;
            }
            set
            {
                scomData = value;
            }
        }

        /// <summary>
        /// Last Poll Time
        /// </summary>
        public DateTime LastPollTime
        {
            get { return lastPollTime; }
            set { lastPollTime = value; }
        }


        /// <summary>
        /// holds type 
        /// </summary>
        public string Type
        {
            get { return type; }
            set { type = value; }
        }

        /// <summary>
        /// scom address
        /// </summary>
        public string ScomAddress
        {
            get { return scomAddress; }
            set { scomAddress = value; }
        }

        /// <summary>
        /// holds count
        /// </summary>
        public int Count { get => count; set => count = value; }
    }

}
