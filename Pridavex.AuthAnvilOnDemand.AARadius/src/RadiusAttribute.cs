using System;
using System.Net;
using System.Text;

namespace Pridavex.AuthAnvilOnDemand.AARadius
{
    /// <summary>
    /// One RFC 2865 attribute: type byte, length byte (2 + value length), then the value bytes.
    /// </summary>
    public class RadiusAttribute
    {
        private byte[] value = new byte[0];

        public RadiusAttribute()
        {
        }

        public RadiusAttribute(RadiusAttributeType type, string text)
            : this(type, Encoding.UTF8.GetBytes(text))
        {
        }

        public RadiusAttribute(RadiusAttributeType type, byte[] value)
        {
            TypeField = (byte)type;
            StringValue = value;
        }

        public byte TypeField { get; private set; }

        public RadiusAttributeType AttributeType
        {
            get { return (RadiusAttributeType)TypeField; }
        }

        /// <summary>
        /// Zero until a value is set or parsed.
        /// </summary>
        public byte LengthField { get; private set; }

        public int DataLength
        {
            get { return value.Length; }
        }

        public byte[] StringValue
        {
            get { return value; }
            set
            {
                this.value = value;
                LengthField = (byte)(value.Length + 2);
            }
        }

        public string TextValue
        {
            get { return Encoding.UTF8.GetString(value); }
        }

        public int IntegerValue
        {
            get { return IPAddress.NetworkToHostOrder(BitConverter.ToInt32(value, 0)); }
        }

        /// <summary>
        /// The first four bytes of a Vendor-Specific value, read like IntegerValue.
        /// </summary>
        public int VendorId
        {
            get { return IntegerValue; }
        }

        /// <summary>
        /// Reads the attribute that starts at offset; the caller has checked its length field.
        /// </summary>
        public void Parse(ref byte[] data, short offset)
        {
            TypeField = data[offset];
            var parsed = new byte[data[offset + 1] - 2];
            Buffer.BlockCopy(data, offset + 2, parsed, 0, parsed.Length);
            StringValue = parsed;
        }

        /// <summary>
        /// Writes type, length and value at offset and returns the number of bytes written.
        /// </summary>
        public short Serialize(ref byte[] data, short offset)
        {
            data[offset] = TypeField;
            data[offset + 1] = LengthField;
            Buffer.BlockCopy(value, 0, data, offset + 2, value.Length);
            return LengthField;
        }
    }
}
