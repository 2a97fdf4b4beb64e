/*
 * Declares the calls a HID backend offers: library init and exit, enumeration by vendor and
 * product id, opening a device by path, timed reads, writes, non-blocking mode and close. The
 * pointer that enumeration returns is handed back to hid_free_enumeration.
 */
using System;

using System.Runtime.InteropServices;

namespace UsbHid
{
    interface HidApiGeneric
    {
        int hid_init();
        int hid_exit();

        IntPtr hid_enumerate( ushort vendor_id, ushort product_id );
        void hid_free_enumeration( IntPtr hid_device_info );

        IntPtr hid_open_path( string path );

        int hid_write( IntPtr device, [In]byte[] buffer, int length );
        int hid_read_timeout( IntPtr device, [In][Out]byte[] buffer, int size, int timeout_ms );

        int hid_set_nonblocking( IntPtr device, int nonblock );
        int hid_close( IntPtr device );

    }
}
