/*
 * Client platform codes with fixed integer values.
 */
namespace com.torvinex.network.proto
{
    public enum Platform
    {
        NA = 0,
        IOS = 1,
        ANDROID = 2,
        WEB = 3,
        WINDOWS_PHONE = 4,
        UNUSED5 = 5,
        UNUSED6 = 6
    }
}
