/*
 * Keeps a map of HID devices keyed by path and, between Start and Stop, refreshes it once a second
 * on a background thread. It raises added, removed and changed events for the differences it
 * finds. Concrete hosts built by Generate supply enumeration and the send and receive calls.
 * Simulators are added under a prefixed path and stay in the map until RemoveSimulator, since
 * polling never drops them. The map is changed only under a lock on itself, and events are raised
 * after that lock is released.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

using Sentrion.Tools;



namespace UsbHid
{
    public abstract class UsbHidHost
    {
        /// <summary>
        /// 1 second polling interval.
        /// </summary>
        private const int PollingIntervalMs = 1000;

        /// <summary>
        /// Written by Start and Stop and read by the polling loop; volatile so the loop sees the
        /// cleared flag from another thread.
        /// </summary>
        volatile private bool m_bIsRunning;
        private Thread m_pReloadThread;

        /// <summary>
        /// Hash sets collapse duplicate ids; the properties copy ids in and out, so callers never
        /// hold the live set.
        /// </summary>
        private HashSet<ushort> m_pVendorId = new HashSet<ushort>();
        private HashSet<ushort> m_pProductId = new HashSet<ushort>();

        /// <summary>
        /// Every known device, real or simulated, keyed by Path; the map is also the lock object
        /// guarding itself.
        /// </summary>
        private Dictionary<string, UsbHidBaseDevice> m_pDevices = new Dictionary<string, UsbHidBaseDevice>();

        public UsbHidSimulator AddSimulator( string sPath, string sName, ushort iVendorId, ushort iProductId, ushort iUsage )
        {
            // The prefix keeps simulator paths apart from enumerated ones, e.g. "dev1" becomes
            // virt:\\dev1.
            sPath = "virt:\\\\" + sPath;

            UsbHidSimulator pSimulator = new UsbHidSimulator( this );
            pSimulator.Path = sPath;
            pSimulator.Name = sName;
            pSimulator.VendorId = iVendorId;
            pSimulator.ProductId = iProductId;
            pSimulator.Usage = iUsage;

            lock ( m_pDevices )
            {
                // A duplicate path throws rather than replacing the existing device.
                if ( m_pDevices.ContainsKey( sPath ) )
                    throw new InvalidOperationException( string.Format( "Simulator cannot be added. Path already exists: \"{0}\"", sPath ) );
                m_pDevices.Add( sPath, pSimulator );
            }

            // Raise event
            RaiseDeviceAdded( pSimulator );

            return pSimulator;
        }

        public void RemoveSimulator( UsbHidSimulator pSimulator )
        {
            if ( pSimulator == null ) throw new ArgumentNullException( "pSimulator" );

            lock ( m_pDevices )
            {
                // Lookup is by the simulator's current Path, so one whose Path was changed after
                // adding is not found and throws.
                if ( !m_pDevices.Remove( pSimulator.Path ) )
                    throw new InvalidOperationException( string.Format( "Simulator cannot be removed. Path does not exist: \"{0}\"", pSimulator.Path ) );
            }

            // Raise event
            RaiseDeviceRemoved( pSimulator );
        }


        public ushort[] VendorId
        {
            get { return m_pVendorId.ToArray<ushort>(); }
            set
            {
                // Replaces the whole set; repeated ids in value end up as one entry.
                m_pVendorId.Clear();
                foreach ( ushort id in value ) m_pVendorId.Add( id );
            }
        }

        public ushort[] ProductId
        {
            get { return m_pProductId.ToArray<ushort>(); }
            set
            {
                m_pProductId.Clear();
                foreach ( ushort id in value ) m_pProductId.Add( id );
            }
        }

        public void Start()
        {
            // A call while already running returns early, so Start does not create a second
            // polling thread.
            if ( m_bIsRunning ) return;
            m_bIsRunning = true;

            m_pReloadThread = new Thread( ReloadDevicesThread );
            // A background thread does not keep the process alive if Stop is never called.
            m_pReloadThread.IsBackground = true;
            m_pReloadThread.Priority = ThreadPriority.BelowNormal;
            m_pReloadThread.Name = "Reload USB devices";
            m_pReloadThread.Start();
        }

        public void Stop()
        {
            if ( !m_bIsRunning ) return;
            m_bIsRunning = false;

            // Join can wait up to one polling sleep plus one scan, so Terminate never overlaps a
            // LoadDevices pass.
            m_pReloadThread.Join();

            Terminate();
        }

        public abstract TUsbResult Recv( UsbHidBaseDevice pDevice, out byte[] pRecv, int iTimeoutMs );
        public abstract TUsbResult Send( UsbHidBaseDevice pDevice, byte[] pSend, int iTimeoutMs );
        public abstract TUsbResult Write( UsbHidBaseDevice pDevice, byte[] pSend, out byte[] pRecv, int iTimeoutMs );

        public abstract IEnumerable<UsbHidBaseDevice> EnumerateDevices();

        private void ReloadDevicesThread()
        {
            Thread.Sleep( 100 );
            while ( m_bIsRunning )
            {
                LoadDevices();

                Thread.Sleep( PollingIntervalMs );
            }
        }

        /// <summary>
        /// Diffs a fresh scan against the map, e.g. map {A,B} and a scan of A (not Equal to the
        /// stored A) and C give A changed, C added and B removed.
        /// </summary>
        private void LoadDevices()
        {
            Dictionary<string, UsbHidBaseDevice> pChangedDevices = new Dictionary<string, UsbHidBaseDevice>();
            Dictionary<string, UsbHidBaseDevice> pAddedDevices = new Dictionary<string, UsbHidBaseDevice>();
            Dictionary<string, UsbHidBaseDevice> pRemovedDevices;
            // The polling thread holds the lock while it reads and changes the map, as
            // AddSimulator and RemoveSimulator may change it on another thread.
            lock ( m_pDevices )
            {
                // Starts as a copy of the whole map; each path the scan reports is struck off,
                // leaving only the vanished ones.
                pRemovedDevices = new Dictionary<string, UsbHidBaseDevice>( m_pDevices );

                foreach ( UsbHidBaseDevice pDevice in EnumerateDevices() )
                {
                    string sPath = pDevice.Path;

                    pRemovedDevices.Remove( sPath );
                    UsbHidBaseDevice pPreviousDevice;
                    // Equals decides between identical and changed; a changed device replaces the
                    // stored object, so later lookups get the new instance.
                    if ( m_pDevices.TryGetValue( sPath, out pPreviousDevice ) )
                    {
                        // Device already exists in the list
                        if ( pDevice.Equals( pPreviousDevice ) )
                        {
                            // Everything identical
                            continue;
                        }


                        m_pDevices[sPath] = pDevice;
                        pChangedDevices[sPath] = pDevice;
                    }
                    else
                    {
                        // Device new to the list
                        m_pDevices[sPath] = pDevice;
                        pAddedDevices[sPath] = pDevice;
                    }
                }

                // Remove old devices
                foreach ( string sPath in pRemovedDevices.Keys.ToArray<string>() )
                {
                    // Simulators missing from the scan stay in the map and are taken off the
                    // removed list, so only RemoveSimulator removes them.
                    if ( pRemovedDevices[sPath] is UsbHidSimulator )
                    {
                        pRemovedDevices.Remove( sPath );
                        continue;
                    }

                    m_pDevices.Remove( sPath );
                }
            }


            // Raise events
            foreach ( UsbHidBaseDevice pDevice in pAddedDevices.Values )
            {
                // Events fire in the order added, removed, changed, each from the polling thread.
                RaiseDeviceAdded( pDevice );
            }
            foreach ( UsbHidBaseDevice pDevice in pRemovedDevices.Values )
            {
                RaiseDeviceRemoved( pDevice );
            }
            foreach ( UsbHidBaseDevice pDevice in pChangedDevices.Values )
            {
                RaiseDeviceChanged( pDevice );
            }
        }

        /// <summary>
        /// Called by Generate right after construction; if it throws, Generate returns null.
        /// </summary>
        protected virtual void Init()
        {
        }

        /// <summary>
        /// Called by Stop once the polling thread has ended.
        /// </summary>
        protected virtual void Terminate()
        {
        }


        protected virtual void DeviceAdded( UsbHidBaseDevice pDevice ) { }
        public event Action<UsbHidBaseDevice> OnDeviceAdded;
        /// <summary>
        /// The subclass hook runs before external subscribers.
        /// </summary>
        protected void RaiseDeviceAdded( UsbHidBaseDevice pDevice )
        {
            DebugLog.Debug( "USB device added: {0}", pDevice );

            DeviceAdded( pDevice );
            if ( OnDeviceAdded != null ) OnDeviceAdded( pDevice );
        }

        protected virtual void DeviceRemoved( UsbHidBaseDevice pDevice ) { }
        public event Action<UsbHidBaseDevice> OnDeviceRemoved;
        protected void RaiseDeviceRemoved( UsbHidBaseDevice pDevice )
        {
            DebugLog.Debug( "USB device removed: {0}", pDevice );

            DeviceRemoved( pDevice );
            if ( OnDeviceRemoved != null ) OnDeviceRemoved( pDevice );
            // The device's own disconnect notification runs last, after the host-level handlers.
            pDevice.RaiseDisconnected();
        }

        protected virtual void DeviceChanged( UsbHidBaseDevice pDevice ) { }
        public event Action<UsbHidBaseDevice> OnDeviceChanged;
        protected void RaiseDeviceChanged( UsbHidBaseDevice pDevice )
        {
            DebugLog.Debug( "USB device changed: {0}", pDevice );

            DeviceChanged( pDevice );
            if ( OnDeviceChanged != null ) OnDeviceChanged( pDevice );
        }

        public event Action<UsbHidBaseDevice, byte[]> DataRead;
        /// <summary>
        /// Host-wide subscribers hear the data first, then the device's own handlers.
        /// </summary>
        protected void RaiseDataRead( UsbHidBaseDevice pDevice, byte[] pData )
        {
            if ( DataRead != null ) DataRead( pDevice, pData );
            pDevice.RaiseDataRead( pData );
        }

        public event Action<UsbHidBaseDevice, byte[]> DataWrite;
        protected void RaiseDataWrite( UsbHidBaseDevice pDevice, byte[] pData )
        {
            if ( DataWrite != null ) DataWrite( pDevice, pData );
            pDevice.RaiseDataWrite( pData );
        }


        /// <summary>
        /// Any failure, whether an unknown enum value, a wrapper constructor or Init throwing, is
        /// logged and returned as null, so callers must check the result.
        /// </summary>
        public static UsbHidHost Generate( TUsbHidLibrary eLibrary )
        {
            UsbHidHost pResult = null;
            try
            {
                switch ( eLibrary )
                {
                    case TUsbHidLibrary.HidLibrary:
                        pResult = new HidLibraryWrapper();
                        break;
                    case TUsbHidLibrary.HidApi:
                        pResult = new HidApiWrapper();
                        break;
                    default:
                        throw new NotImplementedException( string.Format( "Unable to generate UsbHidHost of type {0}", eLibrary ) );
                }

                // Init runs inside the try, so a backend that cannot start yields null instead of
                // a half-set-up host.
                pResult.Init();
            }
            catch ( Exception pException )
            {
                DebugLog.Error( "Failed to generate USB HID host of type {0}: {1}", eLibrary, pException.Message );
                return null;
            }
            return pResult;
        }

        /// <summary>
        /// Prefixes a message with the class label, e.g. "x" gives "UsbHidHost: x".
        /// </summary>
        public string FMT( string sMessage )
        {
            return string.Format( "UsbHidHost: {0}", sMessage );
        }
    }
}
