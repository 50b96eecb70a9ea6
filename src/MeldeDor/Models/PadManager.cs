/*
 * Keeps the pad list, the OSC input and output endpoints, three display flags and a password,
 * writes all of them to XML and reads them back, and runs a background thread that turns button
 * states into OSC address/value pairs at a fixed rate. The pad list m_pads is the shared state,
 * and its lock coordinates the public methods with the send thread that start() launches and
 * stop() ends. loadConfig and saveConfig handle the communication and general settings, and load
 * and save handle the pads. Each cycle of the thread first leaves at most one pressed button per
 * group, then streams values to the output.
 */
#region

using System;
using System.Collections.Generic;
using System.Linq;

#endregion

namespace MeldeDor.Models
{
    public class PadManager
    {
        /// <summary>
        /// Written as an attribute of the general element by saveConfig; loadConfig resets it to
        /// empty when the attribute is missing.
        /// </summary>
        public string Password
        {
            get;
            set;
        } = string.Empty;

        /*---------------------------------------------------------------------*/
        /** Constructor.
        *//*------------------------------------------------------------------*/
        public PadManager()
        {
            /* Initialize the network manager. */
            m_networkManager.scanForAdapters();

            /* Starts with Loopback selected as network adapter. */
            m_oscManager = new OSCManager(160);
            // Output starts on port 9001 and input on 9002; loadConfig replaces the port and
            // adapter of each side whose section is present.
            m_oscManager.Port = 9001;
            m_oscManager.CurNetworkAdapter = m_networkManager.LoopbackAdapter;

            // The input object receives a reference to this manager; unlike the output it starts
            // on the any-adapter entry rather than loopback.
            m_oscInput = new OSCInput(this);
            m_oscInput.Port = 9002;
            m_oscInput.CurNetworkAdapter = m_networkManager.AnyAdapter;
        }

        /*---------------------------------------------------------------------*/
        /** Show task bar.
        *//*------------------------------------------------------------------*/
        public bool ShowTaskbar
        {
            get;
            set;
        }

        /*---------------------------------------------------------------------*/
        /** Show title bar.
        *//*------------------------------------------------------------------*/
        public bool ShowTitlebar
        {
            get;
            set;
        }

        /*---------------------------------------------------------------------*/
        /** Always on top.
        *//*------------------------------------------------------------------*/
        public bool TopMost
        {
            get;
            set;
        }

        /*---------------------------------------------------------------------*/
        /** Save configuration (communications)
        *//*------------------------------------------------------------------*/
        public void saveConfig(System.Xml.XmlNode parent)
        {
            // Writes three child elements, oscIn, oscOut and general, with the port in invariant
            // culture and booleans as True or False, matching the parsers loadConfig uses.
            // createChild always appends, so a second call on the same parent produces duplicate
            // sections.
            var oscInNode = XmlHelpers.createChild(parent, "oscIn");
            XmlHelpers.setAttribute(oscInNode, "port", m_oscInput.Port);
            XmlHelpers.setAttribute(oscInNode, "ip", m_oscInput.CurNetworkAdapter.ip);
            XmlHelpers.setAttribute(oscInNode, "mac", m_oscInput.CurNetworkAdapter.mac);

            var oscOutNode = XmlHelpers.createChild(parent, "oscOut");
            XmlHelpers.setAttribute(oscOutNode, "port", m_oscManager.Port);
            XmlHelpers.setAttribute(oscOutNode, "ip", m_oscManager.CurNetworkAdapter.ip);
            XmlHelpers.setAttribute(oscOutNode, "mac", m_oscManager.CurNetworkAdapter.mac);

            var generalNode = XmlHelpers.createChild(parent, "general");
            XmlHelpers.setAttribute(generalNode, "showTaskbar", ShowTaskbar);
            XmlHelpers.setAttribute(generalNode, "showTitlebar", ShowTitlebar);
            XmlHelpers.setAttribute(generalNode, "topMost", TopMost);
            XmlHelpers.setAttribute(generalNode, "password", Password);
        }

