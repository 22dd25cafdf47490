/*
 * Tests the shared static Logger by writing real lines to its log file and reading them back. Each
 * test gets a new instance, so the fields below capture Enabled and Level on construction and
 * Dispose restores them, keeping one test's settings out of the next. Lines filters the whole file
 * by this instance's own source tag, so lines from other tests or earlier runs never count.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using Pridavex.AuthAnvil.AgentServices.Diagnostics;
using Xunit;

namespace PasslyRadius.Tests
{
    /// <summary>
    /// The diagnostics library's Logger: its file lines, when it writes, exceptions and the minidump.
    /// </summary>
    public class LoggerTests : IDisposable
    {
        /// <summary>
        /// Logger's Enabled and Level are static and shared by every test, so the values from
        /// before the test are kept here for Dispose.
        /// </summary>
        private readonly bool enabled = Logger.Enabled;
        private readonly int level = Logger.Level;
        /// <summary>
        /// A new tag for each test instance, for example "T" plus 32 hex digits, so Lines finds
        /// only what this test wrote.
        /// </summary>
        private readonly string source = "T" + Guid.NewGuid().ToString("N");

        private string[] Lines()
        {
            return File.ReadAllLines(Logger.LogPath).Where(l => l.Contains(source)).ToArray();
        }

        [Fact]
        public void LineIsWrittenInTheFileLayoutWithTheSourceTagOnce()
        {
            Logger.Enabled = true;
            var logger = new Logger(source);
            logger.WriteLine("plain {0}", 1);
            logger.Warn("warned {0}", 2);

            var lines = Lines();
            Assert.Equal(2, lines.Length);
            // The expected layout is a bracketed first field, the level name, a bracketed number,
            // the tag, then the message with its arguments filled in.
            Assert.Matches(@"^\[[^\]]+\] \[Information\] \[\d+\] \[" + source + @"\] plain 1$", lines[0]);
            Assert.Matches(@"^\[[^\]]+\] \[Warning\] \[\d+\] \[" + source + @"\] warned 2$", lines[1]);
            // The tag must appear exactly once in each line, so the source is not written twice.
            Assert.All(lines, l => Assert.Single(Regex.Matches(l, Regex.Escape("[" + source + "]")).Cast<Match>()));
        }

        [Fact]
        public void EnabledFollowsLevelUntilSet()
        {
            // Clears the private static enabledSet flag by reflection, so Enabled is again taken
            // from Level: level 0 gives false and level 1 gives true.
            typeof(Logger).GetField("enabledSet", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false);
            Logger.Level = 0;
            Assert.False(Logger.Enabled);
            new Logger(source).WriteLine("while disabled");
            Logger.Level = 1;
            Assert.True(Logger.Enabled);

            // Once Enabled is set directly, it stays false even after Level is raised to 5.
            Logger.Enabled = false;
            Logger.Level = 5;
            Assert.False(Logger.Enabled);
            // Neither the line written at level 0 nor anything after it reached the file.
            Assert.Empty(Lines());
        }

        [Fact]
        public void ExceptionLogsItsInnerExceptions()
        {
            Logger.Enabled = true;
            var logger = new Logger(source);
            // Two inner exceptions, the first with its own inner one; the checks expect a line for
            // the deepest, for the second and for the outer exception.
            logger.Exception(new AggregateException(new InvalidOperationException("first", new TimeoutException("deepest")), new ArgumentException("second")));

            var lines = Lines();
            Assert.Contains(lines, l => l.Contains("[Error]") && l.EndsWith("System.TimeoutException: deepest"));
            Assert.Contains(lines, l => l.EndsWith("System.ArgumentException: second"));
            Assert.Contains(lines, l => l.Contains("System.AggregateException"));
        }

        [Fact]
        public void MinidumpNeedsALevelAboveOne()
        {
            Logger.Enabled = true;
            Logger.Level = 1;
            // At level 1 no dump is made and null comes back; at level 2 a non-empty file comes
            // back and is deleted afterwards.
            Assert.Null(Logger.PanicCreateMiniDump());

            Logger.Level = 2;
            var dump = Logger.PanicCreateMiniDump();
            Assert.NotNull(dump);
            Assert.True(new FileInfo(dump).Length > 0);
            File.Delete(dump);
        }

        public void Dispose()
        {
            // Puts back the values captured when this instance was built.
            Logger.Level = level;
            Logger.Enabled = enabled;
        }
    }
}
