/*
 * Holds a device's identity (path, name, ids, usage), its owning host, and events that only this
 * assembly can raise. Equality covers the identity fields only, so a device found again on a later
 * enumeration compares equal to the one already held.
 */
using System;

namespace UsbHid
{
    /// <summary>
    /// A device in the host's map. Two devices are equal when path, name, ids and usage are.
    /// </summary>
    public class UsbHidBaseDevice
    {
        public UsbHidBaseDevice( UsbHidHost pHost )
        {
            Host = pHost;
        }

        public UsbHidHost Host { get; }

        public string Path { get; set; }
        public string Name { get; set; }
        public ushort VendorId { get; set; }
        public ushort ProductId { get; set; }
        public ushort Usage { get; set; }

        public event Action OnDisconnected;
        public event Action<byte[]> DataRead;
        public event Action<byte[]> DataWrite;

        /// <summary>
        /// Each raiser does nothing when no handler is attached.
        /// </summary>
        internal void RaiseDisconnected() { if ( OnDisconnected != null ) OnDisconnected(); }
        internal void RaiseDataRead( byte[] pData ) { if ( DataRead != null ) DataRead( pData ); }
        internal void RaiseDataWrite( byte[] pData ) { if ( DataWrite != null ) DataWrite( pData ); }

        /// <summary>
        /// Neither the host nor the concrete type is compared, so two devices of different
        /// subclasses with the same fields are equal.
        /// </summary>
        public override bool Equals( object pObject )
        {
            UsbHidBaseDevice pDevice = pObject as UsbHidBaseDevice;
            return pDevice != null && Path == pDevice.Path && Name == pDevice.Name && VendorId == pDevice.VendorId
                && ProductId == pDevice.ProductId && Usage == pDevice.Usage;
        }

        public override int GetHashCode()
        {
            // Hashes the same five fields that Equals compares, so equal devices get equal hashes.
            return HashCode.Combine( Path, Name, VendorId, ProductId, Usage );
        }

        public override string ToString()
        {
            // Name "Loopback", ids 0x1234 and 0x5678 and path "loopback:0" give "Loopback
            // (1234:5678) loopback:0".
            return string.Format( "{0} ({1:X4}:{2:X4}) {3}", Name, VendorId, ProductId, Path );
        }
    }
}
