/*
 * Static logging front end that filters messages by a level read once from the LogLevel app
 * setting. The static constructor reads LogLevel first, which parses and caches the setting, and
 * enables the shared logger only for levels 0 and up. LogEvent skips messages above that level
 * and, if a write fails, prints the exception and any inner one to the console before rethrowing.
 */
using System.Diagnostics;

namespace Pridavex.AuthAnvilOnDemand.AARadius
{
	internal static class Log
	{
		private static readonly Pridavex.AuthAnvil.AgentServices.Diagnostics.Logger logger;

		private static int logLevel;
		private static bool logLevelSet;

        static Log()
		{
			// LogLevel >= 0 enables the logger, -1 disables it
			logger = new Pridavex.AuthAnvil.AgentServices.Diagnostics.Logger("PASSLYRADIUS");
			Pridavex.AuthAnvil.AgentServices.Diagnostics.Logger.Enabled = LogLevel >= 0;
		}

        public static bool IsDebug
		{
			get
			{
				return LogLevel >= 9;
			}
		}

		public static int LogLevel
		{
			get
			{
				if (!logLevelSet)
				{
					string level = null;
					try
					{
						level = System.Configuration.ConfigurationManager.AppSettings["LogLevel"];
					}
					catch (System.Exception)
					{
					}

					// Blank, missing or non-numeric values, or an unreadable configuration, fall
					// back to level 0.
					if (string.IsNullOrWhiteSpace(level) || !int.TryParse(level, out logLevel))
					{
						logLevel = 0;
					}

					logLevelSet = true;
				}

				return logLevel;
			}
		}

		public static void Exception(System.Exception ex)
		{
			logger.Exception(ex);
		}

		public static void LogEvent(string msg, EventLogEntryType evtType, int logLevel = 0)
		{
			if (logLevel > LogLevel) return; // cheap exit if disabled

			try
			{
				logger.WriteLine(msg);
			}
			catch (System.Exception ex)
			{
				System.Console.WriteLine(ex);

				if (ex.InnerException != null)
				{
					System.Console.WriteLine(ex.InnerException);
				}

				throw;
			}
		}
	}
}