        /*---------------------------------------------------------------------*/
        /** Load configuration (communications)
        *//*------------------------------------------------------------------*/
        public void loadConfig(System.Xml.XmlNode parent)
        {
            // Each section is optional, and a missing one leaves the current values untouched.
            // Inside oscIn and oscOut, port, mac and ip are mandatory: a missing one throws, after
            // the port of that section may already have been assigned, and the later sections are
            // not read.
            var oscInNode = XmlHelpers.getOptionalChild(parent, "oscIn");
            if (oscInNode != null)
            {
                m_oscInput.Port = XmlHelpers.getMandatoryAttributeAsInt(oscInNode, "port");
                var networkAdapters = m_networkManager.NetworkAdapters;
                // The any-adapter entry is put at the head of the candidates for the input side
                // only, so a saved input bound to it can be matched; the output lookup below uses
                // the list without it.
                networkAdapters.Insert(0, m_networkManager.AnyAdapter);
                m_oscInput.CurNetworkAdapter = NetworkAdapter.findSuitableFromList(
                    networkAdapters, 
                    XmlHelpers.getMandatoryAttributeAsString(oscInNode, "mac"),
                    XmlHelpers.getMandatoryAttributeAsString(oscInNode, "ip"));
            }

            var oscOutNode = XmlHelpers.getOptionalChild(parent, "oscOut");
            if (oscOutNode != null)
            {
                m_oscManager.Port = XmlHelpers.getMandatoryAttributeAsInt(oscOutNode, "port");
                m_oscManager.CurNetworkAdapter = NetworkAdapter.findSuitableFromList(m_networkManager.NetworkAdapters,
                    XmlHelpers.getMandatoryAttributeAsString(oscOutNode, "mac"),
                    XmlHelpers.getMandatoryAttributeAsString(oscOutNode, "ip"));
            }

            var generalNode = XmlHelpers.getOptionalChild(parent, "general");
            if (generalNode != null)
            {
                // Missing or unparsable values fall back to false, and a missing password to
                // empty, rather than keeping the previous values.
                ShowTaskbar = XmlHelpers.getOptionalAttributeAsBool(generalNode, "showTaskbar", false);
                ShowTitlebar = XmlHelpers.getOptionalAttributeAsBool(generalNode, "showTitlebar", false);
                TopMost = XmlHelpers.getOptionalAttributeAsBool(generalNode, "topMost", false);
                Password = XmlHelpers.getOptionalAttributeAsString(generalNode, "password", string.Empty);
            }
        }

        /*---------------------------------------------------------------------*/
        /** Save.
        *//*------------------------------------------------------------------*/
        public void save(System.Xml.XmlNode parent)
        {
            // Pads are written in list order under one pads element, and load rebuilds them in the
            // same order.
            var padsNode = XmlHelpers.createChild(parent, "pads");
            XmlHelpers.setAttribute(padsNode, "version", "1.0");
            foreach (var pad in m_pads)
            {
                pad.save(padsNode);
            }
        }

        /*---------------------------------------------------------------------*/
        /** Load.
        *//*------------------------------------------------------------------*/
        public void load(System.Xml.XmlNode parent)
        {
            // The pads element is mandatory and each child node is handed to a new Pad. The list
            // is built first and swapped in under the lock, so the send thread never sees a
            // half-loaded list, and an exception from any Pad.load leaves the current pads
            // unchanged.
            var padsNode = XmlHelpers.getMandatoryChild(parent, "pads");

            var newPads = new List<Pad>();
            foreach (System.Xml.XmlNode child in padsNode)
            {
                var newPad = new Pad();
                newPad.load(child);
                newPads.Add(newPad);
            }
            lock (m_pads)
            {
                m_pads.Clear();
                m_pads.AddRange(newPads);
            }
        }

        /*---------------------------------------------------------------------*/
        /** Accessor to the OSC input communication.
        *//*------------------------------------------------------------------*/
        public OSCInput OSCInput
        {
            get
            {
                return m_oscInput;
            }
        }

        /*---------------------------------------------------------------------*/
        /** Accessor to the OSC output communication.
        *//*------------------------------------------------------------------*/
        public OSCManager OSCOutput
        {
            get
            {
                return m_oscManager;
            }
        }

        /*---------------------------------------------------------------------*/
        /** Accessor to the network manager.
        *//*------------------------------------------------------------------*/
        public NetworkAdapterManager NetworkManager
        {
            get
            {
                return m_networkManager;
            }
        }

        /*---------------------------------------------------------------------*/
        /** Get the pads list.
        *//*------------------------------------------------------------------*/
        public List<Pad> Pads
        {
            get
            {
                lock (m_pads)
                {
                    // Returns a new list taken under the lock, so callers can iterate it while the
                    // send thread runs and while pads are added or removed.
                    return new List<Pad>(m_pads);
                }
            }
        }

        /*---------------------------------------------------------------------*/
        /** Start the pad manager functions.
        *//*------------------------------------------------------------------*/
        public void start()
        {
            // Clears the stop flag before creating the thread, so a manager that was stopped can
            // be started again.
            m_stop = false;
            m_thread = new System.Threading.Thread(computeLoop);
            m_thread.Name = "Player";
            m_thread.Start();
        }

