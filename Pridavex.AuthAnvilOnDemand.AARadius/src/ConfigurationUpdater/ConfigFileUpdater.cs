using System;
using System.Diagnostics;
using System.Net.Http;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using System.Net;
using Newtonsoft.Json;
using Pridavex.AuthAnvilOnDemand.AARadius.Crypto;
using System.Collections.Generic;
using System.Linq;


namespace Pridavex.AuthAnvilOnDemand.AARadius.ConfigurationUpdater
{
    /// <summary>
    /// Handles updates to the local configuration file.
    /// </summary>
    internal class ConfigFileUpdater
    {
        private static System.Timers.Timer aTimer;

        /// <summary>
        /// The update and set update schedule. This will use the values set during the service initlaization to connect to the server and retrieve the configuration file (and create a schedule to keep the configuration file up to date). The update interval (in minutes) value is in the configuration file.
        /// </summary>
        /// <returns>
        /// true if the update schedule was started, otherwise false.
        /// </returns>
        public static bool UpdateAndSetUpdateSchedule()
        {   
            bool result = false;

            try
            {
                // Check to make sure another service has not recently updated the configuration file
                VerifyLastUpdateDate();
                // Get the configuration changes
                GetConfigChanges(false).Wait();
                // This is a background thread, so it does not keep the process alive when the
                // service stops.
                Thread t = new Thread(RunTimer);
                t.SetApartmentState(ApartmentState.STA);
                t.IsBackground = true;
                t.Start();
                result = true;
            }
            catch (Exception err)
            {
                Log.LogEvent(
                    "UpdateAndSetUpdateSchedule() Unable to start update timer. " + err.Message,
                    EventLogEntryType.Information,
                    2);
                Log.Exception(err);
            }

            return result;

        }

        /// <summary>
        /// The run timer.
        /// </summary>
        private static void RunTimer()
        {
            // Once the first update is done, set up auto updating 
            aTimer = new System.Timers.Timer(10000);
            // Hook up the Elapsed event for the timer. 
            aTimer.Elapsed += OnTimedEvent;
            // Update the configuration file by set number of minutes. If this is invalid, default is checked in.
            int iInterval = Settings.GetUpdateInterval();
            // The interval setting is in minutes and the timer needs milliseconds. For example, 15
            // minutes gives 900000 ms. The 10000 ms passed to the constructor is replaced before
            // the timer is enabled.
            aTimer.Interval = 60000 * iInterval;
            aTimer.Enabled = true;
            Log.LogEvent(
                "RunTimer() Timer is enabled. Update interval set for " + iInterval + " Minutes",
                EventLogEntryType.Information,
                2);

            //// Keep the timer alive until we end the process.
            GC.KeepAlive(aTimer);
        }

        /// <summary>
        /// The on timed event. This is the event we will execute on each timer interval.
        /// </summary>
        /// <param name="source">
        /// The source.
        /// </param>
        /// <param name="e">
        /// The e.
        /// </param>
        private static void OnTimedEvent(object source, ElapsedEventArgs e)
        {
            // System.Timers.Timer swallows exceptions thrown from Elapsed, so a failed scheduled
            // update is silent here and the next tick retries.
            GetConfigChanges(true).Wait();
        }

        /// <summary>
        /// Gets configuration changes from the server. Updates the local configuration file with changes made.
        /// </summary>
        /// <param name="wasScheduled">
        /// true if this was a scheduled update, otherwise false.
        /// </param>
        private static async Task GetConfigChanges(bool wasScheduled)
        {
            var homeRealm = string.Empty;
            // Get the HomeRealm from server.conf because it can be set by a new application server registration.
            homeRealm = Settings.GetTenantHomeRealm();
            // The order matters: the stored secret must be decrypted to get a token, and the token
            // is needed to fetch the config.
            var decryptedSSS = DecryptServerSharedSecret();
            string token = await GetToken(decryptedSSS, Settings.GetClientID(), homeRealm);
            var radiusComboConfig = await GetConfigUpdateFromServer(token, homeRealm);
            if (radiusComboConfig != null)
            {
                if (!UpdateConfigAsRequired(radiusComboConfig, wasScheduled))
                {
                    Log.LogEvent("No Radius clients found in downloaded client list.", EventLogEntryType.Error, 2);
                }
                else
                {
                    // The last-update time is recorded only when the client list was stored.
                    Settings.SetLastUpdateTime(DateTime.Now);
                }
            }
            else
            {
                Log.LogEvent("Failed to obtain Radius configuration from server.", EventLogEntryType.Error, 2);
            }
        }

