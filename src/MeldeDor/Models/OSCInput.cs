/*
 * Receives OSC packets on a background thread from a receiver bound to the chosen adapter's IP and
 * port. Messages whose address matches a pad become color updates for that pad through PadManager.
 * Setting CurNetworkAdapter or Port applies the change at once: the receiver restarts, or stops
 * and records an error if the adapter is marked disconnected. setup chooses the adapter from a
 * list using the preferred MAC and IP. Failures are not thrown to callers but kept in Error, which
 * the receive loop clears after each successful receive.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using OSC.NET;

namespace MeldeDor.Models
{
    public class OSCInput
    {
        /// <summary>
        /// Pad.load uses this prefix to rewrite output addresses that start with it.
        /// </summary>
        public const string OSC_ADDRESS_PREFIX = "/lj/osc/";

        /// <summary>
        /// Volatile because the receive thread reads it while stop and start write it from other
        /// threads.
        /// </summary>
        volatile bool m_end = false;
        NetworkAdapter m_networkAdapter;
        Exception m_error;
        OSCReceiver m_receiver;
        Thread m_thread;
        PadManager m_padManager;
        /// <summary>
        /// Both preferences are empty by default. In that case setup never builds the disconnected
        /// placeholder and simply takes the best real adapter.
        /// </summary>
        string m_preferredNetworkAdapterMAC = "";
        string m_preferredNetworkAdapterIP = "";
        int m_port = 9001;

        public OSCInput(PadManager padManager)
        {
            m_padManager = padManager;
        }

        /// <summary>
        /// Sets m_end first so the loop will not run another receive. The abort makes the thread
        /// leave its loop through the ThreadAbortException handler, and Join waits up to 3 seconds.
        /// Nothing happens when no receiver exists, and exceptions during shutdown are ignored.
        /// </summary>
        public void stop()
        {
            m_end = true;
            try
            {
                if (m_receiver != null)
                {
                    m_receiver.Close();
                    m_thread.Abort();
                    m_thread.Join(3000);
                    m_thread = null;
                    m_receiver = null;
                }
            }
            catch
            {
            }
        }

        public Exception Error
        {
            get
            {
                return m_error;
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
                // Assigning Port to itself runs its setter, which applies the new adapter by
                // restarting or stopping the receiver.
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

                // With no adapter yet, the port is only stored; it is used when CurNetworkAdapter
                // is set.
                if (CurNetworkAdapter == null)
                {
                    return;
                }

                if (m_networkAdapter.connected)
                {
                    start();
                }
                else
                {
                    stop();
                    // The error is set after stop, so it stays visible until a later start
                    // succeeds.
                    m_error = new Exception("Network adapter " + m_networkAdapter.ip + " is disconnected.");
                }
            }
        }

        public string PreferredNetworkAdapterMAC
        {
            get { return m_preferredNetworkAdapterMAC; }
        }

        public string PreferredNetworkAdapterIP
        {
            get { return m_preferredNetworkAdapterIP; }
        }


        /// <summary>
        /// If the list is empty, findSuitableFromList throws. CurNetworkAdapter then keeps its old
        /// value and the message goes to Error.
        /// </summary>
        public void setup(List<NetworkAdapter> networkAdapters)
        {
            try
            {
                CurNetworkAdapter = NetworkAdapter.findSuitableFromList(networkAdapters, m_preferredNetworkAdapterMAC, m_preferredNetworkAdapterIP);
            }
            catch (Exception ex)
            {
                m_error = new Exception("Unable to set network adapter " + ex.Message);
            }
        }


        /// <summary>
        /// Calls stop first so the previous receiver and thread are released before the same port
        /// is bound again. Error is cleared only once the new receiver exists. On failure, stop has
        /// already nulled m_receiver, and no thread is started.
        /// </summary>
        void start()
        {
            try
            {
                stop();
                m_end = false;
                IPEndPoint ipep = new IPEndPoint(IPAddress.Parse(CurNetworkAdapter.ip), m_port);
                m_receiver = new OSCReceiver(ipep);
                m_error = null;
                m_thread = new Thread(receiveThread);
                m_thread.Start();
            }
            catch (SocketException ex)
            {
                // Binding a port already taken by another socket gets its own message; every other
                // socket failure is reported generically.
                if (ex.SocketErrorCode == SocketError.AddressAlreadyInUse)
                {
                    m_error = new Exception("The port " + m_port.ToString() + " is already used by another service. Make sure ArtNET or OSC isn't using it.");
                }
                else
                {
                    m_error = new Exception("Error setting network adapter. " + ex.Message);
                }
            }
            catch (Exception ex)
            {
                m_error = new Exception("Error creating OSC client. " + ex.Message);
            }
        }

        /// <summary>
        /// Receive is expected to block until a packet arrives. Exceptions other than the abort are
        /// stored and the loop continues, so a repeating failure keeps overwriting Error.
        /// </summary>
        void receiveThread()
        {
            while (!m_end)
            {
                try
                {
                    OSCPacket packet = m_receiver.Receive();
                    if (packet != null)
                    {
                        processPacket(packet);
                    }
                    // Cleared after every receive that did not throw, including receives that
                    // returned null.
                    m_error = null;
                }
                catch (ThreadAbortException)
                {
                    m_end = true;
                }
                catch (Exception ex)
                {
                    m_error = new Exception("Error in the receive loop! " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Bundles are handled by recursion, so nested bundles at any depth reach the message
        /// branch. Packets that are neither a bundle nor an OSCMessage, and messages with no
        /// matching pad, are ignored.
        /// </summary>
        void processPacket(OSCPacket rawMsg)
        {
            if (rawMsg.IsBundle())
            {
                ArrayList messages = rawMsg.Values;
                for (int i = 0; i < messages.Count; i++)
                {
                    processPacket((OSCPacket)messages[i]);
                }
                return;
            }

            OSCMessage msg = rawMsg as OSCMessage;
            if (msg == null)
            {
                return;
            }
            Pad pad = m_padManager.findPadByOSCInAddr(msg.Address);
            if (pad != null)
            {
                processPadPacket(pad, msg);
            }
        }

        /*
		 * In the OSC format each light is represented by 3 floats : hue, saturation and lightness
		 * normalized between 0 and 1.
		 */
        void processPadPacket(Pad pad, OSCMessage msg)
        {
            // The count must be a positive multiple of 3; other counts are dropped without any
            // error. For six floats [0.5, 1, 0.5, 0, 0, 0], the first color gets hue 0.5*360 =
            // 180, and the second is hue 0 with zero saturation and lightness. Saturation and
            // lightness pass through unscaled.
            if (msg.numbers.Count > 0 && msg.numbers.Count % 3 == 0)
            {
                List<HSL> colors = new List<HSL>(msg.numbers.Count / 3);
                for (int i = 0; i < msg.numbers.Count; i += 3)
                {
                    HSL color = new HSL(msg.numbers[i] * 360f, msg.numbers[i + 1], msg.numbers[i + 2]);
                    colors.Add(color);
                }
                if (colors.Count > 0)
                {
                    m_padManager.setPadColors(pad, colors);
                }
            }
        }
    }
}
