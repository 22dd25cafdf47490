/*
 * Entry point for a program that either performs a one-off console command or runs as the RADIUS
 * Windows service. Main narrows the TLS protocol set, hooks unhandled-exception logging and passes
 * the arguments to ParseArgs; a recognized switch runs its command and ends the process. With no
 * argument, or an unrecognized one, Main reads the listening port and optional bind address from
 * app settings and starts a RadiusAuthServer under the service controller. The client commands
 * check IPv4 addresses with one regex and store or remove each client's shared secret through
 * Settings, encrypting the secret with DPAPI before storing it.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Net.Http;
using System.Collections.Generic;
using System.Configuration.Install;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Reflection;
using System.ServiceProcess;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace Pridavex.AuthAnvilOnDemand.AARadius
{
    static class Program
    {
        private const string legacyServiceName = "AARadius";
        private const string serviceName = "PasslyRadius";

        static void Main(string[] args)
        {
            // Enable TLS 1.2 protocol.
            ServicePointManager.SecurityProtocol &= ~SecurityProtocolType.Ssl3;
            // SSL 3.0, TLS 1.0 and TLS 1.1 are cleared from the process-wide flags and TLS 1.2 is
            // added. Any other flags already set stay as they were, and the setting applies to
            // connections opened afterwards.
            ServicePointManager.SecurityProtocol &= ~SecurityProtocolType.Tls;
            ServicePointManager.SecurityProtocol &= ~SecurityProtocolType.Tls11;
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            // The handler only logs the exception; it cannot stop the process from terminating.
            AppDomain.CurrentDomain.UnhandledException += (s, e) =>
            {
                Log.Exception(e.ExceptionObject as Exception);
            };

            try
            {
                // A true result means a console command ran, so the service is not started.
                if (ParseArgs(args))
                    return;
            }
            catch (InstallException ex)
            {
                W(ex.Message);
                Log.LogEvent(ex.Message, EventLogEntryType.Error, 0);
                // An install error ends the process with its own exit code instead of falling
                // through to the service start.
                Environment.Exit(ExitCodes.InstallError);
            }

            string sPort = null;
            // This default is always overwritten: TryParse sets port to 0 on failure, and that
            // case returns before the server is built.
            int port = 1812;
            IPAddress bindAddress = null;

            Settings.EncryptConnectionStringSection();

            RadiusAuthServer service;
            try
            {
                sPort = System.Configuration.ConfigurationManager.AppSettings["RadiusAuthPort"];
            }
            catch (Exception ex)
            {
                EventLog.WriteEntry("AA Radius Server", "An Exception occurred in PridavexRadius.Main():\n\n" + ex.Message, EventLogEntryType.Error);
                return;
            }

            // A missing key gives a null sPort, and TryParse(null) returns false, so a missing
            // port and a non-numeric port both stop startup here.
            if (!int.TryParse(sPort, out port))
            {
                EventLog.WriteEntry("Pridavex Radius Server", "RadiusAuthPort property must be defined in config.", EventLogEntryType.Error);
                return;
            }

            try
            {
                // An empty or missing BindIP means the server listens on all IPv4 interfaces. An
                // unparsable value is logged and also falls back to IPAddress.Any rather than
                // stopping startup.
                string bindIP = System.Configuration.ConfigurationManager.AppSettings["BindIP"];
                if (!string.IsNullOrEmpty(bindIP))
                {

                    bindAddress = IPAddress.Parse(bindIP);
                    EventLog.WriteEntry("Pridavex Radius Server", $"Binding RADIUS server to the configured IP of '{bindIP}'.", EventLogEntryType.Information);
                }
                else
                {
                    bindAddress = IPAddress.Any;
                }
            }
            catch (Exception ex)
            {
                EventLog.WriteEntry("Pridavex Radius Server", $"Exception while trying to parse binding IP. Error: {ex.Message}", EventLogEntryType.Error);
                bindAddress = IPAddress.Any;
            }

            service = new RadiusAuthServer(bindAddress, port);
            // ServiceBase.Run blocks while the service controller runs the service.
            ServiceBase.Run(new ServiceBase[] { service });
        }

        /// <summary>
        /// Writes each message to the console and also to the event log, so command output is kept
        /// in the log too.
        /// </summary>
        static void W(string message)
        {
            Console.WriteLine(message);
            Log.LogEvent("Console: " + message, EventLogEntryType.Information, 5);
        }

        /// <summary>
        /// Parses the arguments, returns a value indicating whether the program should terminate.
        /// </summary>
        /// <param name="args"></param>
        /// <returns></returns>
        static bool ParseArgs(string[] args)
        {
            foreach (var arg in args)
            {
                switch (arg)
                {
                    case "/i":
                        InstallService();
                        return true;
                    case "/u":
                        UninstallService();
                        return true;
                    case "/upgrade":
                        UpgradeService();
                        return true;
                    case "/a":
                        AddClient();
                        return true;
                    case "/r":
                        RemoveClient();
                        return true;
                    case "/l":
                        ListClients();
                        return true;
                    case "/stop":
                        StopService();
                        return true;
                    case "/?":
                        ShowHelp();
                        return true;
                    case "/d":
                        Debug();
                        return true;
                }

                if (arg.StartsWith("/ca"))
                {
                    AddClient(arg.Substring(3, arg.Length - 3));
                    return true;
                }
                if (arg.StartsWith("/cr"))
                {
                    RemoveClient(arg.Substring(3, arg.Length - 3));
                    return true;
                }

                // An unrecognized first argument does not stop startup; Main goes on to run the
                // service as if no argument had been given.
                return false;
            }

            return false;
        }

        private static void StopService()
        {
            // Stop only sends the request and returns without waiting for the service to reach the
            // stopped state.
            ServiceController service = new ServiceController(serviceName);

            if (service.Status == ServiceControllerStatus.Running)
                service.Stop();
        }

        /// <summary>
        /// Runs the server in the current console process on all interfaces and port 1812, ignoring
        /// the configured port and bind address. The event is never set, so the thread waits until
        /// the process is ended.
        /// </summary>
        private static void Debug()
        {
            ManualResetEvent stopEvent = new ManualResetEvent(false);
            RadiusAuthServer server = new RadiusAuthServer(IPAddress.Any, 1812);
            server.Start();
            stopEvent.WaitOne();
        }

        private static void InstallService()
        {
            // InstallHelper runs the installer classes of the assembly found at this executable's
            // path.
            if (!IsServiceInstalled(serviceName))
            {
                ManagedInstallerClass.InstallHelper(new[] { Assembly.GetExecutingAssembly().Location });
                W("Service was successfully installed");

            }
            else
            {
                W("This service is already installed");
            }

            // The service is started even when it was already installed, unless it is already
            // running.
            ServiceController service = new ServiceController(serviceName);
            if (service.Status != ServiceControllerStatus.Running)
                service.Start();
        }

        private static bool IsServiceInstalled(string serviceName)
        {
            // Compares service names exactly, so the match is case-sensitive.
            return ServiceController.GetServices().Where(s => s.ServiceName == serviceName).FirstOrDefault() != null;
        }

        private static void UninstallService()
        {
            if (!IsServiceInstalled(serviceName))
            {
                W("This service was not installed");
                return;
            }

            ServiceController service = new ServiceController(serviceName);
            // A running service is stopped before uninstalling, but Stop does not wait for it to
            // finish stopping.
            if (service.Status == ServiceControllerStatus.Running)
                service.Stop();

            ManagedInstallerClass.InstallHelper(new[] { "/u", Assembly.GetExecutingAssembly().Location });
            W("Service was successfully uninstalled");
        }

        /// <summary>
        /// Only removes the service under the legacy name, if present; it neither installs nor
        /// starts the current service.
        /// </summary>
        private static void UpgradeService()
        {
            //  If the Legacy service (AARadius) is installed, uninstall that one only.
            if (IsServiceInstalled(legacyServiceName))
            {
                System.ServiceProcess.ServiceInstaller ServiceInstallerObj = new System.ServiceProcess.ServiceInstaller();
                System.Configuration.Install.InstallContext Context = new System.Configuration.Install.InstallContext();
                ServiceInstallerObj.Context = Context;
                ServiceInstallerObj.ServiceName = legacyServiceName;
                // Uninstalls with a null saved state and an empty InstallContext, relying on the
                // service name alone to find what to remove.
                ServiceInstallerObj.Uninstall(null);
            }
        }

        private static void ListClients()
        {
            var clients = Settings.GetRADIUSClients();
            
            W("Registered IPs");
            W("--------------");

            // null: the stored list could not be read in full, and the event log says why.
            if (clients == null)
            {
                W("(the stored list could not be read)");
            }
            else if (clients.Count > 0)
            {
                foreach (var client in clients)
                {
                    W(client.Key);
                }
            }
            else
            {
                W("(none)");
            }
        }

        private static void AddClient()
        {
            Console.Write("IP Address: ");
            string ip = Console.ReadLine();

            Regex regex = new Regex(@"^(25[0-5]|2[0-4][0-9]|[01]?[0-9][0-9]?)(\.(25[0-5]|2[0-4][0-9]|[01]?[0-9][0-9]?)){3}$");

            if (!regex.IsMatch(ip))
            {
                W("Invalid IP address. Aborting.");
                return;
            }

            Console.Write("Shared Secret: ");
            // The secret is typed without echo; see ReadSecret.
            string secret = ReadSecret();
            AddClient(ip, secret);
        }

        private static void AddClient(string arg)
        {
            // Quotes are removed anywhere in the argument before it is split on '|', and empty
            // pieces are dropped, so exactly one IP and one secret must remain. A secret
            // containing '|' or '"' therefore cannot be passed this way.
            arg = arg.Replace("\"", "");
            string[] tokens = arg.Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries);
            if (tokens.Length == 2)
            {
                AddClient(tokens[0], tokens[1]);
            }
            else
            {
                W("Invalid client parameters.");
            }
        }

        private static void AddClient(string clientIP, string secret)
        {
            Regex regex = new Regex(@"^(25[0-5]|2[0-4][0-9]|[01]?[0-9][0-9]?)(\.(25[0-5]|2[0-4][0-9]|[01]?[0-9][0-9]?)){3}$");
            if (!regex.IsMatch(clientIP))
            {
                W("Invalid IP address. Aborting.");
                return;
            }

            // DPAPI with the machine store lets any account on this machine decrypt the value but
            // not another machine. The same second argument to Encrypt must be supplied again to
            // decrypt it.
            DPAPIClass dpapi = new DPAPIClass(DPAPIClass.Store.USE_MACHINE_STORE);
            // Encoding.ASCII turns any non-ASCII character of the secret into '?', so such a
            // secret is stored altered.
            byte[] enctext = dpapi.Encrypt(ASCIIEncoding.ASCII.GetBytes(secret), ASCIIEncoding.ASCII.GetBytes("ICE"));
            if (!Settings.SetRADIUSClients(clientIP, Convert.ToBase64String(enctext)))
            {
                W("Client IP address could not be added to this server.");
                return;
            }

            W("Client IP address added to this server.");
        }

        private static void RemoveClient()
        {
            Console.Write("IP Address: ");
            RemoveClient(Console.ReadLine());
        }

        private static void RemoveClient(string arg)
        {
            arg = arg.Replace("\"", "");
            string clientIP = arg;

            // Echoes the IP after the quotes are stripped, so the user sees exactly what is
            // validated.
            W(clientIP);

            Regex regex = new Regex(@"^(25[0-5]|2[0-4][0-9]|[01]?[0-9][0-9]?)(\.(25[0-5]|2[0-4][0-9]|[01]?[0-9][0-9]?)){3}$");
            if (!regex.IsMatch(clientIP))
            {
                W("Invalid IP address. Aborting.");
                return;
            }

            // A false result from Settings is reported as the IP not being registered.
            if (!Settings.RemoveRADIUSClient(clientIP))
            {
                W("This client IP address is not registered with this server.");
                return;
            }

            W("This client IP address has been removed from this server.");
        }

        private static string ReadSecret()
        {
            // Reads keys without echo until Enter, printing '*' for each key kept. Backspace on an
            // empty secret does nothing.
            string pass = "";
            ConsoleKeyInfo key = Console.ReadKey(true);
            while (key.Key != ConsoleKey.Enter)
            {
                if (key.Key != ConsoleKey.Backspace)
                {
                    Console.Write("*");
                    pass += key.KeyChar;
                }
                else if (key.Key == ConsoleKey.Backspace && !String.IsNullOrEmpty(pass))
                {
                    pass = pass.Substring(0, pass.Length - 1);
                    int position = Console.CursorLeft;
                    // Backspace moves the cursor one column left, blanks the star and moves back
                    // again, which assumes the star sits on the current console line.
                    Console.SetCursorPosition(position - 1, Console.CursorTop);
                    Console.Write(" ");
                    Console.SetCursorPosition(position - 1, Console.CursorTop);
                }
                key = Console.ReadKey(true);
            }

            Console.WriteLine();
            return pass;
        }

        private static void ShowHelp()
        {
            // Help text goes through W, so it is also written to the event log.
            W("This service accepts RADIUS requests and sends them to Passly for authentication.\n");
            W("  PasslyRadius.exe [/i|/u|/l|/a|/ca|/r|/cr]");
            W("    /i \t\t Install the server into the service manager");
            W("    /u \t\t Uninstall the server from the service manager");
            W("    /l \t\t List the IP addresses of currently registered Radius clients");
            W("    /a \t\t Add a new radius client to this server");
            W("    /ca\"[IP]|[SharedSecret]\" \t\t Add a new radius client to this server");
            W("    /r \t\t Remove an existing radius client from this server");
            W("    /cr\"[IP]\" \t\t Remove an existing radius client from this server"); 
        }



    }
}
