/*
 * Sends log text to a per-application file, the Windows event log and, optionally, the colored
 * console, and can write a full-memory minidump of the process next to the log file. The static
 * constructor runs once. It records the process id, builds the file name from the entry assembly
 * and the UTC hour at startup, and opens the event log. It then creates an internal logger for the
 * class's own messages. Instance methods tag text with their source and pass it through Write or
 * WriteLine into the shared static file path, and the static Log overloads do the same under the
 * source "Application". File output happens only while Enabled holds, which by default follows
 * Level > 0.
 */
using Microsoft.Win32.SafeHandles;
using System;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;

namespace Pridavex.AuthAnvil.AgentServices.Diagnostics
{
    [ExcludeFromCodeCoverage]
    public class Logger
    {
        #region Members
        /// <summary>
        /// Source registered under the EVENT_LOG_NAME log; the two are always used as a pair when
        /// the event log is opened or created.
        /// </summary>
        private const string EVENT_SOURCE = "Agents";
        private const string EVENT_LOG_NAME = "Pridavex";
        /// <summary>
        /// Tagged "EventLog" and assigned near the end of the static constructor; Level's setter
        /// and both Log overloads write through it.
        /// </summary>
        private static readonly Logger INTERNAL_LOGGER;

        /// <summary>
        /// Stays null if the EventLog constructor throws, so every event-log write checks for null
        /// first.
        /// </summary>
        private static readonly EventLog log = null;
        /// <summary>
        /// Never reassigned, so LogPath always falls back to the entry assembly's "logs" folder or
        /// a temp folder.
        /// </summary>
        private static readonly string logPath = "";
        /// <summary>
        /// Fixed at startup: an entry assembly agent.exe started during the 14:00 UTC hour gives a
        /// name ending in "T14.log", and the process keeps appending to that one file.
        /// </summary>
        private static readonly string currentLogName;

        /// <summary>
        /// Written into every file line and into minidump file names.
        /// </summary>
        private static readonly int ProcessId;

        private readonly string logSource;
        #endregion Members

        static Logger()
        {
            using (var process = Process.GetCurrentProcess())
            {
                Logger.ProcessId = process.Id;
            }

            var assembly = System.Reflection.Assembly.GetEntryAssembly();
            var logAppName = default(string);
            if (assembly != null)
            {
                logAppName = assembly.Location;
            }

            // Location can be empty even when an assembly is found, so both cases fall back to a
            // fixed name.
            if (string.IsNullOrWhiteSpace(logAppName))
            {
                logAppName = "unknown.exe";
            }
            var thisAppName = Path.GetFileNameWithoutExtension(logAppName);

            var currentDate = DateTime.UtcNow.ToString("yyyy-MM-ddTHH");
            currentLogName = $"{thisAppName}-{currentDate}.log";
            try
            {
                log = new EventLog(EVENT_LOG_NAME, ".", EVENT_SOURCE);
                if (!EventLog.Exists(EVENT_LOG_NAME))
                {
                    // Writing an entry through the source-bound EventLog makes the framework
                    // register the source and create the log when it is missing.
                    log.WriteEntry("Creating event log");
                }
                if (!EventLog.SourceExists(EVENT_SOURCE))
                {
                    EventLog.CreateEventSource(EVENT_SOURCE, EVENT_LOG_NAME);
                }
            } catch (Exception ex)
            {
                // Failures are only printed; log keeps whatever was assigned before the throw, so
                // it may be null or usable.
                Console.WriteLine("Logger .cctor failed: " + ex);
            }

            INTERNAL_LOGGER = new Logger("EventLog");
            
            // Reading LogPath creates the log directory as a side effect.
            Console.WriteLine("Logging to: " + Logger.LogPath);
        }

        public Logger(string source)
        {
            // Empty and whitespace-only names are rejected with the same exception as null.
            if (string.IsNullOrWhiteSpace(source))
            {
                throw new
                    ArgumentNullException(nameof(source));
            }
            this.logSource = source;

            if (Logger.IsDebug)
            {
                WriteLine("Starting new logger " + source);
            }
        }

