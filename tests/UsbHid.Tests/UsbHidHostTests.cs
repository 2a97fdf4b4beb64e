/*
 * Runs hosts of both back-ends and checks the exact order of events. Record logs additions and
 * removals, and WaitFor waits until enough events have arrived. The tests cover adding and
 * removing simulators, rejecting duplicates, a filter change that drops the loopback device, an
 * echoed write, a receive timeout, and InvalidDevice for simulators.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

using UsbHid;
using Xunit;

// The HidApi tests share the stand-in's loopback device, so they stay in this class.
public class UsbHidHostTests
{
    /// <summary>
    /// The disconnect handler is attached inside the removal handler, so only a disconnect raised
    /// after OnDeviceRemoved is logged, and it is logged after the removal.
    /// </summary>
    private static List<string> Record( UsbHidHost pHost )
    {
        List<string> pEvents = new List<string>();
        pHost.OnDeviceAdded += pDevice => pEvents.Add( "added " + pDevice );
        pHost.OnDeviceRemoved += pDevice =>
        {
            pEvents.Add( "removed " + pDevice );
            pDevice.OnDisconnected += () => pEvents.Add( "disconnected" );
        };
        return pEvents;
    }

    private static void WaitFor( List<string> pEvents, int iCount )
    {
        // Waits up to 50 × 100 ms, which is 5 s, and returns without failing. The assertions that
        // follow catch any missing events.
        for ( int i = 0; i < 50 && pEvents.Count < iCount; i++ ) Thread.Sleep( 100 );
    }

    [Fact]
    public void SimulatorsAreAddedOnceStayThroughPollingAndAreRemovedOnce()
    {
        UsbHidHost pHost = UsbHidHost.Generate( TUsbHidLibrary.HidApi );
        List<string> pEvents = Record( pHost );
        UsbHidSimulator pSimulator = pHost.AddSimulator( "a", "A", 1, 2, 3 );
        // A second simulator with the same path is refused even though its name and ids differ.
        Assert.Throws<InvalidOperationException>( () => pHost.AddSimulator( "a", "B", 4, 5, 6 ) );

        pHost.Start();
        WaitFor( pEvents, 2 );
        pHost.Stop();
        // Removal after Stop still raises both events, and removing the same simulator again
        // throws.
        pHost.RemoveSimulator( pSimulator );
        Assert.Throws<InvalidOperationException>( () => pHost.RemoveSimulator( pSimulator ) );

        Assert.Equal( new[] { @"added A (0001:0002) virt:\\a", "added Loopback (1234:5678) loopback:0",
            @"removed A (0001:0002) virt:\\a", "disconnected" }, pEvents );
    }

    [Fact]
    public void HidApiPollingAddsTheLoopbackDeviceAndRemovesItOnceTheFilterExcludesIt()
    {
        UsbHidHost pHost = UsbHidHost.Generate( TUsbHidLibrary.HidApi );
        List<string> pEvents = Record( pHost );
        ushort iUsage = 0;
        pHost.OnDeviceAdded += pDevice => iUsage = pDevice.Usage;

        pHost.Start();
        WaitFor( pEvents, 1 );
        // Changing the filter while polling drops the loopback device, because vendor 0x1234 is
        // not in {0x1111}. This brings the log to three entries.
        pHost.VendorId = new ushort[] { 0x1111 };
        WaitFor( pEvents, 3 );
        pHost.Stop();

        Assert.Equal( 1, iUsage );
        Assert.Equal( new[] { "added Loopback (1234:5678) loopback:0", "removed Loopback (1234:5678) loopback:0", "disconnected" }, pEvents );
    }

    [Fact]
    public void HidApiWriteSendsAndReadsBackAndRecvTimesOut()
    {
        UsbHidHost pHost = UsbHidHost.Generate( TUsbHidLibrary.HidApi );
        // Without Start, enumeration finds exactly the loopback device; Single fails on any other
        // count.
        UsbHidBaseDevice pLoopback = pHost.EnumerateDevices().Single();
        List<string> pEvents = new List<string>();
        pHost.DataWrite += ( pDevice, pData ) => pEvents.Add( "host wrote " + BitConverter.ToString( pData ) );
        pHost.DataRead += ( pDevice, pData ) => pEvents.Add( "host read " + BitConverter.ToString( pData ) );
        pLoopback.DataWrite += pData => pEvents.Add( "device wrote " + BitConverter.ToString( pData ) );
        pLoopback.DataRead += pData => pEvents.Add( "device read " + BitConverter.ToString( pData ) );

        byte[] pRecv;
        Assert.Equal( TUsbResult.Success, pHost.Write( pLoopback, new byte[] { 0, 7 }, out pRecv, 100 ) );
        Assert.Equal( new byte[] { 0, 7 }, pRecv );
        // For each transfer, the host's event comes before the device's event.
        Assert.Equal( new[] { "host wrote 00-07", "device wrote 00-07", "host read 00-07", "device read 00-07" }, pEvents );
        // The echo was already read, so nothing is left and Recv times out.
        Assert.Equal( TUsbResult.Timeout, pHost.Recv( pLoopback, out pRecv, 100 ) );
        Assert.Equal( TUsbResult.InvalidDevice, pHost.Send( pHost.AddSimulator( "s", "S", 1, 2, 3 ), new byte[] { 0 }, 100 ) );
    }

    [Fact]
    public void HidLibraryPollsAndStopsAndRefusesSimulatorsAndGenerateRefusesOtherValues()
    {
        // A value with no back-end gives a null host.
        Assert.Null( UsbHidHost.Generate( (TUsbHidLibrary)99 ) );
        UsbHidHost pHost = UsbHidHost.Generate( TUsbHidLibrary.HidLibrary );
        pHost.Start();
        // ToList forces the lazy enumeration. The devices present vary by machine, so the test
        // only checks that nothing throws.
        pHost.EnumerateDevices().ToList();
        Thread.Sleep( 300 );
        pHost.Stop();

        byte[] pRecv;
        Assert.Equal( TUsbResult.InvalidDevice, pHost.Write( pHost.AddSimulator( "s", "S", 1, 2, 3 ), new byte[] { 0 }, out pRecv, 100 ) );
    }
}
