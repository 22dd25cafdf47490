using System;

namespace Pridavex.AuthAnvilOnDemand.AARadius
{
    public static class HexEncoder
    {
        /// <summary>
        /// The bytes as upper-case hex text, two characters a byte.
        /// </summary>
        public static string ToString(byte[] data)
        {
            return BitConverter.ToString(data).Replace("-", "");
        }
    }
}
