/*
 * Checks that FileLogger appends lines and copies level -1 entries to log/error.txt and the
 * console. It also checks that the logger truncates when asked and falls back when its log folder
 * can't be made.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using general;
using Xunit;

namespace ftp_directory_tests
{
    public class FileLoggerTests
    {
        [Fact]
        public void Writes_levels_overwrites_and_falls_back()
        {
            var dir = ProgramTests.NewFolder();
            var console = new StringWriter();
            var stdout = Console.Out;
            // Console output is captured so the echoed error line can be counted, and it is
            // restored in finally even if a write throws.
            Console.SetOut(console);
            try
            {
                var logger = new FileLogger(dir, "test", "test.txt");
                logger.WriteLog("plain");
                logger.WriteLog("failed", -1);
            }
            finally
            {
                Console.SetOut(stdout);
            }
            // Both writes, including the level -1 one, land in the main log.
            Assert.Equal(2, File.ReadAllLines(dir + "log/test.txt").Length);
            Assert.EndsWith("test! [-1] failed", File.ReadAllLines(dir + "log/error.txt").Single());
            Assert.Single(Regex.Matches(console.ToString(), "failed"));

            // The fourth argument set to true empties the file, so only the two new lines remain
            // after the earlier two.
            var fresh = new FileLogger(dir, "test", "test.txt", true);
            fresh.WriteLog("first");
            fresh.WriteLog("second");
            var lines = File.ReadAllLines(dir + "log/test.txt");
            Assert.Equal(2, lines.Length);
            Assert.EndsWith("first", lines[0]);

            var blocked = ProgramTests.NewFolder();
            // A plain file named log sits where the log folder would go.
            File.WriteAllText(blocked + "log", "");
            new FileLogger(blocked, "test", "test.txt").WriteLog("lost");
            Assert.Contains("Error writing to logfile", File.ReadAllText(blocked + "test.txt"));
        }
    }
}
