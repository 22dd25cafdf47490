/*
 * Runs PasslyRadius.exe under mono with each console switch against a private copy of its build
 * output, and checks what it prints and what it leaves in the copy's config. The constructor
 * copies the files and empties the RadiusClients connection string, so each test starts with no
 * clients, and Dispose deletes the copy. StoredSecret reads that string back and decrypts one
 * secret, while Run feeds standard input and collects the output. The interactive add runs inside
 * a tmux pane so the program has a real terminal, and the debug switch is checked by signing in on
 * port 1812.
 */
using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using Pridavex.AuthAnvilOnDemand.AARadius;
using Xunit;

namespace PasslyRadius.Tests
{
    /// <summary>
    /// The console switches, run with mono on a copy of PasslyRadius.exe's build output.
    /// </summary>
    [Collection("server")]
    public class SwitchTests : IDisposable
    {
        private readonly ServerFixture fixture;
        private readonly string folder = Path.Combine(Path.GetTempPath(), "passly-exe-" + Guid.NewGuid().ToString("N"));

        public SwitchTests(ServerFixture fixture)
        {
            this.fixture = fixture;
            // The ExeFolder metadata on this test assembly names the folder whose build output is
            // copied.
            var exeFolder = typeof(SwitchTests).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().Single(a => a.Key == "ExeFolder").Value;
            Directory.CreateDirectory(folder);
            foreach (var file in Directory.GetFiles(exeFolder))
                File.Copy(file, Path.Combine(folder, Path.GetFileName(file)));
            var config = Config();
            // An empty list makes /l print (none) at first and keeps clients from the build output
            // out of each test.
            config.ConnectionStrings.ConnectionStrings["RadiusClients"].ConnectionString = "";
            config.Save(ConfigurationSaveMode.Modified);
        }

        private Configuration Config()
        {
            var map = new ExeConfigurationFileMap { ExeConfigFilename = Path.Combine(folder, "PasslyRadius.exe.config") };
            return ConfigurationManager.OpenMappedExeConfiguration(map, ConfigurationUserLevel.None);
        }

        /// <summary>
        /// The stored secret of a client, decrypted the way RadiusServer reads it; null when the client is not stored.
        /// </summary>
        private string StoredSecret(string ip)
        {
            // Entries are ip|secret pairs separated by semicolons; the first entry with the
            // address is used, and its secret is base64 of DPAPI-encrypted bytes.
            var entry = Config().ConnectionStrings.ConnectionStrings["RadiusClients"].ConnectionString
                .Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries).Select(e => e.Split('|')).FirstOrDefault(e => e[0] == ip);
            if (entry == null)
                return null;
            var dpapi = new DPAPIClass(DPAPIClass.Store.USE_MACHINE_STORE);
            return Encoding.ASCII.GetString(dpapi.Decrypt(Convert.FromBase64String(entry[1]), Encoding.ASCII.GetBytes("ICE")));
        }

        private Process Start(string arguments, bool redirect = true)
        {
            // Starts the copy's exe from its own folder, so it reads and writes the copy's config.
            return Process.Start(new ProcessStartInfo("mono", "PasslyRadius.exe " + arguments)
            {
                WorkingDirectory = folder,
                UseShellExecute = false,
                RedirectStandardInput = redirect,
                RedirectStandardOutput = redirect
            });
        }

        private string Run(string arguments, string input = "")
        {
            using (var process = Start(arguments))
            {
                // Closing standard input after the text gives a prompt an end of input instead of
                // a wait.
                process.StandardInput.Write(input);
                process.StandardInput.Close();
                // Reading all output before WaitForExit keeps the child from blocking on a full
                // pipe; a process still running after 30 seconds fails the test.
                var output = process.StandardOutput.ReadToEnd();
                Assert.True(process.WaitForExit(30000));
                return output;
            }
        }

        [Fact]
        public void AddClientSwitchStoresTheSecretEncryptedAndRefusesBadValues()
        {
            // The escaped quotes reach the program as /ca"IP|secret", the form its help text
            // shows.
            Assert.Contains("Client IP address added to this server.", Run("/ca\\\"127.0.0.55|s3cret\\\""));
            Assert.Equal("s3cret", StoredSecret("127.0.0.55"));
            Assert.DoesNotContain("s3cret", File.ReadAllText(Path.Combine(folder, "PasslyRadius.exe.config")));

            // 256 is out of range for an IPv4 octet; a missing secret and an extra field are
            // refused, and neither stores anything.
            Assert.Contains("Invalid IP address. Aborting.", Run("/ca\\\"127.0.0.256|s3cret\\\""));
            Assert.Contains("Invalid client parameters.", Run("/ca\\\"127.0.0.56\\\""));
            Assert.Contains("Invalid client parameters.", Run("/ca\\\"127.0.0.56|a|b\\\""));
            Assert.Null(StoredSecret("127.0.0.56"));

            // A stored list that cannot be read in full is left as it is.
            var config = Config();
            var unreadable = "127.0.0.57|x;127.0.0.57|y;127.0.0.58|z;";
            config.ConnectionStrings.ConnectionStrings["RadiusClients"].ConnectionString = unreadable;
            config.Save(ConfigurationSaveMode.Modified);
            Assert.Contains("Client IP address could not be added to this server.", Run("/ca\\\"127.0.0.59|s3cret\\\""));
            Assert.Equal(unreadable, Config().ConnectionStrings.ConnectionStrings["RadiusClients"].ConnectionString);
        }

