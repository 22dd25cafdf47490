/*
 * Reads and writes the service's settings in the configuration file beside the executing assembly.
 * Plain values live in appSettings and are read through ConfigurationManager.AppSettings, while
 * secrets, the RADIUS client list and per-client features live in connectionStrings and are read
 * by opening that file directly. Every setter opens the file, changes one existing entry, saves,
 * then refreshes the cached section so the next read sees the new value. Most getters catch their
 * own failures, log them and return a default, so callers seldom see an exception;
 * GetDecryptedSharedSecret, DecryptConnectionStringSection and GetClientFeatures can let errors
 * through.
 */
using System;
using System.ServiceProcess;
using System.Diagnostics;
using System.Configuration;
using System.Configuration.Install;
using System.Net;
using System.Collections.Generic;
using System.Linq;
using System.Text;
namespace Pridavex.AuthAnvilOnDemand.AARadius
{
   public class Settings
    {
       /// <summary>
       /// Path of the executing assembly; OpenExeConfiguration on this path opens the matching
       /// .config file, so every direct read and every write below goes to that one file.
       /// </summary>
       static readonly string PtRadiusExe = System.Reflection.Assembly.GetExecutingAssembly().Location;
    
       const string ConnectionStringsSection = "connectionStrings";
       const string RadiusClientsFeaturesConfigKey = "RadiusClientsFeatures";
       const char IpAndDnsSafeSeparator = '|';
       /// <summary>
       /// Both stored values are Base64 text, decoded here and passed to DPAPI. Nothing in this
       /// method catches, so bad Base64 raises FormatException and a failed unprotect raises
       /// CryptographicException to the caller.
       /// </summary>
       public static string GetDecryptedSharedSecret()
       {
           string sharedSecret;
           string entropy;
           byte[] B64Entropy;
           byte[] b64SharedSecret;
           byte[] unprotectedValue;
           string decryptedString;
           sharedSecret = GetServerSharedSecret();
           entropy = GetEntropy();
           B64Entropy = Convert.FromBase64String(entropy);
           b64SharedSecret = Convert.FromBase64String(sharedSecret);
           // Machine scope means the blob unprotects on the machine that protected it, and only
           // with the same entropy bytes that were used when it was protected.
           unprotectedValue = System.Security.Cryptography.ProtectedData.Unprotect(b64SharedSecret,B64Entropy,System.Security.Cryptography.DataProtectionScope.LocalMachine);

            // The plain bytes are read as UTF-16, so the secret must have been protected from
            // UTF-16 bytes too.
            decryptedString = System.Text.Encoding.Unicode.GetString(unprotectedValue);
           return decryptedString;
       }

       /// <summary>
       /// Returns the stored time and repairs the stored value whenever it can't be used, so the
       /// next call reads a valid date. Empty gives now minus 7 minutes; unparseable text or any
       /// exception gives now. Example: an empty value read at 10:00 returns 09:53 and writes 09:53
       /// back.
       /// </summary>
       public static DateTime GetLastUpdateTime()
       {
           DateTime theTime = new DateTime();
           string timeString = string.Empty;
           try
           {
               timeString = ConfigurationManager.AppSettings["LastUpdateTime"];
               if (String.IsNullOrWhiteSpace(timeString))
               {
                   TimeSpan span = new TimeSpan(0, 7, 0);
                   Log.LogEvent("LastUpdateTime  is empty. Setting to 7 minutes in the past to force an update", EventLogEntryType.Information, 2);
                   theTime = DateTime.Now - span;
                   Settings.SetLastUpdateTime(theTime);   
               }
               else
               {
                   
                   // SetLastUpdateTime writes the value with DateTime.ToString, so this parse
                   // relies on the same current-culture date format.
                   if (!DateTime.TryParse(timeString, out theTime))
                   {
                       // timestring is not a valid date format. Reset it or bad things will happen in other routines
                       Log.LogEvent("LastUpdateTime  is not a valid date format. Setting to dateTime.Now", EventLogEntryType.Information, 2);
                       theTime = DateTime.Now;
                       Settings.SetLastUpdateTime(theTime);
                   }
               }

           }
           catch(Exception e)
           {
               Log.LogEvent("An Exception occurred while trying to read the LastUpdateTime:\n\n" + e.Message, EventLogEntryType.Error, 0);
               theTime = DateTime.Now;
               Settings.SetLastUpdateTime(theTime);
           }



           return theTime;
       }

