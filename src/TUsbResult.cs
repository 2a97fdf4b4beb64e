/*
 * Result codes returned by the host's Recv, Send and Write operations.
 */
namespace UsbHid
{
    public enum TUsbResult
    {
        Success,
        Fail,
        Timeout,
        InvalidDevice,
    }
}