        [Fact]
        public void InteractiveAddReadsTheSecretMaskedFromATerminal()
        {
            var session = "passly-" + Guid.NewGuid().ToString("N");
            Func<string, string> tmux = arguments =>
            {
                using (var process = Process.Start(new ProcessStartInfo("tmux", arguments) { UseShellExecute = false, RedirectStandardOutput = true }))
                {
                    var output = process.StandardOutput.ReadToEnd();
                    process.WaitForExit();
                    return output;
                }
            };
            // A detached 120x30 session gives the program a terminal; sleep 60 keeps the pane open
            // after it exits so its last lines can still be captured.
            tmux($"new-session -d -s {session} -x 120 -y 30 \"cd {folder} && TERM=xterm mono PasslyRadius.exe /a; sleep 60\"");
            try
            {
                Func<string, bool> waitFor = text =>
                {
                    // Polls the pane up to 100 times, 200 ms apart, about 20 seconds, then checks
                    // once more.
                    for (int i = 0; i < 100 && !tmux($"capture-pane -p -t {session}").Contains(text); i++)
                        Thread.Sleep(200);
                    return tmux($"capture-pane -p -t {session}").Contains(text);
                };
                Assert.True(waitFor("IP Address:"));
                tmux($"send-keys -t {session} 127.0.0.66 Enter");
                Assert.True(waitFor("Shared Secret:"));
                // Types a and b, deletes b with backspace, then c and d, so the secret entered is
                // acd while the pane shows stars in place of the characters.
                tmux($"send-keys -t {session} ab BSpace cd Enter");
                Assert.True(waitFor("Client IP address added to this server."));
                Assert.Contains("Shared Secret: ***", tmux($"capture-pane -p -t {session}"));
            }
            finally
            {
                // Killing the session in finally keeps a failed wait from leaving it running.
                tmux($"kill-session -t {session}");
            }
            Assert.Equal("acd", StoredSecret("127.0.0.66"));
        }

        [Fact]
        public void ListSwitchShowsTheRegisteredAddressesOrNone()
        {
            Assert.Contains("(none)", Run("/l"));
            Run("/ca\\\"127.0.0.57|one\\\"");
            Run("/ca\\\"127.0.0.58|two\\\"");
            var output = Run("/l");
            Assert.Contains("Registered IPs", output);
            Assert.Contains("127.0.0.57", output);
            Assert.Contains("127.0.0.58", output);
            Assert.DoesNotContain("(none)", output);
        }

        [Fact]
        public void RemoveSwitchesRemoveARegisteredClientOnly()
        {
            Run("/ca\\\"127.0.0.59|one\\\"");
            Run("/ca\\\"127.0.0.60|two\\\"");
            Assert.Contains("This client IP address has been removed from this server.", Run("/cr\\\"127.0.0.59\\\""));
            // /r reads the address from standard input.
            Assert.Contains("This client IP address has been removed from this server.", Run("/r", "127.0.0.60\n"));
            Assert.Null(StoredSecret("127.0.0.59"));
            Assert.Null(StoredSecret("127.0.0.60"));
            Assert.Contains("This client IP address is not registered with this server.", Run("/cr\\\"127.0.0.59\\\""));
            Assert.Contains("Invalid IP address. Aborting.", Run("/r", "localhost\n"));

            // Inside another host process the removal still edits PasslyRadius.exe.config.
            var stored = Settings.GetRADIUSClients();
            try
            {
                Settings.SetRADIUSClients("127.0.0.61", "x");
                Assert.True(Settings.RemoveRADIUSClient("127.0.0.61"));
                Assert.False(Settings.GetRADIUSClients().ContainsKey("127.0.0.61"));
            }
            finally
            {
                Settings.SetRADIUSClients(stored);
            }
        }

        [Fact]
        public void HelpSwitchListsTheSwitches()
        {
            var output = Run("/?");
            Assert.Contains("PasslyRadius.exe [/i|/u|/l|/a|/ca|/r|/cr]", output);
            Assert.Contains("/cr\"[IP]\"", output);
        }

        [Fact]
        public void DebugSwitchRunsTheServerOnPort1812()
        {
            // Registers the copy's config with the tenant stub so the debug server can sign users
            // in.
            PasslyStub.Program.Register(Path.Combine(folder, "PasslyRadius.exe.config"), ServerFixture.Prefix, fixture.TenantFile);
            // Output is not redirected, because the server runs until killed and nothing here
            // reads it.
            using (var process = Start("/d", false))
            using (var nas = new Nas("127.0.0.1", "testing123"))
            {
                try
                {
                    Reply reply = null;
                    // Retries up to 30 times with a one-second timeout while the child starts
                    // listening on 1812.
                    for (int i = 0; i < 30 && reply == null; i++)
                        reply = nas.Send(nas.Request("carol", "carolpw"), 1000, 1812);
                    Assert.Equal(2, reply.Code);
                }
                finally
                {
                    // Kill in finally stops the server even when no reply came.
                    process.Kill();
                }
            }
        }

        public void Dispose()
        {
            Directory.Delete(folder, true);
        }
    }
}