       /// <summary>
       /// Changes an existing LastUpdateTime key only: if the key is missing, the indexer yields
       /// null, the assignment throws, and the method logs and returns false. Refreshing
       /// appSettings after the save makes ConfigurationManager.AppSettings reload the file, so
       /// GetLastUpdateTime sees the new time at once.
       /// </summary>
       public static bool SetLastUpdateTime(DateTime updateDt)
       {
           bool returnval = false;

           try
           {
               
               Configuration config = ConfigurationManager.OpenExeConfiguration(PtRadiusExe);
               config.AppSettings.Settings["LastUpdateTime"].Value = updateDt.ToString();
               config.Save(ConfigurationSaveMode.Modified,true);
               ConfigurationManager.RefreshSection("appSettings");
               Log.LogEvent("LastUpdateTime successfully updated", EventLogEntryType.Information, 0);
               returnval = true;
           }
           catch(Exception ex)
           {
               Log.LogEvent("An Exception occurred while trying to set the LastUpdateTime:\n\n" + ex, EventLogEntryType.Error, 0);
               returnval = false;
           }


           return returnval;
       }

       /// <summary>
       /// Stores now minus subtractMinutes. TimeSpan normalises minutes above 59, so 90 stores now
       /// minus 1 h 30 min, and a negative value stores a time in the future. Failure handling
       /// matches the DateTime overload, but only the exception message is logged.
       /// </summary>
       public static bool SetLastUpdateTime(int subtractMinutes)
       {
           bool returnval = false;
           TimeSpan span = new TimeSpan(0,subtractMinutes,0);


           DateTime updateDt = DateTime.Now.Subtract(span);
           try
           {
               Configuration config = ConfigurationManager.OpenExeConfiguration(PtRadiusExe);
               config.AppSettings.Settings["LastUpdateTime"].Value = updateDt.ToString();
               config.Save(ConfigurationSaveMode.Modified, true);
               ConfigurationManager.RefreshSection("appSettings");
               Log.LogEvent("LastUpdateTime successfully updated", EventLogEntryType.Information, 0);
               returnval = true;
           }
           catch(Exception ex)
           {
               Log.LogEvent("An Exception occurred while trying to set the LastUpdateTime:\n\n" + ex.Message, EventLogEntryType.Error, 0);
               returnval = false;
           }


           return returnval;
       }

       /// <summary>
       /// Reads the SharedSecret connection string straight from the file; a protected section is
       /// decrypted by the configuration system on read. A missing entry throws inside the try, so
       /// the result is an empty string; an empty value is only logged and returned as it is.
       /// </summary>
       public static string GetServerSharedSecret()
       {
           string ss = string.Empty;
           try
           {

               ss = ConfigurationManager.OpenExeConfiguration(PtRadiusExe).ConnectionStrings.ConnectionStrings["SharedSecret"].ConnectionString;
               if (string.IsNullOrWhiteSpace(ss))
               {
                   Log.LogEvent("SharedSecret  is empty. Configuration error", EventLogEntryType.Information, 2);
               }
           }
           catch(Exception ex)
           {
               Log.LogEvent("An Exception occurred while trying to read the shared secret\n\n" + ex.Message, EventLogEntryType.Error, 0);
           }


           return ss;
       }

       /// <summary>
       /// Same pattern as GetServerSharedSecret for the Ent entry, which GetDecryptedSharedSecret
       /// decodes from Base64 and uses as DPAPI entropy.
       /// </summary>
       public static string GetEntropy()
       {
           
           string entropy = string.Empty;
           try
           {
               entropy = ConfigurationManager.OpenExeConfiguration(PtRadiusExe).ConnectionStrings.ConnectionStrings["Ent"].ConnectionString;

               if (string.IsNullOrWhiteSpace(entropy))
               {
                   Log.LogEvent("Entropy  is empty. Configuration error", EventLogEntryType.Error, 2);
               }
           }
           catch(Exception ex)
           {
               Log.LogEvent("An Exception occurred while trying to read the entropy:\n\n" + ex.Message, EventLogEntryType.Error, 0);
           }

           return entropy;
       }

