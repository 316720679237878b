/*
 * Reply status codes; DalneTec acts on GW_WAIT_AND_RETRY and GW_REDIRECT and delivers the rest as
 * normal responses.
 */
namespace com.torvinex.network.proto
{
    public enum GatewayStatus
    {
        GW_OK = 1,
        GW_ERROR = 2,
        GW_WAIT_AND_RETRY = 3,
        GW_UNDER_MAINTENANCE = 4,
        GW_FORCED_UPGRADE_REQUIRED = 5,
        GW_ACCESS_DENIED = 6,
        GW_NO_HTTP_RESPONSE = 10,
        GW_REDIRECT = 11,
        UNUSED12 = 12,
        UNUSED13 = 13
    }
}
