/*
 * Gives a RADIUS view of the UDP buffer inherited from UDPPacketBuffer, reading and writing the
 * header in place in Data. Byte 0 holds the code, byte 1 the identifier, bytes 2–3 the big-endian
 * length, bytes 4–19 the 16-byte authenticator, and attributes start at byte 20. Parse checks a
 * received packet and fills Attributes; SerializeAttributes writes that collection back into Data
 * and fixes the length, after which Serialize adds the MD5 authenticator. SerializeToBytes copies
 * the packet into a new array and lets a caller rewrite each attribute, and ToString renders a
 * debug dump.
 */
using System;
using System.Text;
using System.Security.Cryptography;
using System.Net;

namespace Pridavex.AuthAnvilOnDemand.AARadius
{
    public class RadiusPacketBuffer : UDPPacketBuffer
    {
        #region Fields

        /// <summary>
        /// Filled by Parse and read by both serializers and the debug dump.
        /// </summary>
        readonly RadiusAttributeCollection attributes;
        /// <summary>
        /// One MD5 instance per packet, used by Serialize to compute the authenticator.
        /// </summary>
        readonly MD5 md5;

        #endregion Fields

        #region Properties

        public RadiusAttributeCollection Attributes
        {
            get { return this.attributes; }
        }

        #endregion Properties

        #region Constructor

        public RadiusPacketBuffer()
            : base()
        {
            attributes = new RadiusAttributeCollection();
            md5 = new MD5CryptoServiceProvider();
        }

        #endregion Constructor

        public enum ParseError
        {
            None,
            InvalidPacketLength,
            InvalidCodeField,
            InvalidLengthField,
            InvalidAttributeLengthField,
        }

        #region Packet data - Getters and Setters

        public RadiusCodeType CodeType
        {

            get
            {
                // Byte values not defined in RadiusCodeType read as Unknown, which Parse rejects.
                if (Enum.IsDefined(typeof(RadiusCodeType), Data[0]))
                    return (RadiusCodeType)Data[0];
                else
                    return RadiusCodeType.Unknown;
            }
            set
            {
                Data[0] = (byte)value;
            }
        }

        public byte Code
        {
            get
            {
                return Data[0];
            }
            set
            {
                Data[0] = value;
            }
        }

        public byte Identifier
        {
            get
            {
                return Data[1];
            }
            set
            {
                Data[1] = value;
            }
        }

        public short Length
        {
            get
            {
                // BitConverter reads in machine order, so the value is converted from network
                // order; bytes 0x00 0x2C read as 44.
                return IPAddress.NetworkToHostOrder(BitConverter.ToInt16(this.Data, 2));
            }
            protected set
            {
                Buffer.BlockCopy(BitConverter.GetBytes(IPAddress.HostToNetworkOrder(value)), 0, this.Data, 2, 2);
            }
        }

        public byte[] Authenticator
        {
            // Returns a copy, so changing the returned array leaves the packet untouched.
            get
            {
                byte[] dest = new byte[16];
                    
                Buffer.BlockCopy(this.Data, 4, dest, 0, 16);
                return dest;
            }
            set
            {
                // The value must hold at least 16 bytes; only the first 16 are copied.
                Buffer.BlockCopy(value, 0, this.Data, 4, 16);
            }
        }

        #endregion Packet data - Getters and Setters

        #region Behavior

        public RadiusPacketBuffer.ParseError Parse()
        {
            int remainingLength;
            byte typeLength;
            
            // 20 bytes is the header alone, and 4096 is the largest packet accepted.
            if (base.DataLength < 20 || base.DataLength > 4096)
                return RadiusPacketBuffer.ParseError.InvalidPacketLength;

            if (this.CodeType == RadiusCodeType.Unknown)
                return RadiusPacketBuffer.ParseError.InvalidCodeField;

            // The length field must equal the number of bytes received exactly, so extra trailing
            // bytes are rejected.
            if (this.Length != base.DataLength)
                return RadiusPacketBuffer.ParseError.InvalidLengthField;

            short lengthIndex = this.Length;

            // Cycle through the rest of the packet
            remainingLength = lengthIndex - 20;
            // Walks type-length-value attributes: each one starts at Length - remainingLength, and
            // its length byte is the second byte. Example: a Length of 38 leaves 18 bytes; an
            // attribute at offset 20 whose length byte is 18 is parsed and leaves 0, which ends
            // the loop.
            while (remainingLength > 0)
            {
                // A single leftover byte cannot hold both a type and a length.
                if (remainingLength < 2)
                    return RadiusPacketBuffer.ParseError.InvalidPacketLength;

                typeLength = this.Data[lengthIndex - remainingLength + 1];

                // A length below 2 would not move the loop forward, and one larger than the bytes
                // left would read past the packet.
                if ((typeLength > remainingLength) || (typeLength < 2))
                    return RadiusPacketBuffer.ParseError.InvalidAttributeLengthField;

                var attribute = new RadiusAttribute();
                attribute.Parse(ref this.Data, (short)(lengthIndex - remainingLength));
                
                // Attributes are appended without clearing the collection, so calling Parse twice
                // duplicates them.
                this.Attributes.Add(attribute);

                remainingLength -= typeLength;
            }

            return RadiusPacketBuffer.ParseError.None;
        }

