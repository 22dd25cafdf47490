using System;
using Pridavex.AuthAnvil.AgentServices.Diagnostics;

namespace DiagnosticsExample
{
    /// <summary>
    /// A short example of the diagnostics library: a Logger for one source writing to the console and its log file,
    /// an exception with an inner one, and a minidump.
    /// </summary>
    public static class Program
    {
        public static void Main()
        {
            var logger = new Logger("Example");
            Logger.Level = 4;
            Logger.ConsoleOut = true;

            logger.Good("Started with level {0}", Logger.Level);
            logger.Warn("Disk {0} is {1}% full", "C:", 91);
            logger.Bad("Could not reach {0}", "the server");
            logger.WriteLine("A plain line with {braces}");

            try
            {
                throw new InvalidOperationException("The update failed.", new TimeoutException("The server did not answer."));
            }
            catch (Exception ex)
            {
                logger.Exception(ex);
            }

            var dump = Logger.PanicCreateMiniDump();
            Console.WriteLine("Log file: " + Logger.LogPath);
            Console.WriteLine("Minidump: " + (dump ?? "(none)"));
        }
    }
}