       /// <summary>
       /// Result is in minutes: 60 for an empty, non-numeric or failing read. Any integer,
       /// including zero or a negative number, is returned unchanged.
       /// </summary>
       public static int GetUpdateInterval()
       {
           string updateInt = string.Empty;
           int iUpdateInterval = 60; // default to 1 hour
           try
           {
               updateInt = ConfigurationManager.AppSettings["UpdateIntervalMins"];

               if (string.IsNullOrWhiteSpace(updateInt))
               {
                   Log.LogEvent("Update interval  is empty. Using default of 60 minutes", EventLogEntryType.Error, 2);
                   iUpdateInterval = 60;
               }
               else
               {
                   // TryParse sets the out value to 0 on failure, so 60 has to be restored in the
                   // branch below.
                   if(!int.TryParse(updateInt,out iUpdateInterval))
                   {
                       // update interval is non numeric
                       Log.LogEvent("Update interval  is non numeric. Using default of 60 minutes", EventLogEntryType.Error, 2);
                       iUpdateInterval = 60;
                   
                   }
               }
           }
           catch(Exception ex)
           {
               Log.LogEvent("An Exception occurred while trying to read the update interval:\n\n" + ex.Message, EventLogEntryType.Error, 0);
               iUpdateInterval = 60;
           }
           return iUpdateInterval;
       }

       /// <summary>
       /// Changes only an existing UpdateIntervalMins key, and the value isn't range-checked before
       /// it is saved.
       /// </summary>
       public static bool SetUpdateInterval(int updateIntervalMins)
       {
           bool returnval = false;
           try
           {
               Configuration config = ConfigurationManager.OpenExeConfiguration(PtRadiusExe);
               config.AppSettings.Settings["UpdateIntervalMins"].Value = updateIntervalMins.ToString();
               config.Save(ConfigurationSaveMode.Modified, true);
               ConfigurationManager.RefreshSection("appSettings");
               Log.LogEvent("UpdateIntervalMins successfully updated", EventLogEntryType.Information, 0);
               returnval = true;
           }
           catch(Exception ex)
           {
               Log.LogEvent("An Exception occurred while trying to set the UpdateIntervalMins:\n\n" + ex.Message, EventLogEntryType.Error, 0);
               returnval = false;
           }
           return returnval;
       }

       /// <summary>
       /// Any integer parses and the port range isn't checked, so "70000" is returned as 70000.
       /// </summary>
       public static int GetRadiusAuthPort()
       {
           // gets the radius authentication port. Default is 1812
           string port = string.Empty;
           int iPort = 1812;
           try
           {
               port = ConfigurationManager.AppSettings["RadiusAuthPort"];

               if (string.IsNullOrWhiteSpace(port))
               {
                   Log.LogEvent("RadiusAuthPort is empty. Using default of port 1812", EventLogEntryType.Error, 2);
                   iPort= 1812;
               }
               else
               {
                   // A failed TryParse leaves iPort at 0, so 1812 is set again below.
                   if(!int.TryParse(port,out iPort))
                   {
                       // non numeric port - use default
                       Log.LogEvent("RadiusAuthPort is non numeric. Using default of 60 minutes", EventLogEntryType.Error, 2);
                       iPort = 1812;
                   
                   }
               }
           }
           catch(Exception ex)
           {
               Log.LogEvent("An Exception occurred while trying to read the RadiusAuthPort:\n\n" + ex.Message, EventLogEntryType.Error, 0);
               iPort = 1812;
           }
           return iPort;
       }

       /// <summary>
       /// Writes the port as text to an existing RadiusAuthPort key; logs and returns false when
       /// the key is missing or the save fails.
       /// </summary>
       public static bool SetRadiusAuthPort(int port)
       {
           bool returnval = false;
           try
           {
               Configuration config = ConfigurationManager.OpenExeConfiguration(PtRadiusExe);
               config.AppSettings.Settings["RadiusAuthPort"].Value = port.ToString();
               config.Save(ConfigurationSaveMode.Modified, true);
               ConfigurationManager.RefreshSection("appSettings");
               Log.LogEvent("RadiusAuthPort successfully updated", EventLogEntryType.Information, 0);
               returnval = true;
           }
           catch(Exception ex)
           {
               Log.LogEvent("An Exception occurred while trying to set the RadiusAuthPort:\n\n" + ex.Message, EventLogEntryType.Error, 0);
               returnval = false;
           }
           return returnval;
       }

