using System;
using System.Collections.Generic;
using System.Configuration;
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
        public readonly string EventLogFolder = Path.Combine(Path.GetTempPath(), "passly-eventlog-" + Guid.NewGuid().ToString("N"));
        public readonly RadiusAuthServer Server;

        public ServerFixture()
        {
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + EventLogFolder);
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
        /// Sets (or, with null, removes) a key of the appSettings that ConfigurationManager reads in the tests.
        /// </summary>
        public static void SetAppSetting(string key, string value)
        {
            var map = new ExeConfigurationFileMap { ExeConfigFilename = AppDomain.CurrentDomain.SetupInformation.ConfigurationFile };
            var config = ConfigurationManager.OpenMappedExeConfiguration(map, ConfigurationUserLevel.None);
            config.AppSettings.Settings.Remove(key);
            if (value != null)
                config.AppSettings.Settings.Add(key, value);
            config.Save(ConfigurationSaveMode.Modified);
            // Mono's ConfigurationManager keeps the configuration it read first, and RefreshSection does not read
            // the file again: drop it so the next read opens the saved file.
            var system = typeof(ConfigurationManager).GetField("configSystem", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            system.GetType().GetField("cfg", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(system, null);
            ConfigurationManager.RefreshSection("appSettings");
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
            if (Directory.Exists(EventLogFolder))
                Directory.Delete(EventLogFolder, true);
        }
    }

    [CollectionDefinition("server")]
    public class ServerCollection : ICollectionFixture<ServerFixture>
    {
    }
}
