using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using MeldeDor.Models;
using OSC.NET;
using Xunit;

namespace MeldeDor.Tests
{
    public class OSCTests
    {
        const int OUTPUT_PORT = 39001;
        const int INPUT_PORT = 39002;

        [Fact]
        public void outputSendsOneBundleOfTheChangedMessagesOnly()
        {
            var output = new OSCManager(2);
            output.Broadcast = false;
            output.DestinationIp = "127.0.0.2";
            output.Port = OUTPUT_PORT;
            output.CurNetworkAdapter = new NetworkAdapterManager().LoopbackAdapter;
            Assert.Null(output.Error);

            using (var client = new UdpClient(new IPEndPoint(IPAddress.Parse("127.0.0.2"), OUTPUT_PORT)))
            {
                client.Client.ReceiveTimeout = 1000;

                output.send(new[] { ("/lj/osc/0", 0.5f), ("/lj/osc/1", 0.25f) });
                Assert.Equal(new[] { ("/lj/osc/0", 0.5f), ("/lj/osc/1", 0.25f) }, receiveBundle(client));

                output.send(new[] { ("/lj/osc/0", 0.5f), ("/lj/osc/1", 0.25f) });
                output.send(new[] { ("/lj/osc/0", 0.5f), ("/lj/osc/1", 1f) });
                Assert.Equal(new[] { ("/lj/osc/1", 1f) }, receiveBundle(client));

                Assert.Throws<SocketException>(() => receiveBundle(client));
            }
        }

        static (string, float)[] receiveBundle(UdpClient client)
        {
            IPEndPoint from = null;
            OSCPacket packet = OSCPacket.Unpack(client.Receive(ref from));
            Assert.True(packet.IsBundle());
            return packet.Values.Cast<OSCMessage>().Select(m => (m.Address, m.numbers.Single())).ToArray();
        }

        [Fact]
        public void inputReceivesMessagesAloneAndInBundles()
        {
            byte[] message = concat(oscString("/lj/osc/0"), oscString(",ffffff"),
                bigEndian(0f), bigEndian(0f), bigEndian(0.5f), bigEndian(0.5f), bigEndian(1f), bigEndian(0.25f));
            byte[] bundle = concat(oscString("#bundle"), new byte[] { 0, 0, 0, 0, 0, 0, 0, 1 },
                BitConverter.GetBytes(IPAddress.HostToNetworkOrder(message.Length)), message);

            var receiver = new OSCReceiver(new IPEndPoint(IPAddress.Loopback, INPUT_PORT));
            try
            {
                using (var sender = new UdpClient())
                {
                    var to = new IPEndPoint(IPAddress.Loopback, INPUT_PORT);

                    sender.Send(message, message.Length, to);
                    assertColours((OSCMessage)receiver.Receive());

                    sender.Send(bundle, bundle.Length, to);
                    OSCPacket packet = receiver.Receive();
                    Assert.True(packet.IsBundle());
                    assertColours((OSCMessage)packet.Values.Cast<OSCPacket>().Single());

                    byte[] notOSC = Encoding.ASCII.GetBytes("not an OSC datagram");
                    sender.Send(notOSC, notOSC.Length, to);
                    Assert.Null(receiver.Receive());
                }
            }
            finally
            {
                receiver.Close();
            }
        }

        static void assertColours(OSCMessage msg)
        {
            Assert.False(msg.IsBundle());
            Assert.Equal("/lj/osc/0", msg.Address);
            Assert.Equal(new[] { 0f, 0f, 0.5f, 0.5f, 1f, 0.25f }, msg.numbers);
            Assert.Equal(6, msg.NbValidNumbers);
        }

        [Fact]
        public void floatsMessagePacksOnlyTheValidNumbers()
        {
            var msg = new OSCFloatsMessage(3);
            msg.numbers[0] = 1f;
            msg.numbers[1] = 2f;
            msg.NbValidNumbers = 2;

            Assert.Equal(concat(new byte[4], oscString(",ff"), bigEndian(1f), bigEndian(2f)), msg.BinaryData);
        }

        static byte[] oscString(string s)
        {
            return concat(Encoding.ASCII.GetBytes(s), new byte[4 - s.Length % 4]);
        }

        static byte[] bigEndian(float f)
        {
            return BitConverter.GetBytes(f).Reverse().ToArray();
        }

        static byte[] concat(params byte[][] parts)
        {
            return parts.SelectMany(p => p).ToArray();
        }
    }
}