       /// <summary>
       /// A missing or empty value falls back to the fixed default. Whitespace isn't treated as
       /// empty here, unlike the numeric getters. If reading throws, the initial empty string is
       /// returned.
       /// </summary>
       public static string GetTenantHomeRealm()
       {
           string homerealm ="";

           
           try
           {
               homerealm = ConfigurationManager.AppSettings["TenantHomeRealm"];

               if (homerealm == null || homerealm == System.String.Empty )
               {
                   Log.LogEvent("Primary HomeRealm URL is empty. Forced to use default (contoso).", EventLogEntryType.Error, 2);
                   homerealm = "https://home.realm.example";
               }
           }
           catch (Exception ex)
           {
               Log.LogEvent("An Exception occurred while trying to read the Passly HomeRealm:\n\n" + ex.Message, EventLogEntryType.Error, 0);
               
           }

           return homerealm;
       }

       /// <summary>
       /// Same fallback shape as GetTenantHomeRealm: a missing or empty value gives the fixed
       /// default id, and a failing read leaves an empty string.
       /// </summary>
       public static string GetClientID()
       {
           string cid = "";

           try
           {
               cid = ConfigurationManager.AppSettings["ClientID"];

               if (cid == null || cid == System.String.Empty)
               {
                   Log.LogEvent("Could not find the client id to use to make requests.", EventLogEntryType.Error, 2);
                   cid = "YOUR_CLIENT_ID";
               }
           }
           catch (Exception ex)
           {
               Log.LogEvent("An Exception occurred while trying to read the clientid:\n\n" + ex.Message, EventLogEntryType.Error, 0);

           }

           return cid;
       }

       /// <summary>
       /// Returned as text and never parsed, so a non-numeric value reaches the caller unchanged. A
       /// missing or empty value gives "443"; a failing read gives an empty string.
       /// </summary>
       public static string GetMyPasslyPort()
       {
           string port = "";

           try
           {
               port = ConfigurationManager.AppSettings["MyPasslyPort"];

               if (port == null || port == System.String.Empty)
               {
                   Log.LogEvent("Could not find the my Passly port. Defaulting to 443", EventLogEntryType.Error, 2);
                   port = "443";
               }
           }
           catch (Exception ex)
           {
               Log.LogEvent("An Exception occurred while trying to read the my Passly port:\n\n" + ex.Message, EventLogEntryType.Error, 0);

           }

           return port;
       }
       public static Dictionary<string, string> GetRADIUSClients()
       {
           // returns a dictionary of IP Addresses of clients (NAS) and the shared secret pair
           string radiusIpPairs = "";
           Dictionary<string, string> pairs = new Dictionary<string, string>();

           try
           {
               // Format of the string is "IPAddress|SharedSecret;IPAddress|SharedSecret" etc...
               radiusIpPairs = ConfigurationManager.OpenExeConfiguration(PtRadiusExe).ConnectionStrings.ConnectionStrings["RadiusClients"].ConnectionString;

               // Empty is only logged. Splitting an empty string with RemoveEmptyEntries yields
               // nothing, so an empty dictionary is returned. A missing "RadiusClients" entry, an
               // entry without a separator or a repeated address throws, and the catch logs it and
               // returns null rather than the entries read so far.
               if(radiusIpPairs == null || radiusIpPairs == System.String.Empty)
               {
                   Log.LogEvent("No existing Radius clients found in configuration file.", EventLogEntryType.Error, 2);
               }

               var ipAndSecrets = radiusIpPairs.Split(new char[] { ';' }  , StringSplitOptions.RemoveEmptyEntries).Select(s => s.Split(new char[] { IpAndDnsSafeSeparator })).ToList();
               foreach (var pair in ipAndSecrets)
               {
                   // Keys use the default ordinal, case-sensitive comparer, so differently written
                   // forms of one address count as different clients.
                   pairs.Add(pair[0], pair[1]);
               }

               
           }
           catch(Exception ex)
           {
               Log.LogEvent("An Exception occurred while trying to read the Passly HomeRealm:\n\n" + ex.Message, EventLogEntryType.Error, 0);
               pairs = null;
           }
           return pairs;
       }

