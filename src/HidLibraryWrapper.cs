/*
 * Lists HidSharp's local HID devices lazily, skips those outside the vendor and product filters
 * (an empty filter allows all), and copies the rest into HidSharpDevice objects. Send and Recv run
 * through Transfer, which opens a device's stream on first use, applies the caller's timeout and
 * turns exceptions into TUsbResult values. Write is Send followed by Recv.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using HidSharp;
using Sentrion.Tools;

namespace UsbHid
{
    /// <summary>
    /// Back-end on HidSharp. A device's stream is opened at its first transfer and closed when the
    /// device is removed.
    /// </summary>
    internal class HidLibraryWrapper : UsbHidHost
    {
        private class HidSharpDevice : UsbHidBaseDevice
        {
            /// <summary>
            /// Device is kept so that Transfer can open the stream later. Stream stays null until
            /// the first transfer and again after removal.
            /// </summary>
            public HidDevice Device;
            public HidStream Stream;

            public HidSharpDevice( UsbHidHost pHost ) : base( pHost )
            {
            }
        }

        /// <summary>
        /// This iterator runs only as its result is enumerated, and it runs again on each
        /// enumeration.
        /// </summary>
        public override IEnumerable<UsbHidBaseDevice> EnumerateDevices()
        {
            ushort[] pVendorIds = VendorId;
            ushort[] pProductIds = ProductId;
            foreach ( HidDevice pHidDevice in DeviceList.Local.GetHidDevices() )
            {
                HidSharpDevice pDevice = new HidSharpDevice( this );
                pDevice.Device = pHidDevice;
                pDevice.Path = pHidDevice.DevicePath;
                pDevice.Name = pHidDevice.GetProductName();
                pDevice.VendorId = (ushort)pHidDevice.VendorID;
                pDevice.ProductId = (ushort)pHidDevice.ProductID;
                // The filter runs before the report descriptor is read, so excluded devices never
                // have their descriptor parsed.
                if ( ( pVendorIds.Length > 0 && !pVendorIds.Contains( pDevice.VendorId ) )
                    || ( pProductIds.Length > 0 && !pProductIds.Contains( pDevice.ProductId ) ) ) continue;

                // The low half of the first top-level usage; the high half is its page.
                pDevice.Usage = (ushort)pHidDevice.GetReportDescriptor().DeviceItems.SelectMany( pItem => pItem.Usages.GetAllValues() ).FirstOrDefault();
                // A descriptor with no usages gives Usage 0 through FirstOrDefault.
                yield return pDevice;
            }
        }

        private TUsbResult Transfer( UsbHidBaseDevice pDevice, int iTimeoutMs, Action<HidStream> pTransfer )
        {
            HidSharpDevice pOwn = pDevice as HidSharpDevice;
            if ( pOwn == null ) return TUsbResult.InvalidDevice;
            // TryOpen stores the stream straight into the field, so an opened stream is reused
            // until DeviceRemoved disposes it.
            if ( pOwn.Stream == null && !pOwn.Device.TryOpen( out pOwn.Stream ) )
            {
                DebugLog.Error( FMT( "Cannot open {0}" ), pDevice );
                return TUsbResult.InvalidDevice;
            }

            // Timeouts are set on every call because each caller passes its own.
            pOwn.Stream.ReadTimeout = iTimeoutMs;
            pOwn.Stream.WriteTimeout = iTimeoutMs;
            // A TimeoutException from the stream becomes Timeout, and an IOException becomes a
            // logged Fail. Any other exception reaches the caller.
            try
            {
                pTransfer( pOwn.Stream );
            }
            catch ( TimeoutException )
            {
                return TUsbResult.Timeout;
            }
            catch ( IOException pException )
            {
                DebugLog.Error( FMT( "Transfer on {0} failed: {1}" ), pDevice, pException.Message );
                return TUsbResult.Fail;
            }
            return TUsbResult.Success;
        }

        protected override void DeviceRemoved( UsbHidBaseDevice pDevice )
        {
            HidSharpDevice pOwn = pDevice as HidSharpDevice;
            if ( pOwn == null || pOwn.Stream == null ) return;
            // Disposing and clearing the stream makes the next transfer on this device open a new
            // one.
            pOwn.Stream.Dispose();
            pOwn.Stream = null;
        }

        public override TUsbResult Send( UsbHidBaseDevice pDevice, byte[] pSend, int iTimeoutMs )
        {
            TUsbResult eResult = Transfer( pDevice, iTimeoutMs, pStream => pStream.Write( pSend ) );
            if ( eResult == TUsbResult.Success ) RaiseDataWrite( pDevice, pSend );
            return eResult;
        }

        public override TUsbResult Recv( UsbHidBaseDevice pDevice, out byte[] pRecv, int iTimeoutMs )
        {
            byte[] pData = null;
            // The lambda assigns a local because a C# lambda can't use an out parameter. DataRead
            // is raised only when the read succeeded.
            TUsbResult eResult = Transfer( pDevice, iTimeoutMs, pStream => pData = pStream.Read() );
            if ( eResult == TUsbResult.Success ) RaiseDataRead( pDevice, pData );
            pRecv = pData;
            return eResult;
        }

        public override TUsbResult Write( UsbHidBaseDevice pDevice, byte[] pSend, out byte[] pRecv, int iTimeoutMs )
        {
            pRecv = null;
            TUsbResult eResult = Send( pDevice, pSend, iTimeoutMs );
            // Recv runs only after Send succeeds, so a failed send leaves pRecv null.
            return eResult == TUsbResult.Success ? Recv( pDevice, out pRecv, iTimeoutMs ) : eResult;
        }
    }
}
