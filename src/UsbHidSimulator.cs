namespace UsbHid
{
    /// <summary>
    /// A device that the program adds itself (UsbHidHost.AddSimulator). No back-end transfers on it.
    /// </summary>
    public class UsbHidSimulator : UsbHidBaseDevice
    {
        public UsbHidSimulator( UsbHidHost pHost ) : base( pHost )
        {
        }
    }
}