       /// <summary>
       /// Replaces the whole stored list with the given map, e.g. keys a and b with secrets x and y
       /// become "a|x;b|y;". An empty map stores an empty string, which GetRADIUSClients reads as
       /// no clients. A null map, a missing RadiusClients key or a failed save is only logged, and
       /// nothing is reported back to the caller.
       /// </summary>
       public static void SetRADIUSClients(Dictionary<string,string> newClientIPs)
       {
           string radiusIpPairs = string.Empty;

           try
           {
               // Format of the string is "IPAddress|SharedSecret;IPAddress|SharedSecret" etc...
               foreach (var pair in newClientIPs)
               {
                   radiusIpPairs += pair.Key + IpAndDnsSafeSeparator + pair.Value + ";";
               }
               Configuration config = ConfigurationManager.OpenExeConfiguration(PtRadiusExe);
               config.ConnectionStrings.ConnectionStrings["RadiusClients"].ConnectionString = radiusIpPairs;
               config.Save(ConfigurationSaveMode.Modified, true);
               ConfigurationManager.RefreshSection(ConnectionStringsSection);
               Log.LogEvent("RadiusClients successfully updated", EventLogEntryType.Information, 0);
           }
           catch (Exception ex)
           {
               Log.LogEvent("An Exception occurred while trying to save the client IPs:\n\n" + ex.Message, EventLogEntryType.Error, 0);
           }

       }

       /// <summary>
       /// Adds the address or replaces its secret, then rewrites the whole list from the merged
       /// map. Returns true only after the save succeeds.
       /// </summary>
       public static bool SetRADIUSClients(string ipAddr, string secret)
       {
           bool returnval = false;
           // This call sits outside the try, but GetRADIUSClients catches its own exceptions, so a
           // failed read returns null. The first use below then throws into the catch, and the
           // stored list is left as it is.
           Dictionary<string, string> clients = GetRADIUSClients();
           string updatedClients= "";
           try
           {
               // if the key exists we just change the value. Otherwise we add a new key value pair
              
                   if(clients.ContainsKey(ipAddr))
                   {
                       clients[ipAddr] = secret;
                   }else clients.Add(ipAddr, secret);

               
               
               // Format of the string is "IPAddress|SharedSecret;IPAddress|SharedSecret" etc...
                   foreach (var pair in clients)
                   {
                       updatedClients += pair.Key + IpAndDnsSafeSeparator + pair.Value + ";";
                   }
               Configuration config = ConfigurationManager.OpenExeConfiguration(PtRadiusExe);
               config.ConnectionStrings.ConnectionStrings["RadiusClients"].ConnectionString = updatedClients;
               config.Save(ConfigurationSaveMode.Modified, true);
               ConfigurationManager.RefreshSection(ConnectionStringsSection);
               Log.LogEvent("RadiusClients successfully updated", EventLogEntryType.Information, 0);
               returnval = true;
           }
           catch (Exception ex)
           {
               Log.LogEvent("An Exception occurred while trying to save the client IPs:\n\n" + ex.Message, EventLogEntryType.Error, 0);
           }

           return returnval;
       }

       /// <summary>
       /// Returns false without touching the file when the address isn't stored, and also when the
       /// list can't be read, because a null result makes ContainsKey throw into the catch. The
       /// match is exact, using the same case-sensitive keys that GetRADIUSClients builds.
       /// </summary>
       public static bool RemoveRADIUSClient(string ipAddr)
       {
           bool returnval = false;
           Dictionary<string, string> clients = GetRADIUSClients();
           string updatedClients = "";
           try
           {
               // if the key exists we remove it. Otherwise there is nothing to do
               if (clients.ContainsKey(ipAddr))
               {
                   clients.Remove(ipAddr);
               }
               else return false;


               // Format of the string is "IPAddress|SharedSecret;IPAddress|SharedSecret" etc...
               foreach (var pair in clients)
               {
                   updatedClients += pair.Key + IpAndDnsSafeSeparator + pair.Value + ";";
               }
               // The remaining list is rewritten in full, so removing the last client stores an
               // empty string.
               Configuration config = ConfigurationManager.OpenExeConfiguration(PtRadiusExe);
               config.ConnectionStrings.ConnectionStrings["RadiusClients"].ConnectionString = updatedClients;
               config.Save(ConfigurationSaveMode.Modified, true);
               ConfigurationManager.RefreshSection(ConnectionStringsSection);
               returnval = true;
           }
           catch (Exception ex)
           {
               Log.LogEvent("An Exception occurred while trying to remove a client IP:\n\n" + ex.Message, EventLogEntryType.Error, 0);
           }

           return returnval;

       }