        /*---------------------------------------------------------------------*/
        /** Stop the pad manager functions.
        *//*------------------------------------------------------------------*/
        public void stop()
        {
            // The loop checks the flag at the top of each cycle. If it has not ended after 3000
            // ms, stop continues anyway, drops the thread reference and then stops the input side.
            m_stop = true;
            m_thread.Join(3000);
            m_thread = null;

            m_oscInput.stop();
        }

        /*---------------------------------------------------------------------*/
        /** Add a new Pad.
        *//*------------------------------------------------------------------*/
        public Pad newPad()
        {
            // The input address offset is the number of existing pads times this pad's button
            // count times three; for example, with 8 buttons, a pad added when two already exist
            // gets /lj/osc/48.
            lock (m_pads)
            {
                var pad = new Pad();
                pad.OSCOutAddr = "/lj/osc";
                pad.OSCInAddr = string.Format("/lj/osc/{0}", m_pads.Count * pad.Buttons.Count * 3);
                m_pads.Add(pad);

                return pad;
            }
        }

        /*---------------------------------------------------------------------*/
        /** New project.
        *//*------------------------------------------------------------------*/
        public void newProject()
        {
            // Removes the existing pads one by one, then adds four pads named Pad1 to Pad4;
            // because the list is empty by then, their input addresses start at /lj/osc/0.
            int count = m_pads.Count;
            for (int i = 0; i < count; ++i)
            {
                deletePad(m_pads.First());
            }

            count = 4;
            for (int i = 0; i < count; ++i)
            {
                var pad = this.newPad();
                pad.Text = string.Format("Pad{0}", i + 1);
            }
        }

        /*---------------------------------------------------------------------*/
        /** Remove a pad.
        *//*------------------------------------------------------------------*/
        public void deletePad(Pad pad)
        {
            // Removing a pad that is not in the list does nothing.
            lock (m_pads)
            {
                m_pads.Remove(pad);
            }
        }

        /*---------------------------------------------------------------------*/
        /** Find a Pad corresponding to a particular OSC input address.
        *//*------------------------------------------------------------------*/
        public Pad findPadByOSCInAddr(string addr)
        {
            lock (m_pads)
            {
                // Uses exact, case-sensitive string equality; the first match in list order is
                // returned, or the default value when none matches.
                return m_pads.FirstOrDefault(x => x.OSCInAddr == addr);
            }
        }

        /*---------------------------------------------------------------------*/
        /** Set the colors of a Pad.
        *//*------------------------------------------------------------------*/
        public void setPadColors(Pad pad, List<HSL> colors)
        {
            // Colours are applied by position up to the shorter of the two lists; for example, 3
            // colours on an 8-button pad change buttons 0 to 2 and leave the rest as they were.
            // Holding the same lock as computeValues keeps a frame from being sent in the middle
            // of the update.
            lock (m_pads)
            {
                var buttons = pad.Buttons;
                for (int i = 0; i < colors.Count && i < buttons.Count; ++i)
                {
                    buttons[i].ColorHSL = colors[i];
                }
            }
        }

        /*---------------------------------------------------------------------*/
        /** Get/set the frames per second of the send thread.
        *//*------------------------------------------------------------------*/
        public int FramesPerSecond
        {
            get
            {
                return m_nbFramesPerSecond;
            }

            set
            {
                // Clamping to at least 2 keeps 1000 / m_nbFramesPerSecond in computeLoop from
                // dividing by zero and caps the cycle at 500 ms.
                if (value < 2)
                {
                    value = 2;
                }
                m_nbFramesPerSecond = value;
            }
        }

        /*---------------------------------------------------------------------*/
        /** Restrain one pressed per group.
        *//*------------------------------------------------------------------*/
        private void restrainOnePressedPerGroup()
        {
            // Buttons from all pads are pooled, so a group can span pads. Within each group, the
            // first pressed button in pad order, then button order, stays pressed and every other
            // member is forced up; a group with no pressed button is left alone.
            lock (m_pads)
            {
                var buttons = new List<PadButton>();
                foreach (var pad in m_pads)
                {
                    buttons.AddRange(pad.Buttons);
                }

                var groups = buttons.FindAll(p => p.IsGrouped).GroupBy(p => p.Group);
                foreach (var aGroup in groups)
                {
                    var firstPressed = aGroup.FirstOrDefault(b => b.IsPressed);
                    foreach (var but in aGroup)
                    {
                        if (firstPressed != null && firstPressed != but)
                        {
                            but.forceNotPressed();
                        }
                    }
                }
            }
        }

