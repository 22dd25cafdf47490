/*
 * Runs the service's main jobs against the shared server fixture and the tenant stub: the client
 * list stored at start, a start on a port already taken, and password, code, push and challenge
 * sign-ins. Each test waits out the server's repeat window before it ends, and inside a test
 * before the same user signs in again.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Pridavex.AuthAnvilOnDemand.AARadius;
using Xunit;

namespace PasslyRadius.Tests
{
    /// <summary>
    /// The service's jobs against the Passly stand-in: its start, and password, OTP, push and challenge sign-ins.
    /// </summary>
    [Collection("server")]
    public class ServiceTests
    {
        private const byte Accept = 2, Reject = 3, Challenge = 11;

        [Fact]
        public void StartStoresTheProfileClientsEncryptedAndAnswersThem()
        {
            // Start stored the profile's two clients; each secret is base64 of bytes encrypted
            // with the machine store and the entropy shown, and decrypts back to the profile
            // secret.
            var clients = Settings.GetRADIUSClients();
            Assert.Equal(new[] { "127.0.0.1", "127.0.0.10" }, clients.Keys.OrderBy(k => k));
            var stored = Convert.FromBase64String(clients["127.0.0.1"]);
            var dpapi = new DPAPIClass(DPAPIClass.Store.USE_MACHINE_STORE);
            Assert.Equal("testing123", Encoding.ASCII.GetString(dpapi.Decrypt(stored, Encoding.ASCII.GetBytes("ICE"))));

            using (var local = new Nas("127.0.0.1", "testing123"))
            using (var strict = new Nas("127.0.0.10", "strictsecret"))
            {
                Assert.Equal(Accept, local.Send(local.Request("alice", "alicepw")).Code);
                Assert.Equal(Accept, strict.Send(strict.Request("alice", "alicepw", true)).Code);
            }
            Nas.WaitOutCache();

            // A port that another socket holds stops the start.
            using (var holder = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp) { ExclusiveAddressUse = true })
            {
                holder.Bind(new IPEndPoint(IPAddress.Loopback, ServerFixture.Port + 1));
                var busy = new RadiusAuthServer(IPAddress.Loopback, ServerFixture.Port + 1);
                Assert.Throws<SocketException>(() => busy.Start());
                Assert.False(busy.IsRunning);
            }
        }

        [Fact]
        public void PasswordOnlyUserIsAcceptedAndAWrongPasswordRejected()
        {
            using (var nas = new Nas("127.0.0.1", "testing123"))
            {
                Assert.Equal(Accept, nas.Send(nas.Request("alice", "alicepw")).Code);
                // Another sign-in for alice inside the repeat window would be dropped.
                Nas.WaitOutCache();
                var reply = nas.Send(nas.Request("alice", "wrong"));
                Assert.Equal(Reject, reply.Code);
                Assert.Equal("Invalid Username/Password.", reply.Message());
            }
            Nas.WaitOutCache();
        }

        [Fact]
        public void CodeAfterThePasswordAndAnApprovedPushAreAccepted()
        {
            using (var nas = new Nas("127.0.0.1", "testing123"))
            {
                Assert.Equal(Accept, nas.Send(nas.Request("bob", "bobpw,12345678")).Code);
                // carol signs in with her password alone and is accepted once the stub approves
                // the push.
                Assert.Equal(Accept, nas.Send(nas.Request("carol", "carolpw")).Code);
            }
            Nas.WaitOutCache();
        }

        [Fact]
        public void PasswordAloneForAnOtpUserIsChallengedAndTheCodeSentBackWithItsState()
        {
            using (var nas = new Nas("127.0.0.1", "testing123"))
            {
                // bob's password without a code gets a Challenge carrying a State attribute, which
                // each answer must send back.
                var challenge = nas.Send(nas.Request("bob", "bobpw"));
                Assert.Equal(Challenge, challenge.Code);
                var state = challenge.Value(Nas.State);
                Assert.NotNull(state);

                Nas.WaitOutCache();
                // A wrong code sent with that State is challenged again, with a new State that the
                // next answer uses.
                var again = nas.Send(nas.Request("bob", "87654321", Nas.Attribute(Nas.State, state)));
                Assert.Equal(Challenge, again.Code);

                Nas.WaitOutCache();
                Assert.Equal(Accept, nas.Send(nas.Request("bob", "12345678", Nas.Attribute(Nas.State, again.Value(Nas.State)))).Code);
            }
            Nas.WaitOutCache();
        }
    }
}
