using System.Security.Cryptography;

namespace Pridavex.AuthAnvilOnDemand.AARadius
{
    /// <summary>
    /// Protects data with DPAPI (ProtectedData) in the chosen store; the machine store lets any
    /// account on this machine decrypt.
    /// </summary>
    public class DPAPIClass
    {
        public enum Store
        {
            USE_MACHINE_STORE
        }

        private readonly DataProtectionScope scope;

        public DPAPIClass(Store store)
        {
            // USE_MACHINE_STORE, the only store, is DPAPI's LocalMachine scope.
            scope = DataProtectionScope.LocalMachine;
        }

        public byte[] Encrypt(byte[] plain, byte[] entropy)
        {
            return ProtectedData.Protect(plain, entropy, scope);
        }

        public byte[] Decrypt(byte[] cipher, byte[] entropy)
        {
            return ProtectedData.Unprotect(cipher, entropy, scope);
        }
    }
}
