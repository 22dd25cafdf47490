// A plain stand-in for the Passly sign-in service, for running and testing PasslyRadius on this machine. It is not
// Passly: it answers only what PasslyRadius calls, from a tenant file, on 127.0.0.1.
//   serve <prefix> <tenant file>                      e.g. serve http://127.0.0.1:18480/ stubs/tenant.json
//   register <PasslyRadius.exe.config> <prefix> <tenant file>
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace PasslyStub
{
    public class Program
    {
        public static void Main(string[] args)
        {
            if (args.Length == 3 && args[0] == "serve")
            {
                new StubServer(args[1], args[2]).Start();
                Console.WriteLine("Passly stand-in serving " + args[1]);
                Thread.Sleep(Timeout.Infinite);
            }
            else if (args.Length == 4 && args[0] == "register")
            {
                Register(args[1], args[2], args[3]);
            }
            else
            {
                Console.Error.WriteLine("usage: PasslyStub serve <prefix> <tenant file> | register <config> <prefix> <tenant file>");
                Environment.Exit(2);
            }
        }

        /// <summary>
        /// What the installer's server registration leaves in the service's config, pointed at this stand-in.
        /// </summary>
        public static void Register(string configFile, string prefix, string tenantFile)
        {
            var tenant = JObject.Parse(File.ReadAllText(tenantFile));
            var entropy = new byte[16];
            using (var random = RandomNumberGenerator.Create())
            {
                random.GetBytes(entropy);
            }
            var secret = ProtectedData.Protect(Encoding.Unicode.GetBytes((string)tenant["clientSecret"]), entropy, DataProtectionScope.LocalMachine);

            var config = ConfigurationManager.OpenMappedExeConfiguration(new ExeConfigurationFileMap { ExeConfigFilename = configFile }, ConfigurationUserLevel.None);
            SetAppSetting(config, "TenantHomeRealm", prefix);
            SetAppSetting(config, "ClientID", (string)tenant["clientId"]);
            SetAppSetting(config, "AllowInsecureTransport", "1");
            SetAppSetting(config, "BindIP", "127.0.0.1");
            config.ConnectionStrings.ConnectionStrings["SharedSecret"].ConnectionString = Convert.ToBase64String(secret);
            config.ConnectionStrings.ConnectionStrings["Ent"].ConnectionString = Convert.ToBase64String(entropy);
            config.Save(ConfigurationSaveMode.Modified);
        }

        private static void SetAppSetting(Configuration config, string key, string value)
        {
            config.AppSettings.Settings.Remove(key);
            config.AppSettings.Settings.Add(key, value);
        }
    }

    /// <summary>
    /// The token endpoint and the agent profile, computed from each request and the tenant file (read on every request,
    /// so a changed file is served at once).
    /// </summary>
    public class StubServer
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly string tenantFile;
        private readonly ConcurrentDictionary<string, bool> tokens = new ConcurrentDictionary<string, bool>();
        private readonly ConcurrentDictionary<string, string> contexts = new ConcurrentDictionary<string, string>();

        public StubServer(string prefix, string tenantFile)
        {
            listener.Prefixes.Add(prefix);
            this.tenantFile = tenantFile;
        }

        public void Start()
        {
            listener.Start();
            new Thread(() =>
            {
                while (listener.IsListening)
                {
                    try
                    {
                        var context = listener.GetContext();
                        ThreadPool.QueueUserWorkItem(_ => Handle(context));
                    }
                    catch (HttpListenerException)
                    {
                    }
                }
            }) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            listener.Stop();
        }

        private void Handle(HttpListenerContext context)
        {
            var tenant = JObject.Parse(File.ReadAllText(tenantFile));
            var request = context.Request;
            int status;
            object body;
            if (request.HttpMethod == "POST" && request.Url.AbsolutePath == "/authorize/token")
            {
                string form;
                using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
                {
                    form = reader.ReadToEnd();
                }
                // Parsed by hand: System.Web's parser would swap this process's configuration system under Mono.
                var fields = new System.Collections.Specialized.NameValueCollection();
                foreach (var pair in form.Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries).Select(p => p.Split('=')))
                    fields[Uri.UnescapeDataString(pair[0].Replace('+', ' '))] = Uri.UnescapeDataString(pair[1].Replace('+', ' '));
                status = Token(tenant, fields, request.Headers["Authorization"], out body);
            }
            else if (request.HttpMethod == "GET" && request.Url.AbsolutePath == "/api/directory/AgentProfiles/AgentProfileByClientId()")
            {
                status = Profile(tenant, request.QueryString["clientId"], request.Headers["Authorization"], out body);
            }
            else
            {
                status = 404;
                body = Error("not_found", "no such resource");
            }

            var bytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(body));
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json";
            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        private int Token(JObject tenant, System.Collections.Specialized.NameValueCollection fields, string authorization, out object body)
        {
            var clientId = (string)tenant["clientId"];
            var clientSecret = (string)tenant["clientSecret"];
            var grant = fields["grant_type"];
            if (grant == "client_credentials")
            {
                if (fields["client_id"] != clientId || fields["client_secret"] != clientSecret)
                {
                    body = Error("invalid_client", "client credentials refused");
                    return 400;
                }
                var token = Guid.NewGuid().ToString("N");
                tokens[token] = true;
                body = new Dictionary<string, string> { { "access_token", token } };
                return 200;
            }

            var basic = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(clientId + ":" + clientSecret));
            if (authorization != basic || fields["client_id"] != clientId)
            {
                body = Error("invalid_client", "agent credentials refused");
                return 400;
            }

            JToken user;
            string userName;
            switch (grant)
            {
                case "password":
                    user = FindUser(tenant, fields["username"]);
                    if (user == null || (string)user["password"] != fields["password"])
                    {
                        body = Error("invalid_grant", "wrong username or password");
                        return 400;
                    }
                    var providers = user["providers"]?.ToObject<string[]>() ?? new string[0];
                    if (providers.Length == 0)
                    {
                        body = new Dictionary<string, string> { { "access_token", Guid.NewGuid().ToString("N") } };
                        return 200;
                    }
                    var verification = Guid.NewGuid().ToString("N");
                    contexts[verification] = (string)user["username"];
                    var options = JsonConvert.SerializeObject(new { context = verification, providers });
                    body = new Dictionary<string, string>
                    {
                        { "error", "requires_verification" },
                        { "error_description", "verification_options" },
                        { "error_uri", Convert.ToBase64String(Encoding.UTF8.GetBytes(options)).TrimEnd('=').Replace('+', '-').Replace('/', '_') }
                    };
                    return 400;
                case "otp":
                case "push":
                    user = contexts.TryGetValue(fields["context_token"] ?? "", out userName) ? FindUser(tenant, userName) : null;
                    var verified = user != null && (grant == "otp"
                        ? (string)user["code"] == fields["passcode"]
                        : (bool?)user["approvesPush"] == true);
                    if (!verified)
                    {
                        body = Error("invalid_grant", grant + " verification failed");
                        return 400;
                    }
                    body = new Dictionary<string, string> { { "access_token", Guid.NewGuid().ToString("N") } };
                    return 200;
                default:
                    body = Error("unsupported_grant_type", "grant type not supported");
                    return 400;
            }
        }

        private int Profile(JObject tenant, string clientId, string authorization, out object body)
        {
            var token = authorization != null && authorization.StartsWith("Bearer ") ? authorization.Substring(7) : "";
            if (!tokens.ContainsKey(token))
            {
                body = Error("unauthorized", "bearer token refused");
                return 401;
            }
            if (clientId != (string)tenant["clientId"])
            {
                body = Error("not_found", "no agent profile for this client id");
                return 404;
            }
            body = new
            {
                ClientId = clientId,
                AgentName = "RADIUS agent",
                AgentType = "Radius",
                Configuration = JsonConvert.SerializeObject(new { Type = "RadiusConfig", RadiusPort = (string)tenant["radiusPort"] }),
                ProtectedConfiguration = JsonConvert.SerializeObject(new { Type = "RadiusClients", Clients = tenant["clients"] })
            };
            return 200;
        }

        private static JToken FindUser(JObject tenant, string userName)
        {
            return tenant["users"].FirstOrDefault(u => (string)u["username"] == userName);
        }

        private static Dictionary<string, string> Error(string error, string description)
        {
            return new Dictionary<string, string> { { "error", error }, { "error_description", description } };
        }
    }
}