       /// <summary>
       /// A missing, empty or non-numeric LogLevel gives 0. TryParse of null returns false rather
       /// than throwing, so the catch only covers failures while reading the configuration.
       /// </summary>
       public static int GetLogLevel()
       {
           int level = 0;
           try
           {
               if (!int.TryParse(ConfigurationManager.AppSettings["LogLevel"], out level))
               {
                   level = 0;
               }
           }
           catch
           {
               return 0;
           }

           return level;
       }

       /// <summary>
       /// True only when the value is exactly "1". ToUpper has no effect on a digit, so values like
       /// "true" or " 1" give false. A missing key makes ToUpper throw on null, and the catch
       /// returns false without logging.
       /// </summary>
       public static bool AllowsInsecureTransport()
       {

           bool insecure = false;
           try
           {
               string insec = ConfigurationManager.AppSettings["AllowInsecureTransport"];

               if(insec.ToUpper().Equals("1"))
               {
                   insecure = true;
               }
               Log.LogEvent(string.Format("Allow Insecure Transport: {0}",insecure), EventLogEntryType.Information, 9);
           }
           catch
           {
               insecure = false;
           }
           return insecure;

       }

       /// <summary>
       /// Same rule as AllowsInsecureTransport for the UPN key: only "1" enables it, and a missing
       /// key gives false.
       /// </summary>
       public static bool IsUPNEnabled()
       {

          bool upn = false;
          try
          {
              string updn = ConfigurationManager.AppSettings["UPN"];

              if(updn.ToUpper().Equals("1"))
              {
                  upn = true;
              }

              Log.LogEvent(string.Format("UPN {0}", upn), EventLogEntryType.Information, 9);
          }
          catch
          {
              upn = false;
          }


          return upn;
       }

       /// <summary>
       /// Only a value that parses to the integer 1 gives true, so "01" counts as well; a missing
       /// or non-numeric value, or any other number, gives false.
       /// </summary>
       public static bool UseAdvancedParser()
       {
           int iUseAdvancedParser = 0;
           try
           {
               
               if (!int.TryParse(ConfigurationManager.AppSettings["UseAdvancedParser"], out iUseAdvancedParser))
               {
                   iUseAdvancedParser = 0;
               }


           }
           catch
           {
               iUseAdvancedParser = 0;
           }

           if (iUseAdvancedParser == 1) { return true; }
           else return false;
           
       }

       /// <summary>
       /// Patterns are separated by a double bar. Empty pieces are dropped and a single '|' stays
       /// inside a pattern, e.g. "a||b||||c|d" gives a, b and c|d. A missing key or a failure gives
       /// an empty array, never null.
       /// </summary>
       public static string[] GetAdvancedParserPatterns()
       {
           string patterns = null;
           List<string> patternList = new List<string>();
           try
           {


              patterns = ConfigurationManager.AppSettings["AdvancedParserPatterns"];
              if(patterns != null)
              {
                  string[] patternSeparator = { "||" };
                  string[] patternsArray = patterns.Split(patternSeparator, StringSplitOptions.RemoveEmptyEntries);
                  if(patternsArray.Length > 0)
                  {
                      foreach(string pattern in patternsArray)
                      {
                          patternList.Add(pattern);
                      }
                  }
              }
              else
              {
                  Log.LogEvent("AdvancedParserPatterns not found in config.", EventLogEntryType.Information, 9);

              }


           }
           catch (Exception ex)
           {
               Log.LogEvent("Exception loading AdvancedParserPatterns from config file. Error " + ex.Message, EventLogEntryType.Information, 9);
           }
           return patternList.ToArray();

       }

