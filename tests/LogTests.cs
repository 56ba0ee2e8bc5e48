/*
 * Checks the static Log lifecycle. LogMessage returns false and writes nothing until Init is
 * called. After that, each message is appended as its own line, prefixed by a bracketed date and
 * time, in a file next to the Log assembly.
 */
using System.IO;
using CyroRix.Logging;
using Xunit;

namespace CTExplore.Tests
{
    public class LogTests
    {
        [Fact]
        public void LogMessage_WritesNothingBeforeInit_ThenAppendsDatedLines()
        {
            Assert.False(Log.LogMessage("before init"));
            Assert.Null(Log.LogPath);

            // Only a bare file name is passed, and the directory assertion below shows it resolves
            // beside the assembly.
            Log.Init("logtests.log");
            Assert.True(Log.LogMessage("first message"));
            string path = Log.LogPath;
            Assert.Equal(Path.GetDirectoryName(typeof(Log).Assembly.Location), Path.GetDirectoryName(path));
            try
            {
                Assert.True(Log.LogMessage("second message"));

                string[] lines = File.ReadAllLines(path);
                Assert.Equal(2, lines.Length);
                // The bracket must contain a space, which separates the date part from the time
                // part.
                Assert.Matches(@"^\[.+ .+\] first message$", lines[0]);
                Assert.Matches(@"^\[.+ .+\] second message$", lines[1]);
                // The message sent before Init must not have been buffered and written later.
                Assert.DoesNotContain("before init", File.ReadAllText(path));
            }
            finally
            {
                File.Delete(path);
            }
        }
    }
}
