/*
 * Builds RADIUS packets by hand and checks RadiusPacketBuffer's Parse result and its serialized
 * reply, then checks a DPAPIClass round trip. Every packet uses identifier 7 and the fixed
 * authenticator, so the expected reply bytes, including its MD5 Response Authenticator, can be
 * computed here.
 */
using System;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using Pridavex.AuthAnvilOnDemand.AARadius;
using Xunit;

namespace PasslyRadius.Tests
{
    public class PacketTests
    {
        /// <summary>
        /// The fixed authenticator 01 to 10 in hex; the expected reply hash relies on the buffer
        /// keeping it from the request.
        /// </summary>
        private static readonly byte[] RequestAuthenticator = Enumerable.Range(1, 16).Select(i => (byte)i).ToArray();

        private static byte[] Packet(byte code, params byte[][] attributes)
        {
            var body = attributes.SelectMany(a => a).ToArray();
            var length = 20 + body.Length;
            // The identifier is fixed at 7, and the length is big-endian in bytes 2 and 3.
            return new byte[] { code, 7, (byte)(length >> 8), (byte)length }.Concat(RequestAuthenticator).Concat(body).ToArray();
        }

        private static byte[] Attribute(byte type, byte[] value)
        {
            return new[] { type, (byte)(value.Length + 2) }.Concat(value).ToArray();
        }

        /// <summary>
        /// DataLength is set apart from the copied bytes, so a test can claim a length shorter or
        /// longer than the packet.
        /// </summary>
        private static RadiusPacketBuffer Buffer(byte[] data, int dataLength)
        {
            var buffer = new RadiusPacketBuffer { RemoteEndPoint = new IPEndPoint(IPAddress.Loopback, 5000) };
            Array.Copy(data, buffer.Data, data.Length);
            buffer.DataLength = dataLength;
            return buffer;
        }

        [Fact]
        public void AccessRequestParsesAndReplyCarriesResponseAuthenticator()
        {
            // One 16-byte block of bytes 100 to 115; Parse is expected to keep it exactly as sent.
            var password = Enumerable.Range(100, 16).Select(i => (byte)i).ToArray();
            var request = Packet(1,
                Attribute(1, Encoding.UTF8.GetBytes("alice")),
                Attribute(2, password),
                Attribute(24, Encoding.UTF8.GetBytes("abc123")));
            var buffer = Buffer(request, request.Length);

            Assert.Equal(RadiusPacketBuffer.ParseError.None, buffer.Parse());
            Assert.Equal(RadiusCodeType.AccessRequest, buffer.CodeType);
            Assert.Equal("alice", buffer.Attributes.Find(RadiusAttributeType.UserName).TextValue);
            Assert.Equal(password, buffer.Attributes.Find(RadiusAttributeType.UserPassword).StringValue);
            Assert.Equal("abc123", buffer.Attributes.Find(RadiusAttributeType.State).TextValue);

            // The parsed buffer is reused for the reply, keeping identifier 7 and the request
            // authenticator while the code and attributes change.
            buffer.Attributes.Clear();
            buffer.CodeType = RadiusCodeType.AccessAccept;
            buffer.Attributes.Add(new RadiusAttribute(RadiusAttributeType.ReplyMessage, "hi"));
            var secret = Encoding.ASCII.GetBytes("s3cret");
            buffer.Serialize(ref secret);

            // The expected reply is 24 bytes: the header and Reply-Message "hi", with MD5 of those
            // bytes plus the secret written into bytes 4 to 19.
            var expected = Packet(2, Attribute(18, Encoding.UTF8.GetBytes("hi")));
            var authenticator = MD5.Create().ComputeHash(expected.Concat(secret).ToArray());
            Array.Copy(authenticator, 0, expected, 4, 16);
            Assert.Equal(expected.Length, buffer.DataLength);
            Assert.Equal(expected, buffer.Data.Take(buffer.DataLength).ToArray());
        }

        [Fact]
        public void MalformedPacketsGiveTheirParseError()
        {
            var good = Packet(1, Attribute(1, Encoding.UTF8.GetBytes("bob")));
            // 19 bytes is shorter than the 20-byte header.
            Assert.Equal(RadiusPacketBuffer.ParseError.InvalidPacketLength, Buffer(good, 19).Parse());

            var badCode = (byte[])good.Clone();
            badCode[0] = 99;
            // 99 is not a known code.
            Assert.Equal(RadiusPacketBuffer.ParseError.InvalidCodeField, Buffer(badCode, badCode.Length).Parse());

            // The claimed length is one more than the 25 the length field says.
            Assert.Equal(RadiusPacketBuffer.ParseError.InvalidLengthField, Buffer(good, good.Length + 1).Parse());

            var badAttribute = (byte[])good.Clone();
            // Byte 21 is the first attribute's length; 40 runs past the 25-byte packet.
            badAttribute[21] = 40;
            Assert.Equal(RadiusPacketBuffer.ParseError.InvalidAttributeLengthField, Buffer(badAttribute, badAttribute.Length).Parse());

            // The single extra byte is counted in the length field, 26, but is too short to be an
            // attribute, and it fails as InvalidPacketLength.
            var trailingByte = Packet(1, Attribute(1, Encoding.UTF8.GetBytes("bob")), new byte[] { 1 });
            Assert.Equal(RadiusPacketBuffer.ParseError.InvalidPacketLength, Buffer(trailingByte, trailingByte.Length).Parse());
        }

        [Fact]
        public void DpapiProtectsWithItsEntropy()
        {
            var dpapi = new DPAPIClass(DPAPIClass.Store.USE_MACHINE_STORE);
            var plain = Encoding.ASCII.GetBytes("client secret");
            // Decryption needs the same entropy, so "other" gives a CryptographicException.
            var cipher = dpapi.Encrypt(plain, Encoding.ASCII.GetBytes("ICE"));

            Assert.NotEqual(plain, cipher);
            Assert.Equal(plain, dpapi.Decrypt(cipher, Encoding.ASCII.GetBytes("ICE")));
            Assert.ThrowsAny<CryptographicException>(() => dpapi.Decrypt(cipher, Encoding.ASCII.GetBytes("other")));
        }
    }
}
