/*
 * Handles RADIUS Access-Request packets on top of the generic UDP RADIUS server. Each request is
 * checked for a user name, a single password type and a valid name length, deduplicated per client
 * and user, parsed into an account name, optionally verified by its Message-Authenticator, and
 * then passed to the PAP authenticator. Accept, reject and challenge results become replies by
 * rewriting the request buffer in place, signing it with an HMAC-MD5 Message-Authenticator and
 * sending it. Challenge state lives in the process-wide memory cache under a random key that the
 * client echoes back in the State attribute.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Runtime.Caching;
using System.Threading.Tasks;
using System.Text.RegularExpressions;

namespace Pridavex.AuthAnvilOnDemand.AARadius
{
    public class RadiusAuthServer : RadiusServer
    {
        private readonly string homeRealm;

        /// <summary>
        /// Both constructors pass a buffer count of 25 to the base; this one binds by port only,
        /// the other also takes the address to bind and logs it.
        /// </summary>
        public RadiusAuthServer(int port)
            : base(port, 25, "Pridavex Radius Server")
        {
            // A missing home realm is logged as an error but construction still completes.
            homeRealm = Settings.GetTenantHomeRealm();
            if (string.IsNullOrWhiteSpace(homeRealm))
            {
                Log.LogEvent("Could not load home realm from GetTenantHomeRealm. ", EventLogEntryType.Error, 0);
            }
            Log.LogEvent("Radius On Start - home realm: " + homeRealm, EventLogEntryType.Information, 9);
        }

        public RadiusAuthServer(IPAddress ip, int port)
            : base(ip, port, 25, "Pridavex Radius Server")
        {
            homeRealm = Settings.GetTenantHomeRealm();
            if (string.IsNullOrWhiteSpace(homeRealm))
            {
                Log.LogEvent("Could not load home realm from GetTenantHomeRealm. ", EventLogEntryType.Error, 0);
            }
            Log.LogEvent("Radius On Start -- home realm: " + homeRealm, EventLogEntryType.Information, 9);
            Log.LogEvent("Radius On Start -- ip: " + ip.ToString(), EventLogEntryType.Information, 9);
        }

        public void Start()
        {
            // Runs the same start path a service start would, with no arguments, so the server can
            // be started by a direct call.
            OnStart(new string[0]);
        }

        /// <summary>
        /// Process-wide MemoryCache.Default, shared with any other user of the default cache; keys
        /// are State values issued by Challenge, values are the authenticator's state, read back as
        /// string.
        /// </summary>
        private static readonly ObjectCache ChallengeCache = MemoryCache.Default;

        protected override void ProcessRadiusPacketBuffer(RadiusPacketBuffer buffer)
        {
            // Blocks the thread-pool worker until authentication finishes because this override is
            // synchronous; failures arrive wrapped in AggregateException and are logged by the
            // base class's catch.
            ProcessPapRequest(buffer).Wait();
        }

        private async Task ProcessPapRequest(RadiusPacketBuffer buffer)
        {
            Log.LogEvent("RadiusAuthServer->ProcessRadiusPacketBuffer Begin", EventLogEntryType.Information, 9);
            if (Log.IsDebug)
            {
                Log.LogEvent("Received packet: " + buffer.ToString(), EventLogEntryType.Information, 9);
            }

            // Anything other than Access-Request is dropped with no reply and its buffer released.
            if (buffer.CodeType != RadiusCodeType.AccessRequest)
            {
                Log.LogEvent("A non-authentication packet was detected.", EventLogEntryType.Warning, 0);
                ReleasePacketBuffer(buffer);
                return;
            }

            #region Proxy specified - start

            byte[] proxyValueBytes = null;
            // One Proxy-State value is captured and echoed back unchanged in every reply built by
            // SendRADIUSResponse.
            if (buffer.Attributes.CountType(RadiusAttributeType.ProxyState) != 0)
            {
                RadiusAttribute proxyAttribute = buffer.Attributes.Find(RadiusAttributeType.ProxyState);
                proxyValueBytes = proxyAttribute.StringValue;
                Log.LogEvent("Proxy-State Value as BYTES: " + HexEncoder.ToString(proxyValueBytes), EventLogEntryType.Information, 5);
            }
            // Fetched before the checks so even early rejects can be signed; the base class has
            // already dropped senders without a configured secret.
            var sharedSecret = GetSharedSecret(buffer.GetClient());
            #endregion

            #region Invalid Request Checks
            //-------------------------------
            //Invalid Request Checks
            //-------------------------------
            //Does the access-request contain a username?
            if (buffer.Attributes.CountType(RadiusAttributeType.UserName) == 0)
            {
                Log.LogEvent("Access-Request must specify User-Name in this implementation.", EventLogEntryType.Warning, 1);
                SendRADIUSResponse(sharedSecret, buffer, RadiusCodeType.AccessReject, "Access-Request must specify User-Name in this implementation.", proxyValueBytes);
                return;
            }

            //Does the access-request contain both a userpassword and a chappassword?
            if ((buffer.Attributes.CountType(RadiusAttributeType.UserPassword) > 0) && (buffer.Attributes.CountType(RadiusAttributeType.CHAPPassword) > 0))
            {
                Log.LogEvent("Access-Request cannot contain both User-Password and CHAP-Password.", EventLogEntryType.Warning, 1);
                SendRADIUSResponse(sharedSecret, buffer, RadiusCodeType.AccessReject, "Access-Request cannot contain both User-Password and CHAP-Password.", proxyValueBytes);
                return;
            }

            //Does the username fit the criteria? (fits within AAM Username specs)
            RadiusAttribute raUsername = buffer.Attributes.Find(RadiusAttributeType.UserName);
            // This length rule applies to the raw attribute text; the stricter format rule applies
            // later to the parsed name.
            int userNameLength = raUsername.TextValue.Length;
            if ((userNameLength < 1) || (userNameLength > 256))
            {
                Log.LogEvent("Length of Username is invalid.", EventLogEntryType.Warning, 1);
                SendRADIUSResponse(sharedSecret, buffer, RadiusCodeType.AccessReject, "Length of Username is invalid.", proxyValueBytes);
                return;
            }
            #endregion

            #region Main Code
            //-------------------------------------
            // MAIN - process the packet
            //-------------------------------------
            string clientIpAddress = ((IPEndPoint)buffer.RemoteEndPoint).Address.ToString();

            Log.LogEvent("Received RADIUS request from '" + clientIpAddress + "' on behalf of '" + raUsername.TextValue + "'." , EventLogEntryType.Information, 0);

            //-------------------------------------
            // Cache check code - checking for a packet we already serviced.
            //-------------------------------------
            var cache = new CacheHelper();
            // Key is client address plus raw name, e.g. 10.0.0.5.user1; a hit is discarded with no
            // reply, and the entry is stored before the remaining checks run.
            var cacheKey = clientIpAddress + "." + raUsername.TextValue;
            var cacheUser = raUsername.TextValue;
            if (cache.UserRecordIsCached(cacheKey))
            {
                //exit. 
                Log.LogEvent("User found in cache. Silently discarding request for " + cacheUser, EventLogEntryType.Information, 9);
                ReleasePacketBuffer(buffer);
                return;
            }
            Log.LogEvent("User added to cache: " + cacheUser, EventLogEntryType.Information, 9);
            cache.AddToUserCache(cacheKey, cacheUser);

            //-------------------------------------
            // Extract username logic - parse and advanced parsing capability (1.4.2)
            //-------------------------------------
            string userName = string.Empty;
            // Advanced mode applies configured regex patterns; otherwise the name is split on a
            // configured character and one piece is taken.
            if (Settings.UseAdvancedParser())
            {
                Log.LogEvent("Attempting to extract username for " + raUsername.TextValue + " with advanced parser.", EventLogEntryType.Information, 9);
                userName = ExtractUsername(raUsername, Settings.GetAdvancedParserPatterns());
            }
            else
            {
                Log.LogEvent("Attempting to extract username for " + raUsername.TextValue + " with standard parser.", EventLogEntryType.Information, 9);
                userName = ExtractUsername(raUsername, Settings.GetParseCharSetting(), Settings.GetParseElementSetting());
            }
            Log.LogEvent("Parsed username we will be authenticating is '" + userName + "'.", EventLogEntryType.Information, 9);

            //-------------------------------------
            // More Packet Checks.
            //-------------------------------------
            Regex regEx = new Regex("^[-A-Za-z0-9'.@_ ]{1,256}$");
            if (!regEx.IsMatch(userName))
            {
                Log.LogEvent("Format of username in RADIUS packet is invalid!", EventLogEntryType.Warning, 1);
                SendRADIUSResponse(sharedSecret, buffer, RadiusCodeType.AccessReject, "Format of username in RADIUS packet is invalid!", proxyValueBytes);
                return;
            }

            var client = buffer.GetClient();
            var clientFeatures = Settings.GetClientFeatures(client);

            // Checked only for clients whose configured features require it; a failed check drops
            // the packet silently instead of rejecting it.
            if (clientFeatures.HasFlag(ClientFeatures.RequireMessageAuthenticator))
            {
                if (!ValidateMessageAuthenticator(buffer))
                {
                    Log.LogEvent($"Could not validate MessageAuthenticator for packet from client {client}", EventLogEntryType.Warning, 1);
                    ReleasePacketBuffer(buffer);
                    return;
                }
            }

            // The earlier check lets a CHAP-only request reach this point; it is rejected here
            // because User-Password is required.
            if (buffer.Attributes.CountType(RadiusAttributeType.UserPassword) == 0)
            {
                Log.LogEvent("Access-Request must specify User-Password.", EventLogEntryType.Warning, 0);
                SendRADIUSResponse(sharedSecret, buffer, RadiusCodeType.AccessReject, "Access-Request must specify User-Password in this implementation.", proxyValueBytes);
                return;
            }

            // Non-null only when the request echoes a State key issued by Challenge that is still
            // cached; a first attempt passes null.
            var state = TryFindState(buffer);

            RadiusAttribute raPassword = buffer.Attributes.Find(RadiusAttributeType.UserPassword);

            // The raw User-Password bytes travel with the shared secret and request authenticator,
            // the inputs RADIUS uses to hide PAP passwords.
            var challengeResult = await PAPAuthenticator.Challenge(userName, raPassword.StringValue, state, clientIpAddress, sharedSecret, buffer.Authenticator);

            switch (challengeResult.Response)
            {
                    case AuthenticationResponse.Accept:
                        Accept(buffer, proxyValueBytes, sharedSecret, userName);
                        break;

                    case AuthenticationResponse.Reject:
                        Reject(buffer, proxyValueBytes, sharedSecret, userName);
                        break;

                    case AuthenticationResponse.Challenge:
                        Challenge(buffer, proxyValueBytes, sharedSecret, challengeResult);
                        break;
            }
            #endregion
        }

        /// <summary>
        /// Recomputes HMAC-MD5, keyed with the client's secret, over the whole packet with the
        /// Message-Authenticator value zeroed, and compares it with the received value; an absent
        /// attribute or one not 16 bytes long fails at once.
        /// </summary>
        private bool ValidateMessageAuthenticator(RadiusPacketBuffer buffer)
        {
            var messageAttribute = buffer.Attributes.FirstOrDefault(x => x.AttributeType == RadiusAttributeType.MessageAuthenticator);
            if (messageAttribute == null)
            {
                Log.LogEvent("Feature RequireMessageAuthenticator is enabled but attribute is missing", EventLogEntryType.Information, 1);
                return false;
            }

            if (messageAttribute.DataLength != 16)
            {
                Log.LogEvent($"Message authenticator attribute has unexpected length {messageAttribute.DataLength}", EventLogEntryType.Warning, 1);
                return false;
            }

            // save current message authenticator value
            var messageAttributeValueBackup = new byte[18];
            // Serialized form is type byte, length byte and 16 value bytes, hence the 18-byte
            // array and Skip(2) below; this copy keeps the received value after the live attribute
            // is zeroed.
            messageAttribute.Serialize(ref messageAttributeValueBackup, 0);

            // recalculate message authenticator for entire message, only replacing current value with default of 16 zero bytes
            messageAttribute.StringValue = new byte[16];
                    
            var sharedSecret = GetSharedSecret(buffer.GetClient());
            // The replacer maps each Message-Authenticator to the zeroed one, so the hash input
            // matches what the sender hashed.
            var expectedAuthenticator = Crypto.CryptoUtils.CalculateHmacMd5(
                buffer.SerializeToBytes(MessageAuthenticatorUtils.ReplaceMessageAuthenticatorWithEmpty), sharedSecret);

            // compare received vs expected message authenticator value
            return messageAttributeValueBackup.Skip(2).SequenceEqual(expectedAuthenticator);
        }

        /// <summary>
        /// Maps a follow-up request's State text back to the state saved by Challenge; null when
        /// there is no State attribute or the key is unknown or expired.
        /// </summary>
        private string TryFindState(RadiusPacketBuffer buffer)
        {
            var challengeAttribute = buffer.Attributes.Find(RadiusAttributeType.State);
            if (challengeAttribute == null)
            {
                return null;
            }

            return ChallengeCache.Get(challengeAttribute.TextValue) as string;
        }

        private void Challenge(RadiusPacketBuffer buffer, byte[] proxyValueBytes, byte[] sharedSecret, AuthenticationResult authResult)
        {
            Log.LogEvent($"Challenge requested for '{authResult.UserName}'", EventLogEntryType.Information, 0);

            var challenge = Guid.NewGuid().ToString("N");
            // Absolute five-minute expiry; after that the echoed key makes TryFindState return
            // null.
            ChallengeCache.Set(challenge, authResult.State, DateTimeOffset.UtcNow.AddMinutes(5));

            // The authenticator's message becomes the Reply-Message, with a fixed OTP prompt when
            // it is null.
            SendRADIUSResponse(sharedSecret, buffer, RadiusCodeType.AccessChallenge, authResult.Content ?? "OTP is required", proxyValueBytes,
                new RadiusAttribute(RadiusAttributeType.State, challenge));
        }

        private void Reject(RadiusPacketBuffer buffer, byte[] proxyValueBytes, byte[] sharedSecret, string userName)
        {
            Log.LogEvent("Invalid Username/Password for user '" + userName + "'", EventLogEntryType.Warning, 0);
            SendRADIUSResponse(sharedSecret, buffer, RadiusCodeType.AccessReject, "Invalid Username/Password.", proxyValueBytes);
        }

        private void Accept(RadiusPacketBuffer buffer, byte[] proxyValueBytes, byte[] sharedSecret, string userName)
        {
            Log.LogEvent("Responding with a PAP AccessAccept for user '" + userName + "'", EventLogEntryType.Information, 0);
            // The empty message means the accept carries no Reply-Message attribute.
            SendRADIUSResponse(sharedSecret, buffer, RadiusCodeType.AccessAccept, "", proxyValueBytes);
        }

        public static string ExtractUsername(RadiusAttribute raUsername, char cVal, int iElementVal)
        {
            string[] arrUser = raUsername.TextValue.Split(cVal);

            string parsedUserName = null;
            if (iElementVal < 1)
            {
                iElementVal = 1;
            }
            if (arrUser.Length > iElementVal - 1)
            {
                parsedUserName = arrUser[iElementVal - 1];
            }
            else
            {
                parsedUserName = raUsername.TextValue;
            }

            return parsedUserName;
        }


        /// <summary>
        /// Tries each pattern case-insensitively in order and returns the named group username from
        /// the first match, e.g. ^(?&lt;username&gt;[^@]+)@ turns user1@realm into user1. No match,
        /// an empty or missing group, or an exception from a bad pattern falls back to the raw
        /// text.
        /// </summary>
        public static string ExtractUsername(RadiusAttribute raUsername, string[] regExPatterns)
        {
            string outputUsername = null;
            string inputUserName = raUsername.TextValue;

            if (string.IsNullOrWhiteSpace(inputUserName))
            {
                outputUsername = inputUserName;
            }
            else
            {

                try
                {
                    foreach (var s in regExPatterns)
                    {
                        Regex re = new Regex(s, RegexOptions.IgnoreCase);
                        Match ma = re.Match(inputUserName);
                        if (ma.Success)
                        {
                            outputUsername = ma.Groups["username"].Value;
                            break;
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.LogEvent($"Exception when parsing username: {ex.Message}", EventLogEntryType.Error, 1);
                }
                finally
                {
                    // Runs after a break or a caught exception alike, so a null or empty result is
                    // replaced by the input.
                    if (string.IsNullOrEmpty(outputUsername))
                    {
                        outputUsername = inputUserName;
                    }
                }
            }
            return outputUsername;
        }

        /// <summary>
        /// Reuses the request buffer as the reply: its attributes are discarded, the code is
        /// replaced, and Reply-Message, Proxy-State and extra attributes are added before signing
        /// and sending. The buffer is handed to AsyncBeginSend, not released here.
        /// </summary>
        private void SendRADIUSResponse(byte[] sharedSecret, RadiusPacketBuffer buffer, RadiusCodeType codeType, string message, byte[] proxyValue, params RadiusAttribute[] additionalAttributes)
        {
            //Build the response Buffer here
            buffer.Attributes.Clear();
            buffer.CodeType = codeType;
            // message must not be null; an empty string skips Reply-Message.
            if (message.Length > 0)
            {
                buffer.Attributes.Add(new RadiusAttribute(RadiusAttributeType.ReplyMessage, message));
                Log.LogEvent("Returning response and attaching ReplyMessage: " + message, EventLogEntryType.Information, 5);
            }
            if (proxyValue != null && proxyValue.Length > 0)
            {
                buffer.Attributes.Add(new RadiusAttribute(RadiusAttributeType.ProxyState, proxyValue));
                Log.LogEvent("Returning response and attaching Proxy-State value: " + HexEncoder.ToString(proxyValue), EventLogEntryType.Information, 5);
            }

            if (additionalAttributes != null)
            {
                foreach (var a in additionalAttributes)
                {
                    buffer.Attributes.Add(a);
                }
            }

            // Must sit at index 0 because the HMAC is written into Attributes.First().
            PrependMessageAuthenticatorToResponse(buffer);
            
            buffer.SerializeAttributes();

            // The HMAC is stored after the attributes are laid out with zeros and before the final
            // Serialize, so the sent bytes carry it.
            CalculateAndUpdateValueForMessageAuthenticator(buffer, sharedSecret);
            
            buffer.Serialize(ref sharedSecret);

            AsyncBeginSend(buffer);
        }

        private static void PrependMessageAuthenticatorToResponse(RadiusPacketBuffer buffer)
        {
            buffer.Attributes.Insert(0, MessageAuthenticatorUtils.EmptyMessageAuthenticator);
        }

        /// <summary>
        /// Hashes the serialized reply with its Message-Authenticator zeroed and writes the 16-byte
        /// result over the placeholder.
        /// </summary>
        private static void CalculateAndUpdateValueForMessageAuthenticator(RadiusPacketBuffer buffer, byte[] sharedSecret)
        {
            var messageAuthenticator = Crypto.CryptoUtils.CalculateHmacMd5(
                buffer.SerializeToBytes(MessageAuthenticatorUtils.ReplaceMessageAuthenticatorWithEmpty), sharedSecret
            );

            buffer.Attributes.First().StringValue = messageAuthenticator;
        }
    }
}
