/*
 * Picks a back-end from the first argument and subscribes printers to the host's events. It
 * collects every added device that is not a simulator into a list, adds two simulators and starts
 * the host. After two seconds it sends the same four bytes to each collected device and prints
 * each result, then removes one simulator and stops.
 */
#:project ../src/UsbHid.csproj
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

using UsbHid;

TUsbHidLibrary eLibrary;
// A missing or unparsable first argument becomes -1 and goes to Generate anyway; a null host ends
// the program with exit code 1.
if ( !Enum.TryParse( args.FirstOrDefault(), out eLibrary ) ) eLibrary = (TUsbHidLibrary)( -1 );
UsbHidHost pHost = UsbHidHost.Generate( eLibrary );
if ( pHost == null )
{
    Console.WriteLine( "no host" );
    return 1;
}

List<UsbHidBaseDevice> pFound = new List<UsbHidBaseDevice>();
pHost.OnDeviceAdded += pDevice =>
{
    Console.WriteLine( "added: {0}", pDevice );
    // The list is locked here and where it is read, because additions arrive through the host's
    // event. Simulators are left out because both back-ends answer a transfer on a simulator with
    // InvalidDevice.
    if ( !( pDevice is UsbHidSimulator ) ) lock ( pFound ) pFound.Add( pDevice );
};
pHost.OnDeviceRemoved += pDevice => Console.WriteLine( "removed: {0}", pDevice );
pHost.OnDeviceChanged += pDevice => Console.WriteLine( "changed: {0}", pDevice );
pHost.DataRead += ( pDevice, pData ) => Console.WriteLine( "read: {0}", BitConverter.ToString( pData ) );
pHost.DataWrite += ( pDevice, pData ) => Console.WriteLine( "written: {0}", BitConverter.ToString( pData ) );

UsbHidSimulator pSimulator = pHost.AddSimulator( "sim1", "Simulator 1", 0x1234, 1, 1 );
pHost.AddSimulator( "sim2", "Simulator 2", 0x1234, 2, 1 );
pHost.Start();
// Gives devices reported after Start time to arrive before the list is read.
Thread.Sleep( 2000 );
lock ( pFound )
{
    foreach ( UsbHidBaseDevice pDevice in pFound )
    {
        byte[] pReply;
        // Write sends, then waits up to 500 ms for a reply and returns the TUsbResult that is
        // printed.
        Console.WriteLine( "write: {0}", pHost.Write( pDevice, new byte[] { 0, 1, 2, 3 }, out pReply, 500 ) );
    }
}
pHost.RemoveSimulator( pSimulator );
pHost.Stop();
return 0;