        /// <summary>
        /// Thresholds used in this class: above 0 turns on file output unless Enabled was set,
        /// above 3 lets instance messages reach the event log, above 5 logs new loggers, and 1 or
        /// less blocks minidumps.
        /// </summary>
        private static int logLevel;

        public static int Level
        {
            get { return logLevel; }
            set
            {
                logLevel = value;
                // Reaches the file only if Enabled is already true at this point.
                INTERNAL_LOGGER.WriteLine("LogLevel set to " + logLevel);
            }
        }

        private static bool enabled;
        private static bool enabledSet;

        public static bool Enabled
        {
            // Once assigned, Enabled ignores Level; until then Level 2 means on and Level 0 means
            // off.
            get { return enabledSet ? enabled : Logger.Level > 0; }
            set
            {
                // The message is logged before the field changes, so its file copy is written only
                // if logging was already on through Level; the event-log copy does not depend on
                // Enabled.
                if (!enabled && value)
                {
                    Logger.Log("Logger has been enabled and is writing to: " + LogPath);
                }
                enabled = value;
                enabledSet = true;
            }
        }
        public static bool IsVerbose
        { get { return Logger.Level > 3; } }
        public static bool IsDebug
        { get { return Logger.Level > 5; } }

        public static bool ConsoleOut { get; set; } = false;

        /// <summary>
        /// Only affects Exception(string) output, which needs both this and ConsoleOut.
        /// </summary>
        public static bool ConsoleErrors { get; set; } = false;

        public static void Log(string p, Exception e)
        {
            var text = string.Format("{0}\r\n\r\nException: {1}", p, e);
            try
            {
                // Unlike instance writes, this ignores Level and writes whenever the event log
                // opened; only SecurityException is swallowed.
                if (log != null)
                {
                    log.WriteEntry(text, EventLogEntryType.Error);
                }
            }
            catch (System.Security.SecurityException)
            {
                // ignore as we already log to File
            }
            // With file output on, the text is written twice: once as Information tagged
            // [EventLog], and once as Error tagged [Application].
            Logger.INTERNAL_LOGGER.WriteLine(text);
            LogToFile(text, "Error", "Application");
        }

        public static void Log(string p)
        {
            try
            {
                if (log != null)
                {
                    log.WriteEntry(p);
                }
            }
            catch (System.Security.SecurityException)
            {
                // ignore as we already log to File
            }

            Logger.INTERNAL_LOGGER.WriteLine(p);
            LogToFile(p, "Information", "Application");
        }

        public void Good(string p, params object[] parms)
        {
            Write(p, EventLogEntryType.Information, ConsoleColor.Green, false, parms);
        }

        private void Write(string p, EventLogEntryType eventLogEntryType, ConsoleColor consoleColor, bool exception = false, params object[] parms)
        {
            // With ConsoleOut true, an exception message prints only if ConsoleErrors is also
            // true; other messages print whenever ConsoleOut is true.
            bool writeToConsole = ConsoleOut && (!exception || ConsoleErrors);

            if (writeToConsole)
            {
                // Ends any line of progress dots so the message starts on a new line.
                this.ResetSpin();
            }

            // Formats only when arguments are given, so braces in a plain message are left
            // untouched.
            var text = parms != null && parms.Length > 0 ? string.Format(p, parms) : p;

            // LogToFileUnsafe finds this tag and does not add the source a second time.
            text = string.Format("[{0}] {1}", logSource, text);
            try
            {
                // Instance messages reach the event log only when Level is above 3.
                if (Logger.log != null && Logger.IsVerbose)
                {
                    Logger.log.WriteEntry(text, eventLogEntryType);
                }
            }
            catch (System.Security.SecurityException)
            {
                // A permission failure is recorded in the file as a FailureAudit line instead.
                this.LogToFile("Could not write to event log because of a permissions issue.",
                    EventLogEntryType.FailureAudit.ToString());
            }

            if (writeToConsole)
            {
                Console.ForegroundColor = consoleColor;
                Console.WriteLine(text);
                Console.ResetColor();
            }

            this.LogToFile(text, eventLogEntryType.ToString());
        }

