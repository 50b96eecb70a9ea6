/*
 * Sends pad output values as one OSC bundle of single-float messages. The message objects are
 * created once up front and reused. A send happens only when some address or value changed since
 * the previous call. Setting CurNetworkAdapter or Port recreates the transmitter bound to the
 * adapter's IP and port. The destination is the adapter's broadcast address or DestinationIp,
 * depending on Broadcast, and errors are stored in Error rather than thrown.
 */
using OSC.NET;
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;

namespace MeldeDor.Models
{
	public class OSCManager
	{
        /// <summary>
        /// Taken around closing and creating m_transmitter in the Port setter.
        /// </summary>
        object m_lockObject = new object();
        NetworkAdapter m_networkAdapter;
        Exception m_error;
        string m_destinationIp = "127.0.0.1";
        bool m_broadcast = true;
        int m_port = 9002;
        OSCTransmitter m_transmitter;
        OSCBundle m_bundle;
        /// <summary>
        /// Each message here is also appended to m_bundle, so editing an element changes what the
        /// bundle carries.
        /// </summary>
        List<OSCFloatsMessage> m_messages = new List<OSCFloatsMessage>();

        /// <summary>
        /// maxMessages fixes how many values send can accept. Each message is used through
        /// numbers[0] only.
        /// </summary>
        public OSCManager(int maxMessages)
        {
            m_bundle = new OSCBundle();
            for (int i = 0; i < maxMessages; ++i)
            {
                OSCFloatsMessage msg = new OSCFloatsMessage(1);
                m_messages.Add(msg);
                m_bundle.Append(msg);
            }
        }

        public NetworkAdapter CurNetworkAdapter
        {
            get
            {
                return m_networkAdapter;
            }
            set
            {
                m_networkAdapter = value;
                // Assigning Port to itself runs its setter, which rebuilds the transmitter for the
                // new adapter.
                Port = Port;
            }
        }

        public int Port
        {
            get
            {
                return m_port;
            }

            set
            {
                m_port = value;
                // With no adapter, the port is only stored until CurNetworkAdapter is set.
                if (CurNetworkAdapter == null)
                {
                    return;
                }
                try
                {
                    lock (m_lockObject)
                    {
                        // The old transmitter is closed before the new one is created, so its port
                        // is released first.
                        if (m_transmitter != null)
                        {
                            m_transmitter.Close();
                            m_transmitter = null;
                        }
                    }
                    // A disconnected adapter leaves m_transmitter null and sets Error.
                    if (CurNetworkAdapter.connected)
                    {
                        lock (m_lockObject)
                        {
                            IPEndPoint ipep = new IPEndPoint(IPAddress.Parse(CurNetworkAdapter.ip), m_port);
                            m_transmitter = new OSCTransmitter(ipep);
                        }
                        m_error = null;
                    }
                    else
                    {
                        m_error = new Exception("Network adapter " + CurNetworkAdapter.ip + " is disconnected.");
                    }
                }
				catch (SocketException ex)
				{
					if (ex.SocketErrorCode == SocketError.AddressAlreadyInUse)
					{
						m_error = new Exception("Port already in use. The port " + m_port.ToString() + " is already used by another service. Make sure ArtNET or TUIO isn't using it.");
					}
					else
					{
						m_error = new Exception("Error creating OSC network server. " + ex.Message);
					}
					// After a failure there is no transmitter until the next adapter or port
					// change succeeds.
					m_transmitter = null;
				}
                catch (Exception ex)
                {
                    m_error = new Exception("Error creating OSC output." + ex.Message);
                    m_transmitter = null;
                }
            }
        }

        public Exception Error
        {
            get
            {
                return m_error;
            }
        }

        public string DestinationIp
        {
            get
            {
                return m_destinationIp;
            }
            set
            {
                m_destinationIp = value;
            }
        }

        public bool Broadcast
        {
            get
            {
                return m_broadcast;
            }
            set
            {
                m_broadcast = value;
            }
        }

        /// <summary>
        /// Pairs values with messages by position, so the number of values must not exceed
        /// maxMessages. Messages beyond the supplied count keep their old address and value. If the
        /// last call sent ("/a", 1), sending ("/a", 1) again leaves every flag false and nothing is
        /// transmitted, while ("/a", 0.5) flags the message and triggers a send.
        /// </summary>
        public void send(IEnumerable<(string address, float value)> values)
        {
            for (int i = 0; i < m_messages.Count; ++i)
            {
                m_messages[i].NeedToSend = false;
            }
            int n = 0;
            foreach (var (address, value) in values)
            {
                bool needToSend = false;
                OSCFloatsMessage msg = m_messages[n];
                if (msg.Address != address)
                {
                    msg.Address = address;
                    needToSend = true;
                }
                // This is an exact float comparison, so any change in value, however small, causes
                // a send.
                if (value != msg.numbers[0])
                {
                    msg.numbers[0] = value;
                    needToSend = true;
                }
                msg.NeedToSend = needToSend;
                ++n;
            }

            bool atLeastOneNeedSend = false;
            for (int i = 0; i < m_messages.Count; ++i)
            {
                if (m_messages[i].NeedToSend)
                {
                    atLeastOneNeedSend = true;
                    break;
                }
            }

            if (atLeastOneNeedSend)
            {
                try
                {
                    string destIp = m_destinationIp;
                    // Broadcasting uses the adapter's computed broadcast address. If no adapter or
                    // transmitter exists, the resulting exception is caught below and stored in
                    // Error.
                    if (Broadcast)
                    {
                        destIp = m_networkAdapter.broadcastIp;
                    }
                    m_transmitter.Send(m_bundle, destIp, m_port);
                    m_error = null;
                }
                catch (Exception ex)
                {
                    m_error = new Exception("Error sending OSC messages" + ex.Message);
                }
            }
        }
	}
}
