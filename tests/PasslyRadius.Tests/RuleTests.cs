/*
 * Sends hand-built RADIUS requests through Nas clients to the one server shared by the "server"
 * collection, and checks whether each is answered with Accept, Reject or Challenge or is dropped;
 * Send reports a drop as null after its timeout. The server drops a repeat of a recent request, so
 * most tests end with Nas.WaitOutCache so the next test can send the same user again. App settings
 * changed by a test are put back in a finally block, since every test in the collection reads the
 * same configuration.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using Pridavex.AuthAnvilOnDemand.AARadius;
using Xunit;

namespace PasslyRadius.Tests
{
    /// <summary>
    /// The rules RadiusServer and RadiusAuthServer apply to each request, before and after Passly answers.
    /// </summary>
    [Collection("server")]
    public class RuleTests
    {
        /// <summary>
        /// RADIUS codes for Access-Accept, Access-Reject and Access-Challenge, compared with a
        /// reply's Code.
        /// </summary>
        private const byte Accept = 2, Reject = 3, Challenge = 11;
        private readonly ServerFixture fixture;

        public RuleTests(ServerFixture fixture)
        {
            this.fixture = fixture;
        }

        [Fact]
        public void ClientRequiringMessageAuthenticatorIsServedOnlyWithARightOne()
        {
            using (var strict = new Nas("127.0.0.10", "strictsecret"))
            using (var local = new Nas("127.0.0.1", "testing123"))
            {
                Assert.Null(strict.Send(strict.Request("alice", "alicepw"), 1500));
                var wrong = strict.Request("carol", "carolpw", true);
                // Flipping every bit of the last byte breaks the Message-Authenticator, whose HMAC
                // covers the whole packet, so this request must be dropped too.
                wrong[wrong.Length - 1] ^= 0xFF;
                Assert.Null(strict.Send(wrong, 1500));

                Assert.Equal(Accept, strict.Send(strict.Request("bob", "bobpw,12345678", true)).Code);
                // A 240-byte Proxy-State pushes the packet to at least 256 bytes, so its length
                // field needs the high byte as well and the authenticator is checked over a long
                // packet.
                var longRequest = strict.Request("CORP\\alice", "alicepw", true, Nas.Attribute(Nas.ProxyState, new byte[240]));
                Assert.True(longRequest.Length >= 256);
                Assert.Equal(Accept, strict.Send(longRequest).Code);

                // 127.0.0.1's own features entry (None) applies, not that of 127.0.0.10 listed before it.
                Assert.Equal(Accept, local.Send(local.Request("alice", "alicepw")).Code);
            }
            // Waits out the repeat window so later tests can send the same users again.
            Nas.WaitOutCache();
        }

        [Fact]
        public void EveryReplyIsAuthenticatedAndEchoesProxyState()
        {
            var proxyState = Encoding.ASCII.GetBytes("proxy-42");
            using (var nas = new Nas("127.0.0.1", "testing123"))
            {
                // One sign-in per outcome: alice's password is accepted, a wrong one for carol is
                // rejected, and bob's password alone is challenged.
                foreach (var (user, password, code) in new[] { ("alice", "alicepw", Accept), ("carol", "wrong", Reject), ("bob", "bobpw", Challenge) })
                {
                    var reply = nas.Send(nas.Request(user, password, Nas.Attribute(Nas.ProxyState, proxyState)));
                    Assert.Equal(code, reply.Code);
                    // A positive offset is taken as the Message-Authenticator being present,
                    // whatever the reply's code.
                    Assert.True(reply.Offset(Nas.MessageAuthenticator) > 0);
                    Assert.Equal(proxyState, reply.Value(Nas.ProxyState));
                }
            }
            Nas.WaitOutCache();
        }

        [Fact]
        public void UserNameIsParsedByTheStandardOrTheAdvancedParserAndChecked()
        {
            using (var nas = new Nas("127.0.0.1", "testing123"))
            {
                Assert.Equal(Accept, nas.Send(nas.Request("CORP\\carol", "carolpw")).Code);
                Assert.Equal(Reject, nas.Send(nas.Request("alice@example.com", "alicepw")).Code);
                var invalid = nas.Send(nas.Request("CORP\\al!ce", "alicepw"));
                Assert.Equal(Reject, invalid.Code);
                Assert.Equal("Format of username in RADIUS packet is invalid!", invalid.Message());

                Nas.WaitOutCache();
                try
                {
                    ServerFixture.SetAppSetting("UseAdvancedParser", "1");
                    ServerFixture.SetAppSetting("AdvancedParserPatterns", @"^host/(?<username>.+)$||^(?<username>[^@]+)@example\.com$");
                    Assert.Equal(Accept, nas.Send(nas.Request("alice@example.com", "alicepw")).Code);
                    Assert.Equal(Accept, nas.Send(nas.Request("host/carol", "carolpw")).Code);
                }
                finally
                {
                    // Removing both keys brings back the standard parser for the other tests on
                    // the shared server.
                    ServerFixture.SetAppSetting("UseAdvancedParser", null);
                    ServerFixture.SetAppSetting("AdvancedParserPatterns", null);
                }
            }
            Nas.WaitOutCache();
        }

        [Fact]
        public void UnknownClientsAndMalformedPacketsAreDropped()
        {
            using (var stranger = new Nas("127.0.0.3", "testing123"))
            using (var nas = new Nas("127.0.0.1", "testing123"))
            {
                Assert.Null(stranger.Send(stranger.Request("alice", "alicepw"), 1500));
                var entries = Directory.GetFiles(fixture.EventLogFolder, "*.log", SearchOption.AllDirectories).Select(File.ReadAllText);
                // MONO_EVENTLOG_TYPE points the event log at files in this folder; EntryType 2 is
                // EventLogEntryType.Warning.
                Assert.Contains(entries, e => e.Contains("EntryType: 2") && e.Contains("Unknown RADIUS client. (127.0.0.3)"));

                var badLength = nas.Request("alice", "alicepw");
                // Raising the low byte of the length field makes the declared length disagree with
                // the bytes sent, so the packet is dropped, not rejected.
                badLength[3]++;
                Assert.Null(nas.Send(badLength, 1500));
                var badCode = nas.Request("carol", "carolpw");
                // 99 is no request code the server answers, so this packet is dropped as well.
                badCode[0] = 99;
                Assert.Null(nas.Send(badCode, 1500));
            }
        }

        [Fact]
        public void InvalidRequestsAreRejected()
        {
            // A 17-byte CHAP-Password value: one identifier byte and a 16-byte response.
            var chap = Nas.Attribute(Nas.ChapPassword, new byte[17]);
            using (var nas = new Nas("127.0.0.1", "testing123"))
            {
                var badAttribute = nas.Request("alice", "alicepw");
                // Byte 21 is the first attribute's length, and 200 runs past the end of the
                // packet; unlike a bad packet length this gets a Reject with a message.
                badAttribute[21] = 200;
                var reply = nas.Send(badAttribute);
                Assert.Equal(Reject, reply.Code);
                Assert.Equal("An invalid attribute length field was detected.", reply.Message());

                reply = nas.Send(nas.Request(null, "alicepw"));
                Assert.Equal(Reject, reply.Code);
                Assert.Equal("Access-Request must specify User-Name in this implementation.", reply.Message());

                reply = nas.Send(nas.Request("alice", "alicepw", chap));
                Assert.Equal(Reject, reply.Code);
                Assert.Equal("Access-Request cannot contain both User-Password and CHAP-Password.", reply.Message());

                reply = nas.Send(nas.Request("carol", null, chap));
                Assert.Equal(Reject, reply.Code);
                Assert.Equal("Access-Request must specify User-Password in this implementation.", reply.Message());
            }
            Nas.WaitOutCache();
        }

        [Fact]
        public void RepeatInsideTheCacheWindowIsDroppedAndServedAfterIt()
        {
            using (var nas = new Nas("127.0.0.1", "testing123"))
            {
                Assert.Equal(Accept, nas.Send(nas.Request("alice", "alicepw")).Code);
                Assert.Null(nas.Send(nas.Request("alice", "alicepw"), 1000));
                // The dropped repeat's packet buffer goes back to the pool.
                var pool = (ObjectPool)typeof(UDPServerService).GetField("packetBufferPool", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(fixture.Server);
                var pooled = pool.Count;
                Assert.Null(nas.Send(nas.Request("alice", "alicepw"), 500));
                Assert.Equal(pooled, pool.Count);
                Nas.WaitOutCache();
                Assert.Equal(Accept, nas.Send(nas.Request("alice", "alicepw")).Code);
            }
            Nas.WaitOutCache();
        }
    }
}