        /// <summary>
        /// Updates the configuration file as required.
        /// </summary>
        /// <param name="radiusComboConfig"></param>
        /// <param name="wasScheduled">
        /// true if this was a scheduled update, otherwise false.
        /// </param>
        /// <returns>
        /// true if an update was required, otherwise false.
        /// </returns>
        private static bool UpdateConfigAsRequired(RadiusComboConfigObject radiusComboConfig, bool wasScheduled)
        {
            var clientsUpdated = false;
            try
            {
                // Features are written only after clients and secrets succeed. A failure anywhere
                // is logged and returns false.
                UpdatePortConfig(radiusComboConfig);
                if (!UpdateClientsAndSecrets(radiusComboConfig))
                {
                    return false;
                }
                UpdateClientsFeatures(radiusComboConfig);
                
                // The startup call passes false, so clients are reloaded only on scheduled runs.
                if (wasScheduled)
                {
                    RadiusServer.ReloadRadiusClients();
                }
                clientsUpdated = true;
            }
            catch (Exception e)
            {
                Log.LogEvent("Failed to update Radius configuration." + e.Message, EventLogEntryType.Error, 2);
            }

            return clientsUpdated;
        }

        private static void UpdateClientsFeatures(RadiusComboConfigObject radiusComboConfig)
        {
            // ToDictionary throws on a duplicate ip. That failure is caught in
            // UpdateConfigAsRequired, which then returns false.
            var clientsFeatures = radiusComboConfig.ClientConfig.Clients.ToDictionary(
                x => x.ip, x => x.features);

            Settings.SetClientsFeatures(clientsFeatures);
        }

        private static bool UpdateClientsAndSecrets(RadiusComboConfigObject radiusComboConfig)
        {
            var clientsCollection = GetDictionaryFromStringClientList(radiusComboConfig.ClientConfig.Clients);
            // If the configFileData is null, output an error.
            if (clientsCollection == null)
            {
                Log.LogEvent("No Radius clients found in downloaded client list.", EventLogEntryType.Error, 2);
                return false;
            }

            var clientsCollectionWithEncryptedSecrets = new Dictionary<string, string>();
            foreach (var client in clientsCollection.Keys)
            {
                var encryptedSecret = EncryptClientSecret(client, clientsCollection[client]);

                clientsCollectionWithEncryptedSecrets[client] = encryptedSecret;
            }

            Settings.SetRADIUSClients(clientsCollectionWithEncryptedSecrets);
            return true;
        }

        private static void UpdatePortConfig(RadiusComboConfigObject radiusComboConfig)
        {
            var port = Settings.GetRadiusAuthPort();
            if (radiusComboConfig.RootConfig.RadiusPort != port.ToString())
            {
                Settings.SetRadiusAuthPort(int.Parse(radiusComboConfig.RootConfig.RadiusPort));
            }
        }

        /// <summary>
        /// Encrypts the client secret.
        /// </summary>
        /// <param name="clientIP">
        /// The client ip address.
        /// </param>
        /// <param name="secret">
        /// The secret.
        /// </param>
        /// <returns>
        /// The encrypted secret.
        /// </returns>
        private static string EncryptClientSecret(string clientIP, string secret)
        {
            // First Make sure clientIP is actually an IP Address

            Regex myIPRegex =
                new Regex(@"^(25[0-5]|2[0-4][0-9]|[01]?[0-9][0-9]?)(\.(25[0-5]|2[0-4][0-9]|[01]?[0-9][0-9]?)){3}$");

            if (!myIPRegex.IsMatch(clientIP))
            {
                Log.LogEvent("Invalid IP address. Aborting.", EventLogEntryType.Error, 2);
                return string.Empty;
            }

            DPAPIClass dp = new DPAPIClass(DPAPIClass.Store.USE_MACHINE_STORE);
            // The ASCII encoding turns non-ASCII characters into '?'. The entropy bytes must match
            // whatever decrypts these secrets. The machine store lets any account on this machine
            // decrypt them.
            return Convert.ToBase64String(dp.Encrypt(Encoding.ASCII.GetBytes(secret), Encoding.ASCII.GetBytes("ICE")));
        }

