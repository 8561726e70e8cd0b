/*
 * Defines the HTTP contract of a WCF status service, where each operation binds one path from
 * Routing to a handler that returns a string, with JSON declared as the message format. Eight
 * operations answer GET requests, and two accept POST requests whose raw body arrives as a Stream.
 */
using System;
using System.IO;
using System.ServiceModel;
using System.ServiceModel.Web;


namespace SCOMConnector
{
    /// <summary>
    /// Name fixes the published contract name as ScomStatusService, independent of the interface
    /// name; the interface itself is internal because it has no access modifier.
    /// </summary>
    [ServiceContract(Name = "ScomStatusService")]
    interface IScomStatusService
    {
        /// <summary>
        /// WebGet binds the operation to HTTP GET on its UriTemplate; a GET carries no body, so
        /// only the JSON response format has an effect.
        /// </summary>
        [OperationContract]
        [WebGet(UriTemplate = Routing.ALERTS_PROCESSED,
               RequestFormat = WebMessageFormat.Json,
               ResponseFormat = WebMessageFormat.Json)]
        string GetAlertsProcessed();
        [OperationContract]
        [WebGet(UriTemplate = Routing.EVENTS_PROCESSED,
               RequestFormat = WebMessageFormat.Json,
               ResponseFormat = WebMessageFormat.Json)]
        string GetEventsProcessed();

        [OperationContract]
        [WebGet(UriTemplate = Routing.VALROLOR_UP,
               RequestFormat = WebMessageFormat.Json,
               ResponseFormat = WebMessageFormat.Json)]
        string GetValrolorUp();

        [OperationContract]
        [WebGet(UriTemplate = Routing.SCOM_UP,
               RequestFormat = WebMessageFormat.Json,
               ResponseFormat = WebMessageFormat.Json)]
        string GetScom_Up();

        /// <summary>
        /// With a Stream parameter and the Bare body style, WCF hands the handler the unparsed
        /// request body, so the implementation must read and decode the JSON itself; Method limits
        /// the route to POST.
        /// </summary>
        [OperationContract]
        [WebInvoke(UriTemplate = Routing.EVENT_POST,
               BodyStyle = WebMessageBodyStyle.Bare,
               RequestFormat = WebMessageFormat.Json,
               ResponseFormat = WebMessageFormat.Json,
               Method = "POST")]
        string GetEventPost(Stream body);

        /// <summary>
        /// Bound to the update_Primary_status route, not a route named after the method; like the
        /// event post, it receives the raw POST body as a Stream.
        /// </summary>
        [OperationContract]
        [WebInvoke(UriTemplate = Routing.UPDATE_Primary_STATUS,
               BodyStyle = WebMessageBodyStyle.Bare,
               RequestFormat = WebMessageFormat.Json,
               ResponseFormat = WebMessageFormat.Json,
               Method = "POST")]
        string StartSecondary(Stream body);
        [OperationContract]
        [WebGet(UriTemplate = Routing.CONNECTOR_STATUS,
               RequestFormat = WebMessageFormat.Json,
               ResponseFormat = WebMessageFormat.Json)]
        string GetConnectorStatus();

        [OperationContract]
        [WebGet(UriTemplate = Routing.ISOLATION_MODE,
               RequestFormat = WebMessageFormat.Json,
               ResponseFormat = WebMessageFormat.Json)]
        string SetSecondaryToIsolation();

        [OperationContract]
        [WebGet(UriTemplate = Routing.SCOM_COUNT,
               RequestFormat = WebMessageFormat.Json,
               ResponseFormat = WebMessageFormat.Json)]
        string GetScomCount();

        [OperationContract]
        [WebGet(UriTemplate = Routing.VALROLOR_COUNT,
               RequestFormat = WebMessageFormat.Json,
               ResponseFormat = WebMessageFormat.Json)]
        string GetValrolorCount();
    }

    /// <summary>
    /// Routes are const strings because attribute arguments such as UriTemplate must be
    /// compile-time constants.
    /// </summary>
    public static class Routing
    {
        public const string ALERTS_PROCESSED = "/alerts_processed/";
        public const string EVENTS_PROCESSED = "/events_processed/";
        public const string VALROLOR_UP = "/valrolor_up/";
        public const string SCOM_UP = "/scom_up/";
        public const string EVENT_POST = "/event_post/";
        public const string LAST_UPDATE_TIME_EVENT = "/last_updatetime_event/";
        public const string LAST_UPDATE_TIME_ALERT = "/last_updatetime_alert/";
        public const string UPDATE_Primary_STATUS = "/update_Primary_status/";
        public const string CONNECTOR_STATUS = "/connector_status/";
        public const string ISOLATION_MODE = "/set_isolation_mode/";
        public const string SCOM_COUNT = "/scom_count/";
        public const string VALROLOR_COUNT = "/valrolor_count/";
    }
}
