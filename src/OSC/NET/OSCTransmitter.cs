/*
 * Sends OSC packets as UDP datagrams from a socket bound to a fixed local endpoint. The
 * constructor stores that endpoint and calls Connect, which closes any existing socket and builds
 * a new one. Send serializes a packet and can target a different host and port on each call.
 */
using System;
using System.Net.Sockets;
using System.Net;
namespace OSC.NET
{
    public class OSCTransmitter
    {
        protected UdpClient udpClient;
        protected string remoteHost;
        protected int remotePort;

        private IPEndPoint m_ipEndPoint;

        /// <summary>
		/// Constructor
		/// </summary>
		public OSCTransmitter(IPEndPoint ipEndPoint)
        {
            m_ipEndPoint = ipEndPoint;
            Connect();
        }


        public void Connect()
        {
            if (udpClient != null)
            {
                Close();
            }

            udpClient = new UdpClient();
            udpClient.ExclusiveAddressUse = false;
            udpClient.EnableBroadcast = true;
            udpClient.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            // Binding to the stored endpoint fixes the source address and port of every datagram
            // sent.
            udpClient.Client.Bind(m_ipEndPoint);
        }


        /// <summary>
		/// Closes the UDP client
		/// </summary>
		public void Close()
        {
            udpClient?.Close();
            udpClient = null;
        }

        /// <summary>
		/// Sends OSC message
		/// </summary>
		public int Send(OSCPacket packet, string destIp, int destPort)
        {
            int sent = 0;
            byte[] data = packet.BinaryData;
            try
            {
                // Returns the number of bytes sent; any socket error is rethrown to the caller
                // rather than handled here.
                sent = udpClient.Send(data, data.Length, destIp, destPort);
            }
            catch (Exception)
            {
                throw;
            }
            return sent;
        }
    }
}