        /// <summary>
        /// Builds a dictionary of client ip addresses and their secrets from a client list.
        /// </summary>
        /// <param name="clientList">
        /// The client list.
        /// </param>
        /// <returns>
        /// The dictionary of ip addresses and secrets.
        /// </returns>
        private static Dictionary<string, string> GetDictionaryFromStringClientList(List<Client> clientList)
        {

            Dictionary<string, string> ipAddressClientDictionary = new Dictionary<string, string>();
            try
            {
                // returned a empty list? that isn't good...
                if (clientList == null || clientList.Count < 1)
                {
                    Log.LogEvent("No Radius clients found.", EventLogEntryType.Error, 2);
                    return null;
                }

                foreach(Client c in clientList)
                {
                    // Add throws on a duplicate ip. The catch then returns null, so the entries
                    // added so far are not stored as the whole list.
                    ipAddressClientDictionary.Add(c.ip, c.password);
                }

            }
            catch (Exception e)
            {
                Log.LogEvent(
                    "An Exception occurred while trying to parse the client ips from the downloaded configuration:\n\n"
                    + e.Message,
                    EventLogEntryType.Error,
                    0);
                Log.Exception(e);
                ipAddressClientDictionary = null;
            }

            return ipAddressClientDictionary;
        }
        /// <summary>
        /// Decrypts the server shared secret using the entropy stored in the registry.
        /// </summary>
        /// <returns>
        /// The decrypted <see cref="string"/>.
        /// </returns>
        private static string DecryptServerSharedSecret()
        {
            var entropy = Convert.FromBase64String(Settings.GetEntropy());
            var ciphertext = Convert.FromBase64String(Settings.GetServerSharedSecret());

            var serverSharedSecretDecrypted = ProtectedData.Unprotect(ciphertext, entropy, DataProtectionScope.LocalMachine);

            // The secret is read back as UTF-16, so it must have been stored with that encoding.
            return Encoding.Unicode.GetString(serverSharedSecretDecrypted);
        }

        /// <summary>
        /// Gets the token from OD Accounts.
        /// </summary>
        /// <param name="sharedSecret">
        /// The shared secret.
        /// </param>
        /// <param name="clientID">
        /// The client id.
        /// </param>
        /// <param name="homeRealm">
        /// The home realm.
        /// </param>
        /// <returns>
        /// The token string.
        /// </returns>
        private static async Task<string> GetToken(string sharedSecret, string clientID, string homeRealm)
        {
            using (var client = new HttpClient())
            {
                client.BaseAddress = new Uri(homeRealm);

                var authenticationContent = new FormUrlEncodedContent(new[]
                                                                          {
                                                                              new KeyValuePair<string, string>(
                                                                                  "grant_type", "client_credentials"),
                                                                              new KeyValuePair<string, string>(
                                                                                  "client_id", clientID),
                                                                              new KeyValuePair<string, string>(
                                                                                  "client_secret", sharedSecret)
                                                                          });

                // The relative path is resolved against BaseAddress. If homeRealm has no trailing
                // slash, its last path segment is replaced instead of extended.
                HttpResponseMessage tokenResponse = await client.PostAsync("authorize/token", authenticationContent);

                try
                {
                    // The body is read before the status is checked. A missing access_token throws
                    // KeyNotFoundException, which is logged and rethrown.
                    var result = await tokenResponse.Content.ReadAsAsync<Dictionary<string, string>>();

                    // HttpResponseException is always null so we should check the status code
                    var json = "{" + String.Join(",", result.Select(kv => kv.Key.ToString() + "=" + kv.Value.ToString()).ToArray()) + "}";

                    if (!tokenResponse.IsSuccessStatusCode)
                    {
                        throw new SecurityException("Failed to authorize Agent with Client Credentials.");
                    }

                    return result["access_token"];
                }
                catch (Exception ex)
                {
                    Log.Exception(ex);
                    throw;
                }
            }
        }

        /// <summary>
        /// Gets the configuration update from the server.
        /// </summary>
        /// <param name="token">
        /// The token.
        /// </param>
        /// <param name="homeRealm">
        /// The home realm.
        /// </param>
        /// <returns>
        /// The <see cref="RadiusComboConfigObject"/>.
        /// </returns>
        private static async Task<RadiusComboConfigObject> GetConfigUpdateFromServer(
            string token,
            string homeRealm)
        {
            using (var client = new HttpClient())
            {
                client.BaseAddress = new Uri(homeRealm);

                client.DefaultRequestHeaders.Add("Authorization", "Bearer " + token);


                HttpResponseMessage response =
                    await client.GetAsync("api/directory/AgentProfiles/AgentProfileByClientId()?clientId=" + Settings.GetClientID());

                if (!response.IsSuccessStatusCode)
                {
                    Log.LogEvent(
                        "No Radius configuration found: " + await response.Content.ReadAsStringAsync(),
                        EventLogEntryType.Error,
                        2);
                    return null;
                }

                var profile = await response.Content.ReadAsAsync<AgentProfile>();

                // Configuration and ProtectedConfiguration are JSON strings nested inside the
                // profile, so each is deserialized a second time.
                var rootConfObject = JsonConvert.DeserializeObject<RootRadiusConfigObject>(profile.Configuration);
                var rootClientObject = JsonConvert.DeserializeObject<RootClientObject>(profile.ProtectedConfiguration);

                return new RadiusComboConfigObject { ClientConfig = rootClientObject, RootConfig = rootConfObject };
            }
        }

        /// <summary>
        /// Verifies the last update time is at least 5 minutes ago.
        /// </summary>
        /// <returns>
        /// true if successful, false otherwise.
        /// </returns>
        private static bool VerifyLastUpdateDate()
        {
            return (DateTime.Now - Settings.GetLastUpdateTime()).TotalMinutes > 5;
        }
    }
}
