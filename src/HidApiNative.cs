/*
 * Binds hidapi's C functions through P/Invoke and exposes them only through the explicit
 * HidApiGeneric members. Those members turn the interface's int lengths into UIntPtr for size_t
 * and give hid_close, which returns nothing, a result of 0.
 */
using System;

using System.Runtime.InteropServices;

namespace UsbHid
{
    /// <summary>
    /// HidApiGeneric on the native hidapi library (Debian's libhidapi-hidraw0). In C the lengths
    /// are size_t and hid_close returns void.
    /// </summary>
    internal class HidApiNative : HidApiGeneric
    {
        /// <summary>
        /// The runtime's native loader resolves this file name when one of the externs is first
        /// called.
        /// </summary>
        private const string Library = "libhidapi-hidraw.so.0";

        [DllImport( Library )] static extern int hid_init();
        [DllImport( Library )] static extern int hid_exit();
        [DllImport( Library )] static extern IntPtr hid_enumerate( ushort vendor_id, ushort product_id );
        [DllImport( Library )] static extern void hid_free_enumeration( IntPtr hid_device_info );
        [DllImport( Library )] static extern IntPtr hid_open_path( string path );
        [DllImport( Library )] static extern int hid_write( IntPtr device, byte[] buffer, UIntPtr length );
        /// <summary>
        /// hidapi returns the number of bytes read, 0 when the timeout passes with no report, and
        /// -1 on error.
        /// </summary>
        [DllImport( Library )] static extern int hid_read_timeout( IntPtr device, [Out] byte[] buffer, UIntPtr size, int timeout_ms );
        [DllImport( Library )] static extern int hid_set_nonblocking( IntPtr device, int nonblock );
        [DllImport( Library )] static extern void hid_close( IntPtr device );

        /// <summary>
        /// Inside these bodies the bare name binds to the static extern, because an explicit
        /// interface member can't be called by simple name, so none of them calls itself.
        /// </summary>
        int HidApiGeneric.hid_init() { return hid_init(); }
        int HidApiGeneric.hid_exit() { return hid_exit(); }
        IntPtr HidApiGeneric.hid_enumerate( ushort vendor_id, ushort product_id ) { return hid_enumerate( vendor_id, product_id ); }
        void HidApiGeneric.hid_free_enumeration( IntPtr hid_device_info ) { hid_free_enumeration( hid_device_info ); }
        IntPtr HidApiGeneric.hid_open_path( string path ) { return hid_open_path( path ); }
        /// <summary>
        /// An int length widened to UIntPtr matches size_t on both 32-bit and 64-bit processes.
        /// </summary>
        int HidApiGeneric.hid_write( IntPtr device, byte[] buffer, int length ) { return hid_write( device, buffer, (UIntPtr)length ); }
        int HidApiGeneric.hid_read_timeout( IntPtr device, byte[] buffer, int size, int timeout_ms ) { return hid_read_timeout( device, buffer, (UIntPtr)size, timeout_ms ); }
        int HidApiGeneric.hid_set_nonblocking( IntPtr device, int nonblock ) { return hid_set_nonblocking( device, nonblock ); }
        int HidApiGeneric.hid_close( IntPtr device ) { hid_close( device ); return 0; }
    }
}
