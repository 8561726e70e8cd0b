namespace MCMService
{
    using System;
    using System.ServiceModel;
    using System.ServiceModel.Web;

    [ServiceContract(Name="ScomServiceMethodsHA")]
    internal interface IScomServices
    {
        [OperationContract, WebGet(UriTemplate="/connector_status_from_ha/", ResponseFormat=WebMessageFormat.Json, RequestFormat=WebMessageFormat.Json)]
        string GetConnectorStatusFromHA();
        [OperationContract, WebGet(UriTemplate="/start_service/", ResponseFormat=WebMessageFormat.Json, RequestFormat=WebMessageFormat.Json)]
        string StartService();
        [OperationContract, WebGet(UriTemplate="/stop_service/", ResponseFormat=WebMessageFormat.Json, RequestFormat=WebMessageFormat.Json)]
        string StopService();
    }
}
