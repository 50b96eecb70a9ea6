using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using MeldeDor.Models;
using Xunit;

namespace MeldeDor.Tests
{
    public class NetworkTests
    {
        static NetworkAdapter adapter(string ip, string mac, NetworkInterfaceType type = NetworkInterfaceType.Ethernet)
        {
            return new NetworkAdapter { ip = ip, mac = mac, type = type, name = ip };
        }

        static readonly NetworkAdapter m_loopback = adapter("127.0.0.1", "LOOP", NetworkInterfaceType.Loopback);
        static readonly NetworkAdapter m_first = adapter("10.0.0.1", "AA");
        static readonly NetworkAdapter m_second = adapter("10.0.0.2", "BB");
        static readonly NetworkAdapter m_third = adapter("10.0.0.3", "CC");

        [Fact]
        public void anIPMatchWinsOverAMACMatchInEitherOrder()
        {
            var adapters = new List<NetworkAdapter> { m_loopback, m_first, m_second };
            Assert.Same(m_second, NetworkAdapter.findSuitableFromList(adapters, "AA", "10.0.0.2"));
            Assert.Same(m_first, NetworkAdapter.findSuitableFromList(adapters, "BB", "10.0.0.1"));
        }

        [Fact]
        public void aMACMatchWinsOverTheFirstNonLoopbackAdapter()
        {
            var adapters = new List<NetworkAdapter> { m_loopback, m_first, m_third };
            Assert.Same(m_third, NetworkAdapter.findSuitableFromList(adapters, "CC", ""));
        }

        [Fact]
        public void aLoopbackFirstEntryGivesWayToTheFirstNonLoopbackOne()
        {
            var adapters = new List<NetworkAdapter> { m_loopback, m_first, m_second };
            Assert.Same(m_first, NetworkAdapter.findSuitableFromList(adapters, "", ""));
        }

        [Fact]
        public void aPreferredAdapterThatMatchesNothingIsDisconnected()
        {
            var adapters = new List<NetworkAdapter> { m_loopback, m_first };
            var found = NetworkAdapter.findSuitableFromList(adapters, "DD", "10.0.0.4");
            Assert.Equal("Disconnected", found.name);
            Assert.Equal("10.0.0.4", found.ip);
            Assert.False(found.connected);
        }

        [Fact]
        public void anEmptyAdapterListThrows()
        {
            Assert.ThrowsAny<Exception>(() => NetworkAdapter.findSuitableFromList(new List<NetworkAdapter>(), "", ""));
        }

        [Fact]
        public void scanPutsLoopbackFirstAndComputesBroadcastAddresses()
        {
            var manager = new NetworkAdapterManager();
            List<NetworkAdapter> reported = null;
            manager.AdaptersChange += adapters => reported = adapters;

            manager.scanForAdapters();

            Assert.NotNull(reported);
            Assert.Same(manager.LoopbackAdapter, reported[0]);
            foreach (var a in reported.Skip(1))
            {
                var expected = string.Join(".", a.ipBytes.Select((b, i) => (byte)(b | ~a.maskBytes[i])));
                Assert.Equal(expected, a.broadcastIp);
            }
        }

        [Fact]
        public void outputOnADisconnectedAdapterReportsIt()
        {
            var output = new OSCManager(1);
            output.CurNetworkAdapter = NetworkAdapter.findSuitableFromList(new List<NetworkAdapter> { m_first }, "DD", "10.0.0.4");
            Assert.Contains("disconnected", output.Error.Message);
        }
    }
}
