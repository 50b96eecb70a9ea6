/*
 * Base of the OSC packets: a message or a bundle, packed into binaryData when BinaryData is read.
 * Holds the helpers that write and read the OSC wire types: strings null-padded to a multiple of
 * four bytes, big-endian 32-bit floats and ints. Unpack reads the first string of a datagram: a
 * bundle starts with "#bundle", anything else is a message address.
 */
using System;
using System.Collections;
using System.Text;

namespace OSC.NET
{
    public abstract class OSCPacket
    {
        protected string address;
        protected byte[] binaryData;
        protected ArrayList values = new ArrayList();

        public string Address
        {
            get { return address; }
            set { address = value; }
        }

        /// <summary>
        /// A bundle packs only the elements that have this set.
        /// </summary>
        public bool NeedToSend { get; set; } = true;

        public ArrayList Values
        {
            get { return values; }
        }

        public byte[] BinaryData
        {
            get
            {
                pack();
                return binaryData;
            }
        }

        protected abstract void pack();

        public abstract bool IsBundle();

        public static OSCPacket Unpack(byte[] data)
        {
            int index = 0;
            string first = unpackString(data, ref index);
            if (first == OSCBundle.BUNDLE)
                return OSCBundle.unpack(data, index);
            return OSCMessage.unpack(first, data, index);
        }

        public static void addBytes(ArrayList data, byte[] bytes)
        {
            foreach (byte b in bytes)
                data.Add(b);
        }

        public static byte[] packString(string value)
        {
            return Encoding.ASCII.GetBytes(value);
        }

        /// <summary>
        /// Appends one to four zero bytes, so a string always ends in a zero and the length becomes
        /// a multiple of four.
        /// </summary>
        public static void padNull(ArrayList data)
        {
            int count = 4 - data.Count % 4;
            for (int i = 0; i < count; ++i)
                data.Add((byte)0);
        }

        public static byte[] packFloat(float value)
        {
            return bigEndian(BitConverter.GetBytes(value));
        }

        public static byte[] packInt(int value)
        {
            return bigEndian(BitConverter.GetBytes(value));
        }

        /// <summary>
        /// Reads a null-terminated string and moves index past its padding; throws when the data
        /// holds no terminator.
        /// </summary>
        protected static string unpackString(byte[] data, ref int index)
        {
            int end = Array.IndexOf(data, (byte)0, index);
            if (end < 0)
                throw new Exception("Invalid OSC string");
            string value = Encoding.ASCII.GetString(data, index, end - index);
            index = end + 4 - end % 4;
            return value;
        }

        protected static float unpackFloat(byte[] data, ref int index)
        {
            return BitConverter.ToSingle(unpackWord(data, ref index), 0);
        }

        protected static int unpackInt(byte[] data, ref int index)
        {
            return BitConverter.ToInt32(unpackWord(data, ref index), 0);
        }

        private static byte[] unpackWord(byte[] data, ref int index)
        {
            byte[] word = new byte[4];
            Array.Copy(data, index, word, 0, 4);
            index += 4;
            return bigEndian(word);
        }

        private static byte[] bigEndian(byte[] bytes)
        {
            if (BitConverter.IsLittleEndian)
                Array.Reverse(bytes);
            return bytes;
        }
    }
}
