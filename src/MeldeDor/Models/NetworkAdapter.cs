/*
 * Describes one IPv4 address of a network interface, holding the address, MAC and mask both as
 * text and as bytes, plus a broadcast address. It also picks which adapter to use from a scanned
 * list. An exact IP match is preferred, then a MAC match, then a non-loopback adapter over a
 * loopback first entry. When both preferences are set but neither matched, the caller gets a
 * placeholder marked as not connected instead of some other adapter.
 */
using System;
using System.Collections.Generic;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace MeldeDor.Models
{
    public class NetworkAdapter
    {
        public string name;
        public string ip;
        public byte[] ipBytes;
        public string mac;
        public byte[] macBytes;
        public string mask;
        public byte[] maskBytes;
        public string broadcastIp;
        public NetworkInterfaceType type;
        /// <summary>
        /// True by default; in the shown code only the placeholder built by findSuitableFromList
        /// sets it to false.
        /// </summary>
        public bool connected = true;

        public override string ToString()
        {
            return ip + " (" + name + ")";
        }

        /// <summary>
        /// Returns an element of the list or a new placeholder, and throws on an empty list. A
        /// later IP match replaces any earlier choice, while a MAC match only counts if no IP match
        /// came before it.
        /// </summary>
        public static NetworkAdapter findSuitableFromList(List<NetworkAdapter> adapters, string preferredMAC, string preferredIP)
        {
            if (adapters.Count == 0)
            {
                throw new System.Exception("No network adapter found. Please setup at least one network adapter in order to be able to use ArtNet.");
            }

            // Starts from the first entry at level 0, so with no match at all the first adapter is
            // returned unless the loopback rule below replaces it.
            NetworkAdapter adapter = adapters[0];
            int bestMatchLevel = 0;
            foreach (NetworkAdapter a in adapters)
            {

                // note that an IP address match is stronger than a mac address match
                if (preferredIP == a.ip)
                {
                    adapter = a;
                    bestMatchLevel = 3;
                }

                if (bestMatchLevel < 2 && a.mac == preferredMAC)
                {
                    adapter = a;
                    bestMatchLevel = 2;
                }

                // Only an initial loopback choice is replaced. For the list [loopback, eth0] with
                // no preferences, the first pass keeps loopback and the second picks eth0 at level
                // 1.
                if (bestMatchLevel < 1)
                {
                    if (adapter.type == NetworkInterfaceType.Loopback && (a.type != NetworkInterfaceType.Loopback))
                    {
                        adapter = a;
                        bestMatchLevel = 1;
                    }
                }
            }

            // Level 1 does not prevent this. If only one preference is set, the fallback choice is
            // returned instead of a placeholder.
            if (bestMatchLevel < 2 && !string.IsNullOrEmpty(preferredMAC) && !string.IsNullOrEmpty(preferredIP))
            {
                adapter = new NetworkAdapter();
                adapter.broadcastIp = "255.255.255.255";
                adapter.ip = preferredIP;
                adapter.mac = preferredMAC;
                adapter.macBytes = new byte[3] { 0, 0, 0 };
                adapter.ipBytes = new byte[4] { 0, 0, 0, 0 };
                adapter.mask = "255.255.255.255";
                adapter.type = NetworkInterfaceType.Unknown;
                adapter.name = "Disconnected";
                adapter.connected = false;
            }
            return adapter;
        }
    }
}
