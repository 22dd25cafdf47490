using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Reflection;
using Newtonsoft.Json.Linq;
using Pridavex.AuthAnvilOnDemand.AARadius;
using Pridavex.AuthAnvilOnDemand.AARadius.ConfigurationUpdater;
using PasslyStub;
using Xunit;

namespace PasslyRadius.Tests
{
    /// <summary>
    /// The Passly stand-in serving a copy of stubs/tenant.json, the server's config registered with it, and
    /// RadiusAuthServer built as Program builds it and started with Start() on loopback.
    /// </summary>
    public class ServerFixture : IDisposable
    {
        public const string Prefix = "http://127.0.0.1:18481/";
        public const int Port = 18120;
        public static readonly string Folder = Path.GetDirectoryName(typeof(ServerFixture).Assembly.Location);
        public readonly string TenantFile = Path.Combine(Path.GetTempPath(), "passly-tenant-" + Guid.NewGuid().ToString("N") + ".json");
        private readonly StubServer stub;
        public readonly RadiusAuthServer Server;

        public ServerFixture()
        {
            File.Copy(Path.Combine(Folder, "tenant.json"), TenantFile);
            stub = new StubServer(Prefix, TenantFile);
            stub.Start();
            PasslyStub.Program.Register(Path.Combine(Folder, "PasslyRadius.exe.config"), Prefix, TenantFile);
            Settings.SetRADIUSClients(new Dictionary<string, string>());
            Settings.SetClientsFeatures(new Dictionary<string, ClientFeatures>());

            Server = new RadiusAuthServer(IPAddress.Loopback, Port);
            Server.Start();
        }

        public JObject Tenant
        {
            get { return JObject.Parse(File.ReadAllText(TenantFile)); }
            set { File.WriteAllText(TenantFile, value.ToString()); }
        }

        /// <summary>
        /// Runs the updater's scheduled path: its timer's Elapsed handler.
        /// </summary>
        public static void ScheduledUpdate()
        {
            typeof(ConfigFileUpdater).GetMethod("OnTimedEvent", BindingFlags.NonPublic | BindingFlags.Static)
                .Invoke(null, new object[] { null, null });
        }

        public void Dispose()
        {
            Server.Stop();
            stub.Stop();
            File.Delete(TenantFile);
        }
    }

    [CollectionDefinition("server")]
    public class ServerCollection : ICollectionFixture<ServerFixture>
    {
    }
}
