/*
 * Relative paths that are appended to base URLs for outgoing requests and used as UriTemplates for
 * the HA endpoint.
 */
namespace MCMService
{
    public class Routing
    {
        public const string CONNECTOR_STATUS = "/connector_status/";
        public const string CONNECTOR_STATUS_FROM_HA = "/connector_status_from_ha/";
        public const string START_SERVICE = "/start_service/";
        public const string STOP_SERVICE = "/stop_service/";
    }
}