       /// <summary>
       /// Default is a backslash. A missing key throws on Length and the catch sets the default,
       /// and any value that isn't exactly one character is also replaced. By the conversion step
       /// parseThis always holds one character, so Convert.ToChar returns it; if the conversion
       /// ever threw, parseChar would keep its initial backslash.
       /// </summary>
       public static char GetParseCharSetting()
       {
           string parseThis = string.Empty;
           char parseChar='\\';
           try
           {
               parseThis = ConfigurationManager.AppSettings["ParseChar"];
               if (parseThis.Length != 1)
               {
                   Log.LogEvent("ParseChar - Invalid length detected. Setting to default value of " + parseThis, EventLogEntryType.Information, 9);
                   parseThis = "\\"; // default it
               }

               Log.LogEvent("ParseChar " + parseThis, EventLogEntryType.Information, 9);

           }
           catch (Exception ex)
           {
               parseThis = "\\"; // default it
               Log.LogEvent("Exception loading ParseChar from config file. ParseChar set to default value of ''. Error " + ex.Message, EventLogEntryType.Information, 9);
           }

           try
           {
               parseChar = Convert.ToChar(parseThis);
           }
           catch (Exception ex)
           {
               Log.LogEvent("Failed to convert ParseChar string to a valid char value. ParseChar set to default value of ''. Error " + ex.Message, EventLogEntryType.Information, 9);
               
           }

           return parseChar;
       }

       public static int GetParseElementSetting()
       {

           string parseEle = string.Empty;
           int parseEleValue = 2;
           try
           {
               parseEle = ConfigurationManager.AppSettings["ParseElement"];
               // For an empty value only the logged text is set to "2"; the returned parseEleValue
               // already holds 2 from its initialiser. Zero and negative numbers are accepted as
               // read.
               if (string.IsNullOrEmpty(parseEle)) { parseEle = "2"; }
               else
               {
                   if (!int.TryParse(parseEle, out parseEleValue))
                   {
                       parseEleValue = 2; // default it
                       Log.LogEvent("ParseElement appears to be a non numeric value. Setting to default value of 2.", EventLogEntryType.Information, 9);
                   }
               }


               Log.LogEvent("ParseElement " + parseEle, EventLogEntryType.Information, 9);

           }
           catch (Exception ex)
           {
               parseEleValue = 2; // default it
               Log.LogEvent("Exception loading ParseElement from config file. ParseElement set to default value of 2. Error " + ex.Message, EventLogEntryType.Information, 9);
           }


           return parseEleValue;
       }

       public static double GetCacheExpirationSeconds()
       {

           double cacheExpirationSeconds = 0;
           try
           {
               
               // A failed TryParse leaves 0, so 10 is set below. Parsed values, including 0 and
               // fractions such as 2.5, are kept as read.
               if (!double.TryParse(ConfigurationManager.AppSettings["CacheExpirationSeconds"], out cacheExpirationSeconds))
               {
                   cacheExpirationSeconds = 10d; // default it
                   Log.LogEvent("CacheExpirationSeconds appears to be a non numeric value. Setting to default value of 10.", EventLogEntryType.Information, 9);
               }



           }
           catch (Exception ex)
           {
               Log.LogEvent("Exception loading CacheExpirationSeconds from config file. CacheExpirationSeconds set to default value of 10. Error " + ex.Message, EventLogEntryType.Information, 9);
               return 10d;
           }


           return cacheExpirationSeconds;
       }
     

       /// <summary>
       /// Encrypts the connectionStrings section in the file with the DPAPI protected-configuration
       /// provider, so the secrets are ciphertext on disk while reads through the configuration API
       /// still see plain values. An already protected section is saved unchanged. Errors go
       /// straight to the Windows event log under a fixed source name rather than through Log.
       /// </summary>
       public static void EncryptConnectionStringSection()
       {
           try
           {
               Configuration config = ConfigurationManager.OpenExeConfiguration(PtRadiusExe);

               // Get the section.
               ConfigurationSection connectionStringSection =
                   config.GetSection(ConnectionStringsSection);

               // Encrypt the section.
               if (!connectionStringSection.SectionInformation.IsProtected)
               {
                   connectionStringSection.SectionInformation.ProtectSection("DataProtectionConfigurationProvider");
               }


               // Save the current configuration.
               config.Save(ConfigurationSaveMode.Modified,true);

               // Both cached sections are dropped so that later reads through ConfigurationManager
               // reload from the saved file.
               ConfigurationManager.RefreshSection("appSettings");
               ConfigurationManager.RefreshSection(ConnectionStringsSection);
           }
           catch (Exception ex)
           {
               EventLog.WriteEntry("AA Radius Server", "An Exception occurred while encrypting connection strings:\n\n" + ex.Message, EventLogEntryType.Error);
           }
       
       }

