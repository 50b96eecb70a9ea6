/*
 * An OSC bundle of packets, sent with the time tag "immediately". Only the elements whose
 * NeedToSend is set are packed, each preceded by its length.
 */
using System;
using System.Collections;

namespace OSC.NET
{
    public class OSCBundle : OSCPacket
    {
        internal const string BUNDLE = "#bundle";

        private static readonly byte[] TIME_TAG_IMMEDIATELY = { 0, 0, 0, 0, 0, 0, 0, 1 };

        public void Append(OSCPacket packet)
        {
            values.Add(packet);
        }

        public override bool IsBundle()
        {
            return true;
        }

        protected override void pack()
        {
            ArrayList data = new ArrayList();
            addBytes(data, packString(BUNDLE));
            padNull(data);
            addBytes(data, TIME_TAG_IMMEDIATELY);
            foreach (OSCPacket packet in values)
            {
                if (!packet.NeedToSend)
                    continue;
                byte[] bytes = packet.BinaryData;
                addBytes(data, packInt(bytes.Length));
                addBytes(data, bytes);
            }
            binaryData = (byte[])data.ToArray(typeof(byte));
        }

        internal static OSCBundle unpack(byte[] data, int index)
        {
            OSCBundle bundle = new OSCBundle();
            index += TIME_TAG_IMMEDIATELY.Length;
            while (index < data.Length)
            {
                int length = unpackInt(data, ref index);
                byte[] element = new byte[length];
                Array.Copy(data, index, element, 0, length);
                bundle.Append(Unpack(element));
                index += length;
            }
            return bundle;
        }
    }
}
