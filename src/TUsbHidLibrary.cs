/*
 * Names the two backends from which UsbHidHost.Generate can build a host.
 */
namespace UsbHid
{
    public enum TUsbHidLibrary
    {
        HidLibrary,
        HidApi,
    }
}
