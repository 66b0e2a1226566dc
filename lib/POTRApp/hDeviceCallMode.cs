/*
 * Call modes 0 to 2, with UNKNOWN at -1 rather than zero.
 */
namespace POTRApp
{
    public enum hDeviceCallMode
    {
        FREE = 0,
        ONEWAY = 1,
        CALLBACKREQUEST = 2,
        UNKNOWN = -1
    }
}