        private void ResetSpin()
        {
            if (this.spinning)
            {
                this.spinning = false;
                Console.WriteLine();
            }
        }

        /// <summary>
        /// Set by Spin and cleared by the next console write, which first ends the dot line.
        /// </summary>
        private bool spinning;

        public void Spin()
        {
            // Marks the dot line even when ConsoleOut is off; the next console write then ends it
            // with an empty line.
            spinning = true;
            if (ConsoleOut)
            {
                Console.Write(".");
            }
        }

        public event UnhandledExceptionEventHandler OnException;

        /// <summary>
        /// Order for an exception that wraps one inner exception: the handler runs for the outer,
        /// then for the inner, then the inner's text is written, and the outer's full text is
        /// written last.
        /// </summary>
        public void Exception(Exception ex)
        {
            if (OnException != null)
            {
                // Raised with IsTerminating false for each exception visited, outer before inner.
                OnException.Invoke(this, new UnhandledExceptionEventArgs(ex, false));
            }

            // Inner exceptions of an aggregate are visited here; its InnerException is the first
            // of them, so it is not visited again.
            if (ex is AggregateException)
            {
                foreach (var innerEx in (ex as AggregateException).InnerExceptions)
                {
                    this.Exception(innerEx);
                }
            }
            else if (ex.InnerException != null)
            {
                this.Exception(ex.InnerException);
            }
            // ToString of the outer exception already includes its inner exceptions, so their text
            // also appears again here.
            this.Exception(ex.ToString());
        }

        public void Exception(string p)
        {
            this.Write(p, EventLogEntryType.Error, ConsoleColor.Red, true);
        }

        public void Bad(string p, params object[] parms)
        {
            Write(p, EventLogEntryType.Error, ConsoleColor.Red, false, parms);
        }

        public void Warn(string p, params object[] parms)
        {
            Write(p, EventLogEntryType.Warning, ConsoleColor.Yellow, false, parms);
        }

        public void WriteLine(string p)
        {
            // Unlike Write, this never touches the event log and ignores Level; only Enabled gates
            // its file copy.
            var line = string.Format("[{0}] {1}", logSource, p);
            if (ConsoleOut)
            {
                this.ResetSpin();
                // A blank message prints an empty console line, but the file still gets a line
                // containing just the tag.
                if (string.IsNullOrWhiteSpace(p))
                {
                    Console.WriteLine();
                }
                else
                {
                    Console.WriteLine(line);
                }
            }
            this.LogToFile(line, "Information");
        }

        public void WriteLine()
        {
            this.WriteLine("");
        }

        public void WriteLine(string p, params object[] parms)
        {
            // Always formats, so braces in p must be valid format placeholders even when no
            // arguments are passed.
            this.WriteLine(string.Format(p, parms));
        }

        private void LogToFile(string logLine, string type)
        {
            LogToFile(logLine, type, logSource);
        }

        /// <summary>
        /// Errors from the file write are reported only to the event log; if log is null they are
        /// dropped.
        /// </summary>
        private static void LogToFile(string logLine , string type, string logSource)
        {
            try
            {
                LogToFileUnsafe(logLine, type, logSource);
            }
            catch (Exception ex)
            {
                var text = "Failed writing to log: " + ex;
                if (log != null)
                {
                    log.WriteEntry(text, EventLogEntryType.Error);
                }
            }
        }

