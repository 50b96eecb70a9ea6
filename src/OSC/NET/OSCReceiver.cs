/*
 * Listens for OSC datagrams on a UDP socket and turns each one into a packet. Connect creates and
 * binds the socket, replacing any earlier one. Receive then blocks on it and hands the bytes to
 * OSCPacket.Unpack. Close releases the socket, after which Receive yields null.
 */
using OSC.NET;
using System;
using System.Net;
using System.Net.Sockets;

namespace OSC.NET
{
    public class OSCReceiver
    {
        protected UdpClient udpClient;
        protected int localPort;

        /// <summary>
		/// Constructor
		/// </summary>
		/// <param name="endPoint"></param>
		public OSCReceiver(IPEndPoint endPoint)
		{
			Connect(endPoint);
		}

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="localPort"></param>
        public OSCReceiver(int localPort)
        {
            this.localPort = localPort;
            // The port-only form binds to the loopback address, so only datagrams sent from this
            // machine arrive.
            Connect(new IPEndPoint(IPAddress.Parse("127.0.0.1"), localPort));
        }


        public void Connect(IPEndPoint endPoint)
        {
            if (udpClient != null)
            {
                Close();
            }

            udpClient = new UdpClient();
            // Turning off exclusive use and setting ReuseAddress before Bind lets other sockets
            // bind the same port.
            udpClient.ExclusiveAddressUse = false;
            udpClient.EnableBroadcast = true;
            udpClient.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            udpClient.Client.Bind(endPoint);
        }


        /// <summary>
		/// Closes the UDP client
		/// </summary>
		public void Close()
        {
            if (udpClient != null)
                udpClient.Close();
            udpClient = null;
        }


        /// <summary>
        /// Receive OSC Packets
        /// </summary>
        /// <returns></returns>
        public OSCPacket Receive()
        {
            try
            {
                IPEndPoint iPEndPoint = null;
                // Blocks until a datagram arrives; the sender's address is filled in but not used.
                byte[] data = udpClient.Receive(ref iPEndPoint);
                
                if (data == null || data.Length == 0)
                    return null;

                return OSCPacket.Unpack(data);
            }
            catch (Exception ex)
            {
                // Any failure, including a closed or null client, is logged to the console and
                // returned as a null packet, so callers must treat null as nothing received.
                Console.WriteLine(ex.Message);
                return null;
            }
        }
    }
}
