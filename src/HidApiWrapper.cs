/*
 * Finds devices by calling hid_enumerate once for each vendor and product pair, walking the
 * returned linked list and copying each entry into a HidApiDevice before the list is freed. Send,
 * Recv and Write first go through Open, which opens the handle once and reuses it. DeviceRemoved
 * closes that handle and clears it, so a later transfer opens the device again. Data events are
 * raised only after a transfer succeeds.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

using Sentrion.Tools;

namespace UsbHid
{
    /// <summary>
    /// Back-end on the native hidapi library. A device is opened at its first transfer and closed
    /// when it is removed.
    /// </summary>
    internal class HidApiWrapper : UsbHidHost
    {
        // The leading fields of hidapi's struct hid_device_info.
        [StructLayout( LayoutKind.Sequential )]
        private struct THidDeviceInfo
        {
            /// <summary>
            /// PtrToStructure reads these fields in declaration order with the platform's padding,
            /// so any field before next that is reordered or dropped moves next to the wrong
            /// offset.
            /// </summary>
            public IntPtr path;
            public ushort vendor_id, product_id;
            public IntPtr serial_number;
            public ushort release_number;
            public IntPtr manufacturer_string, product_string;
            public ushort usage_page, usage;
            public int interface_number;
            /// <summary>
            /// A zero next ends the list and the walk in EnumerateDevices.
            /// </summary>
            public IntPtr next;
        }

        private class HidApiDevice : UsbHidBaseDevice
        {
            /// <summary>
            /// Zero means not open. Open sets it, and DeviceRemoved closes it and sets it back to
            /// zero.
            /// </summary>
            public IntPtr Handle;

            public HidApiDevice( UsbHidHost pHost ) : base( pHost )
            {
            }
        }

        private HidApiGeneric m_pApi = new HidApiNative();

        protected override void Init()
        {
            if ( m_pApi.hid_init() != 0 ) throw new InvalidOperationException( FMT( "hid_init failed" ) );
        }

        protected override void Terminate()
        {
            m_pApi.hid_exit();
        }

        public override IEnumerable<UsbHidBaseDevice> EnumerateDevices()
        {
            List<UsbHidBaseDevice> pDevices = new List<UsbHidBaseDevice>();
            // An empty filter becomes {0}, which hidapi treats as "any", so one call covers every
            // device. For example, VendorId {0x1111} with an empty ProductId gives the single call
            // hid_enumerate(0x1111, 0).
            ushort[] pVendorIds = VendorId.Length > 0 ? VendorId : new ushort[] { 0 };
            ushort[] pProductIds = ProductId.Length > 0 ? ProductId : new ushort[] { 0 };
            foreach ( ushort iVendorId in pVendorIds )
            {
                foreach ( ushort iProductId in pProductIds )
                {
                    IntPtr pList = m_pApi.hid_enumerate( iVendorId, iProductId );
                    for ( IntPtr pEntry = pList; pEntry != IntPtr.Zero; )
                    {
                        THidDeviceInfo pInfo = Marshal.PtrToStructure<THidDeviceInfo>( pEntry );
                        HidApiDevice pDevice = new HidApiDevice( this );
                        // Strings are copied into managed strings here because every pointer in
                        // the list becomes invalid at hid_free_enumeration.
                        pDevice.Path = Marshal.PtrToStringUTF8( pInfo.path );
                        pDevice.Name = ReadWideString( pInfo.product_string );
                        pDevice.VendorId = pInfo.vendor_id;
                        pDevice.ProductId = pInfo.product_id;
                        pDevice.Usage = pInfo.usage;
                        pDevices.Add( pDevice );
                        // next is taken from the managed copy, so the walk never reads memory
                        // after the list is freed.
                        pEntry = pInfo.next;
                    }
                    m_pApi.hid_free_enumeration( pList );
                }
            }
            return pDevices;
        }

        // wchar_t is 4 bytes on Linux.
        private static string ReadWideString( IntPtr pString )
        {
            // Reads 4-byte code points until a 0 terminator is found, so L"Ab" is read as 0x41,
            // 0x62, 0 and gives "Ab". A null pointer gives "".
            string sResult = "";
            for ( int iOffset = 0; pString != IntPtr.Zero && Marshal.ReadInt32( pString, iOffset ) != 0; iOffset += 4 )
                sResult += char.ConvertFromUtf32( Marshal.ReadInt32( pString, iOffset ) );
            return sResult;
        }

        // Null for a device that is not this back-end's or cannot be opened.
        private HidApiDevice Open( UsbHidBaseDevice pDevice )
        {
            // A device that is already open is returned as it is. A device of another type, such
            // as a simulator, gives null, which the callers turn into InvalidDevice.
            HidApiDevice pOwn = pDevice as HidApiDevice;
            if ( pOwn == null || pOwn.Handle != IntPtr.Zero ) return pOwn;

            pOwn.Handle = m_pApi.hid_open_path( pOwn.Path );
            if ( pOwn.Handle == IntPtr.Zero )
            {
                DebugLog.Error( FMT( "Cannot open {0}" ), pDevice );
                return null;
            }
            // Puts the handle in blocking mode, 0 meaning not non-blocking, before the first
            // transfer.
            m_pApi.hid_set_nonblocking( pOwn.Handle, 0 );
            return pOwn;
        }

        protected override void DeviceRemoved( UsbHidBaseDevice pDevice )
        {
            HidApiDevice pOwn = pDevice as HidApiDevice;
            // A device that was never opened has nothing to close. Clearing the handle lets the
            // next transfer reopen a device that comes back.
            if ( pOwn == null || pOwn.Handle == IntPtr.Zero ) return;
            m_pApi.hid_close( pOwn.Handle );
            pOwn.Handle = IntPtr.Zero;
        }

        public override TUsbResult Send( UsbHidBaseDevice pDevice, byte[] pSend, int iTimeoutMs )
        {
            HidApiDevice pOwn = Open( pDevice );
            if ( pOwn == null ) return TUsbResult.InvalidDevice;
            // Any negative result from hidapi is reported as Fail, and DataWrite is then not
            // raised.
            if ( m_pApi.hid_write( pOwn.Handle, pSend, pSend.Length ) < 0 ) return TUsbResult.Fail;
            RaiseDataWrite( pDevice, pSend );
            return TUsbResult.Success;
        }

        public override TUsbResult Recv( UsbHidBaseDevice pDevice, out byte[] pRecv, int iTimeoutMs )
        {
            pRecv = null;
            HidApiDevice pOwn = Open( pDevice );
            if ( pOwn == null ) return TUsbResult.InvalidDevice;

            // The buffer is cut down to the bytes actually read, so a 2-byte report comes back as
            // a 2-byte array.
            byte[] pBuffer = new byte[4096];
            int iRead = m_pApi.hid_read_timeout( pOwn.Handle, pBuffer, pBuffer.Length, iTimeoutMs );
            // A result of 0 means no report arrived within iTimeoutMs.
            if ( iRead == 0 ) return TUsbResult.Timeout;
            if ( iRead < 0 ) return TUsbResult.Fail;
            Array.Resize( ref pBuffer, iRead );
            pRecv = pBuffer;
            RaiseDataRead( pDevice, pRecv );
            return TUsbResult.Success;
        }

        public override TUsbResult Write( UsbHidBaseDevice pDevice, byte[] pSend, out byte[] pRecv, int iTimeoutMs )
        {
            pRecv = null;
            TUsbResult eResult = Send( pDevice, pSend, iTimeoutMs );
            // Recv runs only after Send succeeds; otherwise Send's result is returned and pRecv
            // stays null. Each step gets the whole timeout, so one call can wait about twice
            // iTimeoutMs.
            return eResult == TUsbResult.Success ? Recv( pDevice, out pRecv, iTimeoutMs ) : eResult;
        }
    }
}