        /*---------------------------------------------------------------------*/
        /** Compute the values of the buttons.
        *//*------------------------------------------------------------------*/
        private IEnumerable<(string, float)> computeValues()
        {
            // Because this is an iterator, the lock is taken when the consumer starts enumerating
            // and is held until enumeration ends, so the pad list cannot change while a frame is
            // being sent.
            lock (m_pads)
            {
                // Counts every button of every pad, hidden and skipped ones included, so a
                // button's default address depends only on its position; with 8 buttons per pad,
                // the first button of the second pad goes to OSCOutAddr/8.
                var buttonIndex = 0;

                foreach (var pad in m_pads)
                {
                    foreach (var button in pad.Buttons)
                    {
                        // Each button is evaluated before any check, even when it is not sent
                        // afterwards.
                        button.evaluate();

                        if (button.IsHidden)
                        {
                            ++buttonIndex;
                            continue;
                        }

                        // The check looks only at buttons of the same pad. An inactive grouped
                        // button sends its value when no partner with the same address is active.
                        if (button.IsGrouped && (button.Address != null) && !button.IsActive)
                        {
                            /* Ignore this button when a button in the same group
                             * acts on the same OSC address and is active. */
                            if (pad.Buttons.Where(
                                b => b != button && b.IsGrouped && (b.Group == button.Group) && b.Address == button.Address).Any(b => b.IsActive))
                            {
                                ++buttonIndex;
                                continue;
                            }
                        }

                        // A button without its own address falls back to the pad's output address
                        // plus the running index.
                        yield return (
                            (button.Address != null) ? button.Address : string.Format("{0}/{1}", pad.OSCOutAddr, buttonIndex),
                            (float)button.Value);

                        ++buttonIndex;
                    }
                }
            }
        }

        /*---------------------------------------------------------------------*/
        /** Thread loop.
        *//*------------------------------------------------------------------*/
        private void computeLoop()
        {
            // Correction in milliseconds added to each sleep, moved by one per cycle toward making
            // the whole cycle last exactly delay, and clamped to -1000..500.
            int ctrl = 0;

            var timer = new System.Diagnostics.Stopwatch();
            while (!m_stop)
            {
                timer.Start();

                // Read every cycle, so a FramesPerSecond change applies on the next frame; integer
                // division turns 80 fps into a 12 ms cycle, about 83 frames per second in
                // practice.
                int delay = 1000 / m_nbFramesPerSecond;
                try
                {
                    restrainOnePressedPerGroup();
                    // Any exception from grouping or sending is discarded, so the loop carries on
                    // with the next cycle.
                    m_oscManager.send(computeValues());
                }
                catch (Exception)
                {
                }

                long elapsed = timer.ElapsedMilliseconds;
                // When the work alone took longer than a cycle, the sleep is skipped and the next
                // cycle starts at once.
                m_overflow = elapsed > delay;

                if (!m_overflow)
                {
                    // With delay 12, 3 ms of work and ctrl 0, the sleep is 9 ms; if the sleep
                    // overshoots and the cycle ends at 14 ms, time is -2, ctrl drops to -1 and the
                    // next sleep is 8 ms.
                    System.Threading.Thread.Sleep(Math.Max(0, delay - (int)elapsed + ctrl));
                }

                elapsed = timer.ElapsedMilliseconds;
                int time = delay - (int)elapsed;
                if (time < 0)
                {
                    --ctrl;
                }
                else if (time > 0)
                {
                    ++ctrl;
                }

                if (ctrl < -1000)
                {
                    ctrl = -1000;
                }
                else if (ctrl > 500)
                {
                    ctrl = 500;
                }

                // Reset stops and zeroes the stopwatch; Start at the top of the loop begins the
                // next measurement.
                timer.Reset(); // Reset timer
            }
        }

        /// <summary>
        /// Set on each cycle when the computation overran the frame delay.
        /// </summary>
        private bool m_overflow;
        private bool m_stop;
        /// <summary>
        /// Created by start and set back to null by stop.
        /// </summary>
        private System.Threading.Thread m_thread;

        private NetworkAdapterManager m_networkManager = new NetworkAdapterManager();
        /// <summary>
        /// Also the lock object that coordinates the send thread with the public methods.
        /// </summary>
        private List<Pad> m_pads = new List<Pad>();
        private OSCManager m_oscManager;
        private OSCInput m_oscInput;

        /* Number of frames per second, so number of value sent on OSC each second. */
        private int m_nbFramesPerSecond = 80;
    }
}
