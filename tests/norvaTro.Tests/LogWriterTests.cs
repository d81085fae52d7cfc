/*
 * Tests for LogWriter's line format, its file paths and the deletion of its own log at 20000
 * lines. xUnit builds a new instance per test, so the constructor saves any ELA.log present and
 * Dispose writes it back, or deletes the log if none existed.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace norvaTro.Tests
{
    /// <summary>
    /// Each test leaves ELA.log at LogWriter's own path as it found it.
    /// </summary>
    public class LogWriterTests : IDisposable
    {
        /// <summary>
        /// Must equal the path LogWriter uses for its own log, or Dispose restores the wrong file.
        /// </summary>
        private readonly string mOwnLog = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\EPSON DIRECT\logging\", "ELA.log");
        private readonly byte[] mFoundLog;

        public LogWriterTests()
        {
            mFoundLog = File.Exists(mOwnLog) ? File.ReadAllBytes(mOwnLog) : null;
        }

        public void Dispose()
        {
            if (mFoundLog != null)
            {
                File.WriteAllBytes(mOwnLog, mFoundLog);
            }
            else
            {
                File.Delete(mOwnLog);
            }
        }

        [Fact]
        public void WriteLineWithPathLogsThereAndLaterLinesFollow()
        {
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".log");
            try
            {
                LogWriter.GlobalInstance.WriteLine("first", path);
                // No path here, yet the line must land in the same file, so the path given first
                // is kept by the shared instance.
                LogWriter.GlobalInstance.WriteLine("second");

                string[] lines = File.ReadAllLines(path);
                Assert.Equal(2, lines.Length);
                Assert.Matches(@"^\d{4}/\d{2}/\d{2} \d{2}:\d{2}:\d{2} \[norvaTro1\.0\.0\.0\] : first$", lines[0]);
                Assert.EndsWith("] : second", lines[1]);
            }
            finally
            {
                File.Delete(path);
            }
        }

        [Fact]
        public void WriteLineToMissingFolderDropsTheLine()
        {
            // The Guid-named folder is never created.
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString(), "ELA.log");

            LogWriter.GlobalInstance.WriteLine("dropped", path);

            Assert.False(File.Exists(path));
        }

        [Fact]
        public void BuildingDeletesOwnLogAt20000LinesOnly()
        {
            // The first instance builds the folder.
            new LogWriter();
            // One line below the limit, so this log must survive the next construction.
            File.WriteAllLines(mOwnLog, Enumerable.Repeat("line", 19999));
            new LogWriter();
            Assert.Equal(19999, File.ReadLines(mOwnLog).Count());

            File.WriteAllLines(mOwnLog, Enumerable.Repeat("line", 20000));
            new LogWriter();
            Assert.False(File.Exists(mOwnLog));
        }
    }
}