        /// <summary>
        /// Writes each attribute whose LengthField is nonzero from byte 20 onward, advancing by the
        /// byte count Serialize returns. It then stores the total in the big-endian length field
        /// and in DataLength.
        /// </summary>
        public void SerializeAttributes()
        {
            short lengthIndex = 20;

            foreach (RadiusAttribute attr in this.Attributes)
            {
                if (attr.LengthField != 0)
                    lengthIndex += attr.Serialize(ref this.Data, lengthIndex);
            }

            // Write raw length directly to buffer
            Buffer.BlockCopy(BitConverter.GetBytes(IPAddress.HostToNetworkOrder(lengthIndex)), 0, this.Data, 2, 2);

            // Recalculate the datalength
            this.DataLength = lengthIndex;
        }

        /// <summary>
        /// The MD5 covers the code, identifier, length, whatever bytes 4–19 hold at this point, the
        /// attributes, and the secret copied just past the packet. For a response, bytes 4–19 must
        /// therefore already hold the request authenticator before this is called.
        /// </summary>
        public void Serialize(ref byte[] sharedSecret)
        {
            this.SerializeAttributes();

            // Calculate the authenticator
            Buffer.BlockCopy(sharedSecret, 0, this.Data, this.DataLength, sharedSecret.Length);
            Buffer.BlockCopy(md5.ComputeHash(this.Data, 0, this.DataLength + sharedSecret.Length), 0, this.Data, 4, 16);
        }

        public string GetClient()
        {
            // RemoteEndPoint must be an IPEndPoint; otherwise the cast throws
            // InvalidCastException.
            return ((IPEndPoint)this.RemoteEndPoint).Address.ToString();
        }

        #endregion Behavior
        /// <summary>
        /// If building the dump throws, the partial text is discarded and the error is returned
        /// instead.
        /// </summary>
        public override string ToString()
        {
            var sb = new StringBuilder();

            try
            {
                this.ToStringUnsafe(sb);
            }
            catch (Exception ex)
            {
                sb = new StringBuilder();
                sb.AppendFormat("Could not evaluate Packet: {0}", ex);
            }

            return sb.ToString();
        }

        private void ToStringUnsafe(StringBuilder sb)
        {
            Func<byte[], string> hexEncode = HexEncoder.ToString;

            // This is for debugging only, not reusable in production.
            sb.Append($"RADIUS Packet Buffer\r\n");
            sb.AppendFormat($"CodeType: {this.CodeType} \r\n");
            sb.AppendFormat($"Code: {this.Code} \r\n");
            sb.AppendFormat($"Identifier: {this.Identifier} \r\n");
            sb.AppendFormat($"Length: {this.Length} \r\n");
            sb.AppendFormat($"Authenticator: {hexEncode(this.Authenticator)} \r\n");
            sb.AppendFormat($"Attributes:\r\n");

            // Each attribute property is read through this helper, so a getter that throws is
            // recorded as an unknown value and the other properties still print. Byte arrays are
            // shown in hex.
            Action<string, Func<object>> prettyLoadString = (id, func) => 
            {
                object value = null;

                try
                {
                    value = func();

                    if (value is byte[])
                        value = HexEncoder.ToString(value as byte[]);

                    sb.AppendFormat($"   {id}: {value}\r\n");
                }
                catch (Exception ex)
                {
                    sb.AppendFormat($"   {id}: Unknown value ({ex.Message})\r\n");
                }
            };

            // add attributes
            foreach (RadiusAttribute attr in this.Attributes)
            {
                if (attr != null)
                {
                    prettyLoadString("AttributeType", () => attr.AttributeType);
                    prettyLoadString("DataLength", () => attr.DataLength);
                    prettyLoadString("IntegerValue", () => attr.IntegerValue);
                    prettyLoadString("LengthField", () => attr.LengthField);
                    prettyLoadString("TextValue", () => attr.TextValue);
                    prettyLoadString("TypeField", () => attr.TypeField);
                    prettyLoadString("VendorId", () => attr.VendorId);
                    prettyLoadString("StringValue", () => attr.StringValue);
                    sb.AppendFormat($"\r\n");
                }
            }
        }

        /// <summary>
        /// Builds a new array of the current DataLength, copying header bytes 0–3 and the
        /// authenticator unchanged. Each attribute passed through attributeTransformer is then
        /// written as its type, its length byte and DataLength bytes of StringValue. The array size
        /// and the length field come from the original packet, so the transformer has to keep each
        /// attribute's size the same.
        /// </summary>
        public byte[] SerializeToBytes(Func<RadiusAttribute, RadiusAttribute> attributeTransformer)
        {
            var newData = new byte[this.DataLength];
            newData[0] = (byte)this.CodeType;
            newData[1] = this.Identifier;
            // Both length bytes are copied, so the HMAC covers the packet's real length.
            newData[2] = this.Data[2];
            newData[3] = this.Data[3];

            Array.Copy(this.Authenticator, 0, newData, 4, 16);

            int index = 20;
            foreach(RadiusAttribute attr in this.Attributes)
            {
                RadiusAttribute transformed = attributeTransformer.Invoke(attr);

                newData[index] = transformed.TypeField;
                newData[index+1] = transformed.LengthField;
                Array.Copy(transformed.StringValue, 0, newData, index + 2, transformed.DataLength);

                // The offset advances by DataLength plus the attribute's two header bytes, not by
                // the LengthField that was written.
                index += transformed.DataLength + 2;
            }

            return newData;
        }
    }
}
