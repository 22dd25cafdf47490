/*
 * Holds an HMAC-MD5 helper and a three-value agent provisioning status enum.
 */
using System.Security;
using System.Security.Cryptography;

namespace Pridavex.AuthAnvilOnDemand.AARadius.Crypto
{
    public class CryptoUtils
    {
        /// <summary>
        /// Computes the HMAC-MD5 of data under key, giving a 16-byte hash; the HMAC object is
        /// disposed after use.
        /// </summary>
        public static byte[] CalculateHmacMd5(byte[] data, byte[] key)
        {
            using (var hmacMD5 = new HMACMD5(key))
            {
                return hmacMD5.ComputeHash(data);
            }
        }
    }
}

namespace Pridavex.AuthAnvilOnDemand.AARadius
{
    public enum AgentProvisioningBasicStatus
    {
        Created,
        Provisioned,
        Active
    }
}