        public static string LogPath
        {
            get
            {
                var path = logPath;
                if (string.IsNullOrWhiteSpace(path))
                {
                    var assembly = System.Reflection.Assembly.GetEntryAssembly();
                    if (assembly != null) {
                        path = Path.Combine(Path.GetDirectoryName(assembly.Location), "logs");
                    } else {
                        path = Path.Combine(Path.GetTempPath(),"authavil-telemetry-logs");
                    }
                }
                // Checked on every call, so a deleted log directory is recreated on the next
                // write.
                if (!Directory.Exists(path))
                {
                    Directory.CreateDirectory(path);
                }

                return Path.Combine(path, currentLogName);
            }
        }

        private static void LogToFileUnsafe(string text, string type, string logSource)
        {
            // Every file write passes through here, so Enabled gates all file output in one place.
            if (!Enabled)
            {
                return;
            }

            var datePrefix = DateTime.UtcNow.ToString(CultureInfo.InvariantCulture);

            var source = "";
            // Text from Write already holds "[Svc]" for source Svc, so no tag is added; Log's
            // "Application" text gets " [Application] ".
            if (!text.Contains("[" + logSource + "]"))
            {
                source = "[" + logSource + "]";
            }

            // The tag is always built without spaces, so both pads apply, giving "[date] [Error]
            // [1234]  [Application] text" with two spaces before the tag.
            if (!string.IsNullOrWhiteSpace(source))
            {
                if (!source.StartsWith(" "))
                {
                    source = " " + source;
                }

                if (!source.EndsWith(" "))
                {
                    source += " ";
                }
            }

            var logLine = string.Format("[{0}] [{1}] [{2}] {3}{4}" + Environment.NewLine, datePrefix, type, ProcessId, source, text);
            // Each line opens, appends to and closes the file at the current LogPath.
            File.AppendAllText(Logger.LogPath, logLine);
        }

        private static readonly object _lockMiniDump = new object();

        /// <summary>
        /// Append a minidump (for debugging) for this process to the log directory.
        /// If it is disabled, do nothing.
        /// </summary>
        /// <returns>The file created.</returns>
        public static string PanicCreateMiniDump(Exception ex = null)
        {
            // Logger.Level = 0 means the logger is disabled - and should not be writing to file.
            // so we should not be creating the mini dump
            if (Logger.Level <= 1)
            {
                INTERNAL_LOGGER.WriteLine("!!!PanicCreateMiniDump disabled. LogLevel needs to be Verbose or higher!!!");
                return null;
            }

            // Generate a unique filename for the dump
            string filename = null;
            // Probing gives "<log>.1234-.mdmp" first, then "<log>.1234-1.mdmp", "-2" and so on
            // until a name is free.
            int iFileAddition = 0;
            do
            {
                string additionPart = "";
                if (iFileAddition > 0)
                    additionPart = iFileAddition.ToString();

                filename = LogPath + "." + ProcessId + "-" +
                           additionPart + ".mdmp";
                iFileAddition++;
            } while (File.Exists(filename));

            INTERNAL_LOGGER.WriteLine("PanicCreateMiniDump: " + filename);

            lock (_lockMiniDump)
            {
                try
                {
                    return CreateMiniDump(ex, filename);
                }
                catch (Exception excep)
                {
                    // A failed dump is logged through the internal logger, and the method returns
                    // null.
                    INTERNAL_LOGGER.Bad("Minidump generation failed with exception: " + excep.Message);
                    INTERNAL_LOGGER.Exception(excep);
                }
            }
            return null;
        }

        private static string CreateMiniDump(Exception ex, string fileName)
        {
            using (var dumpFile = new FileStream(fileName,
                    FileMode.Create, FileAccess.ReadWrite, FileShare.Write))
            {
                SafeFileHandle handle = dumpFile.SafeFileHandle;

                // The exception object is not passed on; a non-null ex only asks MiniDump.Write to
                // include the current exception pointers.
                MiniDump.Write(handle,
                            MiniDump.DumpOptions.WithFullMemory,
                            ex == null ? MiniDump.ExceptionInfo.None : MiniDump.ExceptionInfo.Present);
            }

            return fileName;
        }
    }
}
