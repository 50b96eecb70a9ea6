/*
 * An OSC message: an address, a type tag and float arguments. Only the first NbValidNumbers of
 * numbers are packed. Unpacking accepts float arguments only.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace OSC.NET
{
    public class OSCMessage : OSCPacket
    {
        protected string typeTag;
        public List<float> numbers;
        protected int m_nbValidNumbers;

        public OSCMessage(string address)
        {
            this.address = address;
            clearValues();
        }

        public virtual int NbValidNumbers
        {
            get { return m_nbValidNumbers; }
            set { m_nbValidNumbers = value; }
        }

        protected void clearValues()
        {
            typeTag = ",";
            numbers = new List<float>();
            m_nbValidNumbers = 0;
        }

        protected void AppendTag(char tag)
        {
            typeTag += tag;
        }

        public override bool IsBundle()
        {
            return false;
        }

        /// <summary>
        /// Writes the address and the type tag, each null-padded, followed by the valid
        /// floats in order.
        /// </summary>
        protected override void pack()
        {
            ArrayList data = new ArrayList();
            addBytes(data, packString(address));
            padNull(data);
            addBytes(data, packString(typeTag));
            padNull(data);
            for (int i = 0; i < NbValidNumbers; ++i)
                addBytes(data, packFloat(numbers[i]));
            binaryData = (byte[])data.ToArray(typeof(byte));
        }

        internal static OSCMessage unpack(string address, byte[] data, int index)
        {
            OSCMessage msg = new OSCMessage(address);
            string tags = unpackString(data, ref index);
            if (!tags.StartsWith(","))
                throw new Exception("Missing OSC type tag");
            foreach (char tag in tags.Substring(1))
            {
                if (tag != 'f')
                    throw new Exception("Unsupported OSC argument type: " + tag);
                msg.numbers.Add(unpackFloat(data, ref index));
                msg.AppendTag(tag);
            }
            msg.NbValidNumbers = msg.numbers.Count;
            return msg;
        }
    }
}
