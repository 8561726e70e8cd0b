/*
 * Declares the HTTP GET operations the HA endpoint exposes. Each is routed by a Routing constant
 * and returns a string, and ScomServiceMethodsHA implements them.
 */
namespace MCMService
{
    using System;
    using System.ServiceModel;
    using System.ServiceModel.Web;

    [ServiceContract(Name="ScomServiceMethodsHA")]
    internal interface IScomServices
    {
        /// <summary>
        /// With a JSON response format, a returned string is sent as a quoted JSON string, which is
        /// why readers of this route decode the body twice.
        /// </summary>
        [OperationContract, WebGet(UriTemplate=Routing.CONNECTOR_STATUS_FROM_HA, ResponseFormat=WebMessageFormat.Json, RequestFormat=WebMessageFormat.Json)]
        string GetConnectorStatusFromHA();
        [OperationContract, WebGet(UriTemplate=Routing.START_SERVICE, ResponseFormat=WebMessageFormat.Json, RequestFormat=WebMessageFormat.Json)]
        string StartService();
        [OperationContract, WebGet(UriTemplate=Routing.STOP_SERVICE, ResponseFormat=WebMessageFormat.Json, RequestFormat=WebMessageFormat.Json)]
        string StopService();
    }
}
