/* Stand-in for one USB HID device, for machines that have none: the hidapi functions that
 * src/HidApiNative.cs calls, for one loopback device that hands back, once, the last report
 * written to it. */
#include <stdlib.h>
#include <string.h>
#include <wchar.h>

struct hid_device_info {
    char *path;
    unsigned short vendor_id, product_id;
    wchar_t *serial_number;
    unsigned short release_number;
    wchar_t *manufacturer_string, *product_string;
    unsigned short usage_page, usage;
    int interface_number;
    struct hid_device_info *next;
};

static char device_path[] = "loopback:0";
static unsigned char report[4096];
static size_t report_length;

int hid_init( void ) { return 0; }
int hid_exit( void ) { return 0; }

struct hid_device_info *hid_enumerate( unsigned short vendor_id, unsigned short product_id )
{
    struct hid_device_info *info;
    if ( ( vendor_id && vendor_id != 0x1234 ) || ( product_id && product_id != 0x5678 ) ) return NULL;
    info = calloc( 1, sizeof *info );
    info->path = device_path;
    info->vendor_id = 0x1234;
    info->product_id = 0x5678;
    info->product_string = L"Loopback";
    info->usage = 1;
    return info;
}

void hid_free_enumeration( struct hid_device_info *info ) { free( info ); }

/* The handle is the device's path. */
void *hid_open_path( const char *path ) { return strcmp( path, device_path ) ? NULL : device_path; }
int hid_set_nonblocking( void *device, int nonblock ) { return 0; }
void hid_close( void *device ) { }

int hid_write( void *device, const unsigned char *data, size_t length )
{
    if ( length > sizeof report ) return -1;
    memcpy( report, data, length );
    return report_length = length;
}

int hid_read_timeout( void *device, unsigned char *data, size_t length, int milliseconds )
{
    size_t read = report_length < length ? report_length : length;
    memcpy( data, report, read );
    report_length = 0;
    return read;
}
