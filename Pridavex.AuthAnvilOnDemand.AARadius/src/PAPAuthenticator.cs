/*
 * Decodes the hidden User-Password attribute of a RADIUS PAP request and hands the recovered
 * password to WebAuthenticator. Challenge is the entry point: it decodes the password with
 * DecodePapPassword, rejects a blank result, then chooses the first-stage call or the
 * challenge-response call depending on whether a State value came with the request. Both calls run
 * through Try, which turns any exception into a logged Reject. The decoding reverses the RADIUS
 * scheme in which each 16-byte block is XORed with an MD5 hash of the shared secret followed by
 * the request authenticator (first block) or the previous ciphertext block (later blocks).
 * Authenticate and ExtractPasswordField carry their own block-by-block decoding through
 * PAPDecryptBlock.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;

namespace Pridavex.AuthAnvilOnDemand.AARadius
{
    /// <summary>
    /// Responsible for getting the password out of a PAP RADIUS authentication request, and using that to reach out to Passly for authentication.
    /// </summary>
    public static class PAPAuthenticator
    {
        // For short passwords, the password attribute
        // MUST contain the User's Password, padded at the right with nulls to a multiple of 16 octets.
        internal static async Task<AuthenticationResult> Challenge(string userName, byte[] passcode, string state, string requestingIP, byte[] sharedSecret, byte[] rqAuthenticator)
        {
            // DecodePapPassword decrypts the passcode array in place, so after this call the
            // caller's array holds plaintext. A null passcode or one shorter than 16 bytes makes
            // it throw ArgumentException, and that exception is not caught here.
            string credential = DecodePapPassword(passcode, sharedSecret, rqAuthenticator);

            // Failed to decode password.
            if (string.IsNullOrWhiteSpace(credential))
                return new AuthenticationResult() { Response = AuthenticationResponse.Reject };

            // An empty state marks the first request of the exchange, so the credential goes out
            // as a fresh challenge. A non-empty state is sent back together with the credential as
            // the answer to an earlier challenge.
            if (string.IsNullOrEmpty(state))
                return await RequestChallenge(userName, credential, requestingIP);
            else
                return await ProcessChallengeResponse(userName, credential, state, requestingIP);
        }

        private static async Task<AuthenticationResult> ProcessChallengeResponse(string userName, string credential, string state, string requestingIP)
        {
            return await Try(async () => 
            {
                return await WebAuthenticator.ChallengeResponse(userName, credential, state, requestingIP);
            });
        }

        private static async Task<AuthenticationResult> RequestChallenge(string userName, string credential, string requestingIP)
        {
            // Send the Authentication request to Passly.
            return await Try(async () =>
            {
                return await WebAuthenticator.Challenge(userName, credential, requestingIP);
            });
        }

        /// <summary>
        /// Awaits the supplied call and turns any exception into a Reject result after writing it
        /// to the event log, so callers of Challenge never see a failure from the remote call.
        /// </summary>
        private static async Task<AuthenticationResult> Try(Func<Task<AuthenticationResult>> func)
        {
            // Wait for the result.
            try
            {
                return await func();
            }
            catch (AggregateException e)
            {
                // AggregateException is caught before Exception because it derives from it. The
                // inner exception's message is logged when there is one, with the wrapper's own
                // message as the fallback.
                if (e.InnerException != null)
                    Log.LogEvent($"An Exception occurred while trying to auth against Passly:\n\n{e.InnerException.Message}", System.Diagnostics.EventLogEntryType.Error, 0);
                else
                    Log.LogEvent($"An Exception occurred while trying to auth against Passly:\n\n{e.Message}", System.Diagnostics.EventLogEntryType.Error, 0);
                Log.Exception(e);
                return new AuthenticationResult() { Response = AuthenticationResponse.Reject };
            }
            catch (Exception e)
            {
                Log.LogEvent($"An Exception occurred while trying to auth against Passly:\n\n{e.Message}", System.Diagnostics.EventLogEntryType.Error, 0);
                Log.Exception(e);
                return new AuthenticationResult() { Response = AuthenticationResponse.Reject };
            }
        }

        /// <summary>
        /// Reverses PAP hiding. For each block the key stream is MD5(secret + previous), where
        /// previous is the request authenticator for the first block and the preceding ciphertext
        /// block afterwards. The loop steps in whole 16-byte blocks, and the result is cut at
        /// trailing zero bytes rather than at the first zero.
        /// </summary>
        private static string DecodePapPassword(byte[] encryptedPass, byte[] sharedSecret, byte[] authenticator)
        {
            if (encryptedPass == null || encryptedPass.Length < 16) throw new ArgumentException();

            List<byte> plainTextInput = new List<byte>();
            byte[] cipherBlock = new byte[16];
            MD5 md5 = MD5.Create();

            for (int i = 0; i < encryptedPass.Length; i += 16)
            {
                plainTextInput.Clear();
                plainTextInput.AddRange(sharedSecret);
                // cipherBlock still holds the previous block's ciphertext at this point, because
                // it is refreshed only after the hash is computed.
                plainTextInput.AddRange(i == 0 ? authenticator : cipherBlock);

                byte[] hash = md5.ComputeHash(plainTextInput.ToArray());

                // The ciphertext block is saved before the XOR below overwrites it in place, since
                // the next block's hash needs the ciphertext and not the plaintext.
                Array.Copy(encryptedPass, i, cipherBlock, 0, 16);
                for (int n = 0; n < 16; n++)
                    encryptedPass[i + n] = (byte)(hash[n] ^ encryptedPass[i + n]);
            }
            md5.Dispose();

            var length = encryptedPass.Length;
            // Strips the null padding from the end: for "abc" padded to 16 bytes, the length drops
            // from 16 to 3. An all-zero result gives an empty string, which Challenge rejects.
            while (length > 0 && encryptedPass[length - 1] == 0)
                length--;

            byte[] passwordBytes = new byte[length];

            Array.Copy(encryptedPass, 0, passwordBytes, 0, length);

            // Encoding.ASCII turns any byte above 127 into '?'.
            return Encoding.ASCII.GetString(passwordBytes);
        }

        /// <summary>
        /// Pads the input with zeros to the next 16-byte boundary, decrypts it block by block
        /// through PAPDecryptBlock, and cuts the result at the first zero byte. A zero first byte
        /// yields null.
        /// </summary>
        private static string ExtractPasswordField(byte[] passcode, ref byte[] sharedSecret, byte[] rqAuthenticator)
        {
            int originalLength = passcode.Length;
            int paddedLength = originalLength;

            if (originalLength%16 != 0)
            {
                // Example: 20 bytes leaves a remainder of 4, so 12 bytes are added, giving a
                // padded length of 32, or two blocks.
                paddedLength += 16 - (originalLength%16);
            }

            byte[] paddedPasscode = new byte[paddedLength];
            byte[] decryptedPasscode = new byte[paddedLength];

            Buffer.BlockCopy(passcode, 0, paddedPasscode, 0, originalLength);

            int totalblocks = paddedLength/16;
            byte[] storageBlock = new byte[16];
            byte[] activeCrypto = new byte[16];

            // storageBlock starts as the request authenticator. After each block it is replaced by
            // that block's output from PAPDecryptBlock.
            Buffer.BlockCopy(rqAuthenticator, 0, storageBlock, 0, 16);

            for (int i = 0; i < totalblocks; i++)
            {
                Buffer.BlockCopy(paddedPasscode, i * 16, activeCrypto, 0, 16);
                PAPDecryptBlock(sharedSecret, ref storageBlock, ref activeCrypto);
                Buffer.BlockCopy(activeCrypto, 0, storageBlock, 0, 16);
                Buffer.BlockCopy(activeCrypto, 0, decryptedPasscode, i * 16, 16);
            }

            // IndexOf finds the first zero, so anything after an embedded zero byte is dropped.
            int passcodeLength = Array.IndexOf(decryptedPasscode, (byte)0);

            if (passcodeLength != 0)
            {
                // When no zero is found, the password fills every block.
                if (passcodeLength != -1)
                    return Encoding.ASCII.GetString(decryptedPasscode, 0, passcodeLength);
                else
                    return Encoding.ASCII.GetString(decryptedPasscode, 0, decryptedPasscode.Length);
            }

            return null;
        }

        /// <summary>
        /// Decodes the same way as ExtractPasswordField, then blocks on
        /// WebAuthenticator.Authenticate. It returns false on a zero first byte or on any
        /// exception.
        /// </summary>
        [Obsolete]
        public static bool Authenticate(ref byte[] sharedSecret, byte[] rqAuthenticator, string username, byte[] passcode, string requestingIP)
        {
            bool authResult = false;

            int originalLength = passcode.Length;
            int paddedLength = originalLength;


            if (originalLength % 16 != 0)
            {
                paddedLength += 16 - (originalLength % 16);
            }

            byte[] paddedPasscode = new byte[paddedLength];
            byte[] decryptedPasscode = new byte[paddedLength];

            Buffer.BlockCopy(passcode, 0, paddedPasscode, 0, originalLength);

            int totalblocks = paddedLength / 16;
            byte[] storageBlock = new byte[16];
            byte[] activeCrypto = new byte[16];

            Buffer.BlockCopy(rqAuthenticator, 0, storageBlock, 0, 16);

            for (int i = 0; i < totalblocks; i++)
            {
                Buffer.BlockCopy(paddedPasscode, i * 16, activeCrypto, 0, 16);
                PAPDecryptBlock(sharedSecret, ref storageBlock, ref activeCrypto);
                Buffer.BlockCopy(activeCrypto, 0, storageBlock, 0, 16);
                Buffer.BlockCopy(activeCrypto, 0, decryptedPasscode, i * 16, 16);
            }

            int index = Array.IndexOf(decryptedPasscode, (byte)'\0');
            string password = "";

            if (index != 0)
            {
                if (index != -1)
                    password = Encoding.ASCII.GetString(decryptedPasscode, 0, index);
                else
                    password = Encoding.ASCII.GetString(decryptedPasscode, 0, decryptedPasscode.Length);
            }
            else
            {
                // A zero first byte after decryption is logged as a likely shared-secret mismatch,
                // and the call ends with false before any remote request is made.
                Log.LogEvent("While trying to decrypt the passcode, the shared secret seems invalid.", System.Diagnostics.EventLogEntryType.Error, 0);
                return false;
            }
            try
            {
                // .Result blocks this thread until the task finishes and wraps task faults in
                // AggregateException, which the first catch handles.
                authResult = WebAuthenticator.Authenticate(username, password, requestingIP).Result;
            }
            catch (AggregateException ex)
            {
                if (ex.InnerException != null)
                    Log.LogEvent($"An Exception occurred while trying to auth against Passly:\n\n{ex.InnerException.Message}", System.Diagnostics.EventLogEntryType.Error, 0);
                else
                    Log.LogEvent($"An Exception occurred while trying to auth against Passly:\n\n{ex.Message}", System.Diagnostics.EventLogEntryType.Error, 0);
                Log.Exception(ex);
                authResult = false;
            }
            catch (Exception ex)
            {
                Log.LogEvent($"An Exception occurred while trying to auth against Passly:\n\n{ex.Message}", System.Diagnostics.EventLogEntryType.Error, 0);
                Log.Exception(ex);
                authResult = false;
            }

            return authResult;
        }

        /// <summary>
        /// Computes MD5(sharedSecret + the first 16 bytes of authData) and XORs it into cipherData
        /// in place, so the caller's array holds the decoded block afterwards. With a 16-byte
        /// cipherData both BitArrays are 128 bits long, as BitArray.Xor requires.
        /// </summary>
        private static void PAPDecryptBlock(byte[] sharedSecret, ref byte[] authData, ref byte[] cipherData)
        {
            MD5 md5 = new MD5CryptoServiceProvider();

            byte[] encodeData = new byte[sharedSecret.Length + 16];
            Buffer.BlockCopy(sharedSecret, 0, encodeData, 0, sharedSecret.Length);
            Buffer.BlockCopy(authData, 0, encodeData, sharedSecret.Length, 16);

            byte[] decipher = md5.ComputeHash(encodeData);
            md5.Dispose();
            BitArray cipher = new BitArray(cipherData);
            BitArray bDecipher = cipher.Xor(new BitArray(decipher));
            bDecipher.CopyTo(cipherData, 0);
        }
    }
}
