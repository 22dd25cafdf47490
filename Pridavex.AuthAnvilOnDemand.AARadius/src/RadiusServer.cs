/*
 * Base UDP service that turns datagrams into RADIUS packets, admits only senders listed in a
 * static client-to-secret table, and dispatches parsed packets to a subclass on a thread-pool
 * thread. The table is filled from configuration by decrypting each client's DPAPI-protected
 * secret; OnStart clears and reloads it after a configuration update, and ReloadRadiusClients can
 * replace it later. Each path either releases the packet buffer or hands it to AsyncBeginSend.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using Newtonsoft.Json;
using System.Text;
using System.Threading;
using Pridavex.AuthAnvilOnDemand.AARadius.ConfigurationUpdater;

namespace Pridavex.AuthAnvilOnDemand.AARadius
{
    public abstract class RadiusServer : UDPServerService
    {
        /// <summary>
        /// Client key, as returned by GetClient, to plaintext shared secret; static, so all
        /// instances and the static reload share one table that worker threads read during reloads.
        /// </summary>
        private static ConcurrentDictionary<string, string /* secret */> radiusClients = new ConcurrentDictionary<string, string>();

        public RadiusServer(int port, int bufferCount, string serviceName)
            : base(port, bufferCount, serviceName)
        {
        }

        public RadiusServer(IPAddress ip, int port, int bufferCount, string serviceName)
            : base(ip, port, bufferCount, serviceName)
        {
        }

        protected override void OnStart(string[] args)
        {
            // Configuration is updated before clients are read; a failure is only logged and
            // startup continues.
            if (!ConfigFileUpdater.UpdateAndSetUpdateSchedule())
            {
                Log.LogEvent("Radius OnStart() Unable to process initial update", EventLogEntryType.Information, 2);
            }

            // OnStart might be called after config update, so we must reload client collection
            radiusClients.Clear();
            LoadRadiusClients();

            base.OnStart(args);
        }

        /// <summary>
        /// Builds a fresh map: each value is base64 text of a DPAPI blob, decrypted with the
        /// machine store and a fixed ASCII entropy, and entries with an empty value or empty
        /// plaintext are left out. Invalid base64 throws out of the loop, so the caller gets no map
        /// from that call.
        /// </summary>
        private static IDictionary<string, string> DecryptClients()
        {
            IDictionary<string, string> radiusClients = new Dictionary<string, string>();

            foreach (var client in Settings.GetRADIUSClients())
            {
                string encrypted = client.Value; //value contains DPAPI encrypted base64 blob

                string plaintext = null;

                if (encrypted.Length > 0)
                {
                    byte[] data = Convert.FromBase64String(encrypted);
                    DPAPIClass dp = new DPAPIClass(DPAPIClass.Store.USE_MACHINE_STORE);
                    byte[] decryptMe = dp.Decrypt(data, Encoding.ASCII.GetBytes("ICE"));
                    plaintext = Encoding.ASCII.GetString(decryptMe);
                }

                if (!string.IsNullOrEmpty(plaintext))
                {
                    radiusClients[client.Key] = plaintext;
                }
            }

            return radiusClients;
        }

        /// <summary>
        /// Reads and decrypts the configured radius clients, hands them to the running server and logs
        /// where requests are accepted from.
        /// </summary>
        public static void ReloadRadiusClients()
        {
            Log.LogEvent("ReloadRadiusClients()", EventLogEntryType.Information);

            try
            {
                IDictionary<string, string> radiusClients = DecryptClients();
                // Swaps in a new dictionary rather than editing the old one, so readers see the
                // old or new set whole; on an exception the previous table stays.
                RadiusServer.radiusClients = new ConcurrentDictionary<string, string>(radiusClients);

                Log.LogEvent("Reloaded Radius clients. listening for client requests at: " + JsonConvert.SerializeObject(radiusClients.Keys), EventLogEntryType.Information, 1);
            }
            catch (Exception ex)
            {
                Log.LogEvent("An Exception occurred while trying to read the radius clients: " + ex.Message, EventLogEntryType.Error);
                Log.Exception(ex);
            }
        }

        protected void LoadRadiusClients()
        {
            Log.LogEvent($"ServicePointManager.SecurityProtocol: {ServicePointManager.SecurityProtocol}", EventLogEntryType.Information);

            try
            {
                IDictionary<string, string> radiusClients = DecryptClients();

                // Merges into the current table; nothing is removed here.
                foreach (var client in radiusClients)
                {
                    RadiusServer.radiusClients[client.Key] = client.Value;
                }

                Log.LogEvent("Starting Pridavex Radius, listening for client requests at: " + JsonConvert.SerializeObject(radiusClients.Keys), EventLogEntryType.Information, 1);
            }
            catch (Exception ex)
            {
                Log.LogEvent("An Exception occurred while trying to read the radius clients:\n\n" + ex.Message, EventLogEntryType.Error);
                Log.Exception(ex);
            }
        }

        /// <summary>
        /// Secret as ASCII bytes, so non-ASCII characters become '?'; an unknown client gets an
        /// empty array, never null.
        /// </summary>
        protected byte[] GetSharedSecret(string client)
        {
            if (radiusClients.TryGetValue(client, out string sharedSecret))
            {
                return Encoding.ASCII.GetBytes(sharedSecret);
            }
            else
            {
                return Array.Empty<byte>();
            }
        }

        protected override void PacketReceived(UDPPacketBuffer buffer)
        {
            // Moves processing off the receive callback; the subclass may block this worker until
            // authentication completes.
            ThreadPool.QueueUserWorkItem(ProcessPacketBuffer, buffer);
        }

        private void ProcessPacketBuffer(object context)
        {
            try
            {
                // Catches everything because an unhandled exception on a thread-pool thread would
                // end the process.
                ProcessPacketBufferUnsafe(context);
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
        }

        private void ProcessPacketBufferUnsafe(object context)
        {
            var buffer = (UDPPacketBuffer)context;
            RadiusPacketBuffer rpBuffer = new RadiusPacketBuffer
            {
                Data = buffer.Data,
                DataLength = buffer.DataLength,
                LinkedObject = buffer.LinkedObject,
                RemoteEndPoint = buffer.RemoteEndPoint
            };

            string client = rpBuffer.GetClient();

            //--- Is this a known radius client?
            if (!radiusClients.ContainsKey(client))
            {
                EventLog.WriteEntry(ServiceName, "Unknown RADIUS client. (" + client + ")", EventLogEntryType.Warning);
                Log.LogEvent("RadiusServer->ProcessPacketBuffer Unknown RADIUS client. (" + client + ")", EventLogEntryType.Information, 9);
                ReleasePacketBuffer(rpBuffer);
                return;
            }

            // Malformed header fields are dropped without reply; only a bad attribute length gets
            // an Access-Reject.
            switch (rpBuffer.Parse())
            {
                case RadiusPacketBuffer.ParseError.InvalidPacketLength:
                    EventLog.WriteEntry(ServiceName, "An invalid packet length was detected.", EventLogEntryType.Warning);
                    ReleasePacketBuffer(rpBuffer);
                    break;

                case RadiusPacketBuffer.ParseError.InvalidCodeField:
                    EventLog.WriteEntry(ServiceName, "An invalid code field was detected.", EventLogEntryType.Warning);
                    ReleasePacketBuffer(rpBuffer);
                    break;

                case RadiusPacketBuffer.ParseError.InvalidLengthField:
                    EventLog.WriteEntry(ServiceName, "An invalid length field was detected.", EventLogEntryType.Warning);
                    ReleasePacketBuffer(rpBuffer);
                    break;

                case RadiusPacketBuffer.ParseError.InvalidAttributeLengthField:
                    EventLog.WriteEntry(ServiceName, "An invalid attribute length field was detected.", EventLogEntryType.Warning);
                    // Rewrites the request as the reply; unlike SendRADIUSResponse, no
                    // Message-Authenticator or Proxy-State is added.
                    rpBuffer.Attributes.Clear();
                    rpBuffer.CodeType = RadiusCodeType.AccessReject;
                    rpBuffer.Attributes.Add(new RadiusAttribute(RadiusAttributeType.ReplyMessage, "An invalid attribute length field was detected."));
                    byte[] sharedSecret = GetSharedSecret(rpBuffer.GetClient());
                    rpBuffer.Serialize(ref sharedSecret);
                    AsyncBeginSend(rpBuffer);
                    break;

                // Covers a successful parse and any parse result not listed above.
                default:
                    ProcessRadiusPacketBuffer(rpBuffer);
                    break;
            }
        }

        protected override void PacketSent(UDPPacketBuffer buffer, int bytesSent)
        {
            // A short send is only logged; the buffer is released either way.
            if (bytesSent != buffer.DataLength)
            {
                Log.LogEvent("Packet was not completely sent.", EventLogEntryType.Warning);
            }

            ReleasePacketBuffer(buffer);
        }

        protected abstract void ProcessRadiusPacketBuffer(RadiusPacketBuffer buffer);
    }
}
