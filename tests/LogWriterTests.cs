/*
 * Checks LogWriter's static behaviour. The first write names the file after the current day in
 * TestSupport's folder, removes the older log placed there while keeping the unrelated file, and
 * writes a tab-separated line. The optional in-memory queue keeps only the newest fifty entries.
 * Registered user and study values appear only in entries created after registration.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ValdaRix.Utilities;
using Xunit;

namespace ValdaRix.Tests
{
    public class LogWriterTests
    {
        [Fact]
        public void WritesTabSeparatedLineToDayNamedFileAndClearsOlderLogs()
        {
            // Using TestSupport.LogFolder also sets it as LogFileLocation; the name is L, the date
            // as yyyyMMdd, then _01.txt.
            string expected = Path.Combine(TestSupport.LogFolder, "L" + DateTime.Now.ToString("yyyyMMdd") + "_01.txt");
            LogWriter.LogMessage(LogEntry.LogMessageType.Warning, "Title", "written to file");

            Assert.Equal(expected, LogWriter.CurrentLogFilePathAndName);
            Assert.False(File.Exists(Path.Combine(TestSupport.LogFolder, TestSupport.OlderLogFileName)));
            Assert.True(File.Exists(Path.Combine(TestSupport.LogFolder, TestSupport.OtherFileName)));
            string line = File.ReadAllLines(expected).Last();
            string[] fields = line.Split('\t');
            // The fields after the timestamp are type, title and message, in that order.
            Assert.Equal(new[] { "Warning", "Title", "written to file" }, fields.Skip(1));
            Assert.True(DateTime.TryParse(fields[0], out _));
        }

        [Fact]
        public void QueueKeepsTheNewestFiftyEntries()
        {
            // A fresh queue, so entries from other tests do not count.
            LogWriter.Current.LogEntries = new Queue<LogEntry>();
            LogWriter.UseLogQueue = true;
            try
            {
                for (int i = 1; i <= 60; i++)
                {
                    LogWriter.LogMessage(LogEntry.LogMessageType.Information, "Queue", "message " + i);
                }
                Assert.Equal(50, LogWriter.Current.LogEntries.Count);
                // Sixty entries with a limit of fifty drop messages 1 to 10, leaving message 11 as
                // the oldest.
                Assert.Equal("message 11", LogWriter.Current.LogEntries.Peek().Message);
            }
            finally
            {
                LogWriter.UseLogQueue = false;
            }
        }

        [Fact]
        public void RegisteredValuesGoIntoLaterEntriesOnly()
        {
            LogEntry before = new LogEntry(LogEntry.LogMessageType.Information, "Title", "before");
            LogWriter.RegisterUserID("u42");
            LogWriter.RegisterUserName("Ann");
            LogWriter.RegisterStudyPKID(77);
            LogWriter.RegisterStudyConfirmationCode("CC-9");
            try
            {
                LogEntry after = new LogEntry(LogEntry.LogMessageType.Information, "Title", "after");
                Assert.Contains("User: Ann(u42)\nStudy: 77(CC-9)", after.ToShortString());
                Assert.Contains("User: Ann(u42)\nStudy: 77(CC-9)", after.ToString());
                // An entry made before registration still shows the empty defaults, so the values
                // are taken when an entry is constructed.
                Assert.Contains("User: ()\nStudy: 0()", before.ToShortString());
            }
            finally
            {
                // Registered values are static; resetting them keeps later tests' entries free of
                // them.
                LogWriter.RegisterUserID(string.Empty);
                LogWriter.RegisterUserName(string.Empty);
                LogWriter.RegisterStudyPKID(0);
                LogWriter.RegisterStudyConfirmationCode(string.Empty);
            }
        }
    }
}
