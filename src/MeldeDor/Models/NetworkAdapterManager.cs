/*
 * Keeps the machine's active IPv4 addresses as NetworkAdapter entries, with a fixed loopback entry
 * placed first after every scan and a separate wildcard entry for binding to all interfaces. The
 * constructor only builds the fixed entries and subscribes to system network change notifications.
 * Callers must call scanForAdapters once to fill the list. After that, each address or
 * availability change triggers a rescan. Readers of NetworkAdapters get a copy, so a later rescan
 * does not change a list they already hold.
 */
using System;
using System.Collections.Generic;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace MeldeDor.Models
{
    public class NetworkAdapterManager
    {
        NetworkAdapter m_defaultNetworkAdapter;
        NetworkAdapter m_anyNetworkAdapter;
        List<NetworkAdapter> m_adapters = new List<NetworkAdapter>();
        object m_lockObject = new object();

        public delegate void AdaptersChangeHandler(List<NetworkAdapter> adapters);
        public event AdaptersChangeHandler AdaptersChange;

        public NetworkAdapterManager()
        {
            // Fixed loopback entry, reinserted at index 0 by every scan. Its mac field holds the
            // loopback IP text rather than a hardware address.
            m_defaultNetworkAdapter = new NetworkAdapter();
            m_defaultNetworkAdapter.ip = "127.0.0.1";
            m_defaultNetworkAdapter.ipBytes = new byte[4] { 127, 0, 0, 1 };

            m_defaultNetworkAdapter.mac = "127.0.0.1";
            m_defaultNetworkAdapter.macBytes = new byte[4] { 127, 0, 0, 1 };

            m_defaultNetworkAdapter.mask = "255.255.255.255";
            m_defaultNetworkAdapter.maskBytes = new byte[4] { 255, 255, 255, 255 };

            m_defaultNetworkAdapter.broadcastIp = "255.255.255.255";
            m_defaultNetworkAdapter.type = NetworkInterfaceType.Loopback;
            m_defaultNetworkAdapter.name = "Inside this computer only";

            defineTheAnyAdapter();

            // These notifications can arrive on threads other than the caller's, which is why
            // scanForAdapters and the NetworkAdapters getter share one lock.
            System.Net.NetworkInformation.NetworkChange.NetworkAddressChanged += new NetworkAddressChangedEventHandler(NetworkChange_NetworkAddressChanged);
            System.Net.NetworkInformation.NetworkChange.NetworkAvailabilityChanged += new NetworkAvailabilityChangedEventHandler(NetworkChange_NetworkAvailabilityChanged);
        }

        void defineTheAnyAdapter()
        {
            m_anyNetworkAdapter = new NetworkAdapter();
            m_anyNetworkAdapter.ip = "0.0.0.0";
            m_anyNetworkAdapter.ipBytes = new byte[4];

            m_anyNetworkAdapter.mac = "0.0.0.0";
            m_anyNetworkAdapter.macBytes = new byte[4];

            m_anyNetworkAdapter.mask = "255.255.255.255";
            m_anyNetworkAdapter.maskBytes = new byte[4] { 255, 255, 255, 255 };

            m_anyNetworkAdapter.broadcastIp = "255.255.255.255";
            m_anyNetworkAdapter.type = NetworkInterfaceType.Ethernet;
            m_anyNetworkAdapter.name = "Any network adapters";
        }

        /// <summary>
        /// Replaces m_adapters, puts the loopback entry first, and raises AdaptersChange while
        /// still holding the lock. Handlers get the live list, not a copy. Monitor locks are
        /// reentrant, so a handler reading NetworkAdapters on the same thread does not block.
        /// </summary>
        public void scanForAdapters()
        {
            lock (m_lockObject)
            {
                collectNetworkInterfaceInformation();
                m_adapters.Insert(0, m_defaultNetworkAdapter);
                if (AdaptersChange != null)
                {
                    AdaptersChange(m_adapters);
                }
            }
        }

        public List<NetworkAdapter> NetworkAdapters
        {
            get
            {
                lock (m_lockObject)
                {
                    return new List<NetworkAdapter>(m_adapters);
                }
            }
        }

        public NetworkAdapter LoopbackAdapter
        {
            get
            {
                return m_defaultNetworkAdapter;
            }
        }

        public NetworkAdapter AnyAdapter
        {
            get
            {
                return m_anyNetworkAdapter;
            }
        }

        /// <summary>
        /// Builds a fresh list and assigns it at the end instead of editing the old one, so copies
        /// handed out earlier stay unchanged.
        /// </summary>
        void collectNetworkInterfaceInformation()
        {
            List<NetworkAdapter> netAdapters = new List<NetworkAdapter>();
            NetworkInterface[] interfaces = NetworkInterface.GetAllNetworkInterfaces();

            // Even with no interfaces, the scan still ends with the loopback entry after the
            // insert in scanForAdapters.
            if (interfaces == null || interfaces.Length < 1)
            {
                m_adapters = netAdapters;
                return;
            }

            foreach (NetworkInterface inter in interfaces)
            {
                // Only Up and Dormant interfaces are kept; Down, Testing, Unknown and the other
                // states are skipped.
                if (inter.OperationalStatus != OperationalStatus.Up &&
                    inter.OperationalStatus != OperationalStatus.Dormant)
                {
                    continue;
                }

                IPInterfaceProperties ipProps = inter.GetIPProperties();
                // Produces one entry per IPv4 address, so an interface with two IPv4 addresses
                // yields two entries sharing name and MAC. IPv6 addresses are skipped.
                foreach (UnicastIPAddressInformation ip in ipProps.UnicastAddresses)
                {
                    if (ip.Address.AddressFamily != AddressFamily.InterNetwork)
                    {
                        continue;
                    }

                    NetworkAdapter netAdapter = new NetworkAdapter();
                    netAdapter.name = inter.Description;
                    netAdapter.type = inter.NetworkInterfaceType;
                    // PhysicalAddress.ToString gives uppercase hex digits without separators, such
                    // as "001A2B3C4D5E". A preferred MAC must use this form to match in
                    // findSuitableFromList.
                    netAdapter.mac = inter.GetPhysicalAddress().ToString();
                    netAdapter.macBytes = inter.GetPhysicalAddress().GetAddressBytes();
                    netAdapter.ip = ip.Address.ToString();
                    netAdapter.ipBytes = ip.Address.GetAddressBytes();
                    // Without a mask the address is treated as a single host (/32), which makes
                    // its broadcast address equal to the IP itself.
                    if (ip.IPv4Mask != null)
                    {
                        netAdapter.mask = ip.IPv4Mask.ToString();
                        netAdapter.maskBytes = ip.IPv4Mask.GetAddressBytes();
                    }
                    else
                    {
                        netAdapter.mask = "255.255.255.255";
                        netAdapter.maskBytes = new byte[4] { 255, 255, 255, 255 };
                    }
                    netAdapter.broadcastIp = computeBroadcastIp(netAdapter.ipBytes, netAdapter.maskBytes);

                    // The check comes after the entry is built, but the entry is discarded;
                    // loopback is represented only by the fixed default entry.
                    if (netAdapter.ip == "127.0.0.1")
                    {
                        continue;
                    }

                    netAdapters.Add(netAdapter);
                }
            }

            m_adapters = netAdapters;
        }

        string computeBroadcastIp(byte[] ipBytes, byte[] maskBytes)
        {
            string broadcastIp = "";
            for (int i = 0; i < 4; ++i)
            {
                byte b = getBroadcastPart(ipBytes[i], maskBytes[i]);
                // Appending the byte writes its decimal text, so each part reads as 0 to 255.
                broadcastIp += b;
                if (i < 3)
                {
                    broadcastIp += ".";
                }
            }
            return broadcastIp;
        }

        byte getBroadcastPart(byte ipPartByte, byte maskPartByte)
        {
            // Inverting the mask sets the host bits, and OR-ing them into the IP fills the host
            // part with ones. The cast is needed because ~ on a byte yields an int.
            byte reversedMaskBytePart = (byte)~maskPartByte;
            byte ipBroadCastPart = (byte)(reversedMaskBytePart | ipPartByte);
            return ipBroadCastPart;
        }

        /// <summary>
        /// Any exception from the rescan is swallowed here so it cannot escape into the system
        /// thread that raised the notification.
        /// </summary>
        private void NetworkChange_NetworkAvailabilityChanged(object sender, NetworkAvailabilityEventArgs e)
        {
            try
            {
                scanForAdapters();
            }
            catch
            {
            }
        }

        private void NetworkChange_NetworkAddressChanged(object sender, EventArgs e)
        {
            try
            {
                scanForAdapters();
            }
            catch
            {
            }
        }

    }
}
