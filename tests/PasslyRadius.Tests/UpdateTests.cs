/*
 * Edits the tenant JSON that the stub serves, runs the updater's timer handler through
 * ServerFixture.ScheduledUpdate, and checks the config file and the running server. Each test
 * keeps the original tenant or stored client list and puts it back in a finally block, running the
 * update again where the tenant changed, so the shared server returns to the profile's clients.
 */
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using Newtonsoft.Json.Linq;
using Pridavex.AuthAnvilOnDemand.AARadius;
using Xunit;

namespace PasslyRadius.Tests
{
    /// <summary>
    /// Scheduled configuration updates from the stand-in's agent profile reach the config and the running server.
    /// </summary>
    [Collection("server")]
    public class UpdateTests
    {
        private readonly ServerFixture fixture;

        public UpdateTests(ServerFixture fixture)
        {
            this.fixture = fixture;
        }

        [Fact]
        public void ProfilePortIsStoredAsRadiusAuthPort()
        {
            var original = fixture.Tenant;
            try
            {
                var tenant = fixture.Tenant;
                // The port is written as a string; the update must store it under RadiusAuthPort
                // in the exe's config.
                tenant["radiusPort"] = "11812";
                fixture.Tenant = tenant;
                ServerFixture.ScheduledUpdate();

                var config = ConfigurationManager.OpenExeConfiguration(Path.Combine(ServerFixture.Folder, "PasslyRadius.exe"));
                Assert.Equal("11812", config.AppSettings.Settings["RadiusAuthPort"].Value);
            }
            finally
            {
                fixture.Tenant = original;
                ServerFixture.ScheduledUpdate();
            }
        }

        [Fact]
        public void ClientAddedOrRemovedInTheProfileIsServedOrDroppedWithoutRestart()
        {
            var original = fixture.Tenant;
            try
            {
                var tenant = fixture.Tenant;
                var clients = (JArray)tenant["clients"];
                clients.RemoveAt(0);
                clients.Add(JObject.FromObject(new { name = "new NAS", ip = "127.0.0.20", password = "newsecret", features = "None" }));
                fixture.Tenant = tenant;
                ServerFixture.ScheduledUpdate();

                using (var added = new Nas("127.0.0.20", "newsecret"))
                using (var removed = new Nas("127.0.0.10", "strictsecret"))
                {
                    Assert.Equal(2, added.Send(added.Request("alice", "alicepw")).Code);
                    Assert.Null(removed.Send(removed.Request("carol", "carolpw", true), 1500));
                }
            }
            finally
            {
                fixture.Tenant = original;
                ServerFixture.ScheduledUpdate();
            }
            Nas.WaitOutCache();
        }

        [Fact]
        public void ProfileWithARepeatedAddressOrNoClientsLeavesTheStoredClients()
        {
            var original = fixture.Tenant;
            var stored = Settings.GetRADIUSClients();
            try
            {
                var tenant = fixture.Tenant;
                var clients = (JArray)tenant["clients"];
                // A copy of the first client makes its address appear twice, and the update must
                // then keep the stored clients as they were.
                clients.Insert(1, clients[0].DeepClone());
                fixture.Tenant = tenant;
                ServerFixture.ScheduledUpdate();
                Assert.Equal(stored, Settings.GetRADIUSClients());

                // clients belongs to tenant, so clearing it and saving tenant serves a profile
                // with no clients, which must also change nothing.
                clients.Clear();
                fixture.Tenant = tenant;
                ServerFixture.ScheduledUpdate();
                Assert.Equal(stored, Settings.GetRADIUSClients());
            }
            finally
            {
                fixture.Tenant = original;
                ServerFixture.ScheduledUpdate();
            }
        }

        [Fact]
        public void ClientListThatFailsToDecryptLeavesTheServedTable()
        {
            var stored = Settings.GetRADIUSClients();
            try
            {
                Settings.SetRADIUSClients(new Dictionary<string, string> { { "127.0.0.1", "not base64!" } });
                RadiusServer.ReloadRadiusClients();

                using (var nas = new Nas("127.0.0.1", "testing123"))
                {
                    Assert.Equal(2, nas.Send(nas.Request("carol", "carolpw")).Code);
                }
            }
            finally
            {
                Settings.SetRADIUSClients(stored);
            }
            Nas.WaitOutCache();
        }
    }
}