       /// <summary>
       /// Removes protection, writes the section back to disk in plain text, and returns the opened
       /// Configuration so the caller can make further edits and saves. There is no catch, so a
       /// failed open, section lookup or save propagates.
       /// </summary>
       public static Configuration DecryptConnectionStringSection()
       {
           Configuration config = ConfigurationManager.OpenExeConfiguration(PtRadiusExe);
           ConfigurationSection connectionStringSection =
               config.GetSection(ConnectionStringsSection);

           // Decrypt the section.
           if (connectionStringSection.SectionInformation.IsProtected)
           {
               connectionStringSection.SectionInformation.UnprotectSection();
           }
           config.Save(ConfigurationSaveMode.Modified,true);
           ConfigurationManager.RefreshSection(ConnectionStringsSection);

           return config;
       }

       /// <summary>
       /// Looks up one client's features in RadiusClientsFeatures, which uses the same
       /// "address|value;" layout as the client list. An empty or unmatched entry, or text that
       /// isn't a ClientFeatures value, gives ClientFeatures.None with a warning. There is no
       /// catch, so a missing RadiusClientsFeatures key throws to the caller.
       /// </summary>
       public static ClientFeatures GetClientFeatures(string client)
       {
           string rawClientFeaturesConfig = ConfigurationManager.OpenExeConfiguration(PtRadiusExe).ConnectionStrings.ConnectionStrings[RadiusClientsFeaturesConfigKey].ConnectionString;
           if (string.IsNullOrWhiteSpace(rawClientFeaturesConfig))
           {
               Log.LogEvent($"Could not read config section {RadiusClientsFeaturesConfigKey}: its value is null or emoty", EventLogEntryType.Warning, 1);
               return ClientFeatures.None;
           }

           string featuresConfig = rawClientFeaturesConfig.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries).FirstOrDefault(x => x.StartsWith(client + IpAndDnsSafeSeparator));
           if (featuresConfig == null)
           {
               Log.LogEvent($"Could not find features config for client {client}", EventLogEntryType.Warning, 1);
               return ClientFeatures.None;
           }

           string rawFeatures = featuresConfig.Split(new [] { IpAndDnsSafeSeparator }, StringSplitOptions.RemoveEmptyEntries).Skip(1).FirstOrDefault();
           if (string.IsNullOrWhiteSpace(rawFeatures))
           {
               Log.LogEvent($"Invalid features config for client {client}", EventLogEntryType.Warning, 1);
               return ClientFeatures.None;
           }

           // Enum.TryParse is case-sensitive here and accepts member names, comma-separated names
           // or numeric text.
           if(!Enum.TryParse(rawFeatures, out ClientFeatures features))
           {
               Log.LogEvent($"Could not parse features config {rawFeatures} for client {client}", EventLogEntryType.Warning, 1);
               return ClientFeatures.None;
           }
           Log.LogEvent($"Client {client} has features {features}", EventLogEntryType.Information, 1);
           return features;
       }

       /// <summary>
       /// Rewrites the whole features list from the map, e.g. address a with value X becomes
       /// "a|X;", using each value's enum text, which GetClientFeatures parses back. The string is
       /// built before the try, so a null map throws to the caller; a failed save is only logged.
       /// </summary>
       public static void SetClientsFeatures(Dictionary<string, ClientFeatures> featuresMap)
       {
           StringBuilder confStr = new StringBuilder();
           foreach (KeyValuePair<string, ClientFeatures> kv in featuresMap)
           {
               confStr.Append($"{kv.Key}{IpAndDnsSafeSeparator}{kv.Value};");
           }
           try
           {
               Configuration config = ConfigurationManager.OpenExeConfiguration(PtRadiusExe);
               config.ConnectionStrings.ConnectionStrings[RadiusClientsFeaturesConfigKey].ConnectionString = confStr.ToString();
               config.Save(ConfigurationSaveMode.Modified, true);
               ConfigurationManager.RefreshSection(ConnectionStringsSection);
               Log.LogEvent("RadiusClientsFeatures successfully updated", EventLogEntryType.Information, 0);
           }
           catch (Exception ex)
           {
               Log.LogEvent("An Exception occurred while trying to save the client features:\n\n" + ex.Message, EventLogEntryType.Error, 0);
           }
       }
    }
}
