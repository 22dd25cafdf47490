/*
 * Acts as a RADIUS client for the tests: Request builds an Access-Request, Send delivers it over
 * UDP from the bound local address and checks the reply, and Reply parses the answer. The request
 * identifier is a static counter, so it keeps rising across every Nas instance, and Send uses it
 * to match a reply to its request. The reply checks use the same secret as the request, so a
 * server with another secret fails the asserts in Send.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Xunit;

namespace PasslyRadius.Tests
{
    /// <summary>
    /// A RADIUS client (NAS) for the tests: builds Access-Requests from its own loopback address, sends them to the
    /// server and checks each reply's Response Authenticator, and its Message-Authenticator where it has one, with its
    /// secret.
    /// </summary>
    public class Nas : IDisposable
    {
        /// <summary>
        /// Attribute type codes as RFC 2865 numbers them; 80, Message-Authenticator, comes from RFC
        /// 2869.
        /// </summary>
        public const byte UserName = 1, UserPassword = 2, ChapPassword = 3, ReplyMessage = 18, State = 24, ProxyState = 33, MessageAuthenticator = 80;
        /// <summary>
        /// Static, so every instance shares it; as a byte it wraps from 255 to 0.
        /// </summary>
        private static byte identifier;
        private readonly UdpClient udp;
        private readonly byte[] secret;

        public Nas(string address, string secret)
        {
            // Port 0 lets the system choose a free port, and the given address is the source the
            // server sees.
            udp = new UdpClient(new IPEndPoint(IPAddress.Parse(address), 0));
            this.secret = Encoding.ASCII.GetBytes(secret);
        }

        public static byte[] Attribute(byte type, byte[] value)
        {
            // The length byte counts the two header bytes, so "bob" gives 01 05 62 6F 62.
            return new[] { type, (byte)(value.Length + 2) }.Concat(value).ToArray();
        }

        public static byte[] Attribute(byte type, string text)
        {
            return Attribute(type, Encoding.UTF8.GetBytes(text));
        }

        /// <summary>
        /// An Access-Request with User-Name and the hidden User-Password (each left out when null), then the given
        /// attributes; a Message-Authenticator, when asked for, is computed last.
        /// </summary>
        public byte[] Request(string user, string password, bool messageAuthenticator, params byte[][] attributes)
        {
            var authenticator = new byte[16];
            // A new random Request Authenticator for each request; both Hide and the reply check
            // in Send depend on it.
            new Random().NextBytes(authenticator);
            var list = new List<byte[]>();
            if (user != null)
                list.Add(Attribute(UserName, user));
            if (password != null)
                list.Add(Attribute(UserPassword, Hide(password, authenticator)));
            list.AddRange(attributes);
            // The Message-Authenticator goes last with 16 zero bytes, because the HMAC is taken
            // over the packet with that field zeroed and is then copied over the last 16 bytes.
            if (messageAuthenticator)
                list.Add(Attribute(MessageAuthenticator, new byte[16]));
            // The pre-increment makes the first request's identifier 1.
            var packet = Packet(1, ++identifier, authenticator, list.SelectMany(a => a).ToArray());
            if (messageAuthenticator)
                Array.Copy(new HMACMD5(secret).ComputeHash(packet), 0, packet, packet.Length - 16, 16);
            return packet;
        }

        public byte[] Request(string user, string password, params byte[][] attributes)
        {
            return Request(user, password, false, attributes);
        }

        /// <summary>
        /// RFC 2865 5.2: each 16-byte block XORed with MD5(secret + previous cipher block, or the authenticator).
        /// </summary>
        private byte[] Hide(string password, byte[] authenticator)
        {
            var plain = Encoding.ASCII.GetBytes(password);
            // Pads to a whole number of 16-byte blocks with at least one: 5 characters give 16
            // bytes, 17 give 32, and an empty password gives 16.
            var hidden = new byte[Math.Max(16, (plain.Length + 15) / 16 * 16)];
            Array.Copy(plain, hidden, plain.Length);
            var previous = authenticator;
            for (int i = 0; i < hidden.Length; i += 16)
            {
                // The first block uses secret plus authenticator; each later block uses secret
                // plus the cipher block just produced.
                var hash = MD5.Create().ComputeHash(secret.Concat(previous).ToArray());
                for (int n = 0; n < 16; n++)
                    hidden[i + n] ^= hash[n];
                // Takes the block after the XOR, so the next block chains on the ciphertext.
                previous = hidden.Skip(i).Take(16).ToArray();
            }
            return hidden;
        }

        public static byte[] Packet(byte code, byte id, byte[] authenticator, byte[] attributes)
        {
            // The header is 20 bytes and the length is big-endian in bytes 2 and 3: 27 attribute
            // bytes give 47, written as 00 2F.
            var length = 20 + attributes.Length;
            return new[] { code, id, (byte)(length >> 8), (byte)length }.Concat(authenticator).Concat(attributes).ToArray();
        }

        /// <summary>
        /// Sends the packet and returns the checked reply, or null when none comes within the timeout.
        /// </summary>
        public Reply Send(byte[] packet, int timeoutMs = 5000, int port = ServerFixture.Port)
        {
            udp.Send(packet, packet.Length, new IPEndPoint(IPAddress.Loopback, port));
            // The timeout applies to each Receive; when it runs out, Receive throws a
            // SocketException and Send returns null.
            udp.Client.ReceiveTimeout = timeoutMs;
            byte[] data;
            try
            {
                IPEndPoint from = null;
                do
                {
                    // Datagrams with another identifier, such as late replies to earlier requests,
                    // are skipped, and each Receive starts its own timeout.
                    data = udp.Receive(ref from);
                } while (data[1] != packet[1]);
            }
            catch (SocketException)
            {
                return null;
            }

            var reply = new Reply(data);
            // The Response Authenticator is MD5 over the reply with the request's authenticator in
            // bytes 4 to 19, followed by the secret.
            var expected = (byte[])data.Clone();
            Array.Copy(packet, 4, expected, 4, 16);
            Assert.Equal(MD5.Create().ComputeHash(expected.Concat(secret).ToArray()), data.Skip(4).Take(16).ToArray());
            var offset = reply.Offset(MessageAuthenticator);
            if (offset > 0)
            {
                // The reply's HMAC is checked over the same copy, with the request authenticator
                // in place and the Message-Authenticator value zeroed.
                Array.Clear(expected, offset + 2, 16);
                Assert.Equal(new HMACMD5(secret).ComputeHash(expected), data.Skip(offset + 2).Take(16).ToArray());
            }
            return reply;
        }

        /// <summary>
        /// Waits out the server's duplicate-request cache (CacheExpirationSeconds 2 in the tests' App.config).
        /// </summary>
        public static void WaitOutCache()
        {
            // Sleeps 2.2 seconds, a little over the 2-second cache.
            Thread.Sleep(2200);
        }

        public void Dispose()
        {
            udp.Close();
        }
    }

    /// <summary>
    /// Splits a reply into its code and its attributes, asserting that the length field equals the
    /// datagram size.
    /// </summary>
    public class Reply
    {
        public readonly byte Code;
        public readonly List<KeyValuePair<byte, byte[]>> Attributes = new List<KeyValuePair<byte, byte[]>>();
        private readonly byte[] data;

        public Reply(byte[] data)
        {
            this.data = data;
            Code = data[0];
            Assert.Equal(data.Length, (data[2] << 8) | data[3]);
            // Steps through the attributes from byte 20 by each attribute's own length byte.
            for (int i = 20; i < data.Length; i += data[i + 1])
                Attributes.Add(new KeyValuePair<byte, byte[]>(data[i], data.Skip(i + 2).Take(data[i + 1] - 2).ToArray()));
        }

        public byte[] Value(byte type)
        {
            // The first value of that type, or null if there is none; Message then throws, because
            // GetString does not accept null.
            return Attributes.Where(a => a.Key == type).Select(a => a.Value).FirstOrDefault();
        }

        public string Message()
        {
            return Encoding.UTF8.GetString(Value(Nas.ReplyMessage));
        }

        public int Offset(byte type)
        {
            // Returns the offset of the type byte, which is at least 20 when found and -1
            // otherwise, so Send's check for a value above 0 means found.
            for (int i = 20; i < data.Length; i += data[i + 1])
                if (data[i] == type)
                    return i;
            return -1;
        }
    }
}
