using System.IO;
using System.Linq;
using Xunit;

// The tests share the log file, the checks of Form1.cmProperties and the stand-in's ports.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ConveyMaintenance.Tests
{
    public class ProgramLogTests
    {
        static string LogFile(string suffix = "")
        {
            return Path.Combine(Path.GetTempPath(), "Logs", "ConveyMTN_log" + suffix + ".txt");
        }

        static string[] Lines(string path)
        {
            using (StreamReader reader = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                return reader.ReadToEnd().Split('\n').Select(l => l.TrimEnd('\r')).Where(l => l.Length < 1000).ToArray();
        }

        [Fact]
        public void WritesATraceLineAndRotatesIntoOldAndOld2()
        {
            Program.initLogs();
            Program._log("first line", LogLevel._ioWarning);

            Assert.Matches(@"^\d\d\.\d\d\.\d{4} \d\d:\d\d:\d\d\.\d{3}\tioWarning\t\d+\t[^\t]+\tfirst line$", Lines(LogFile())[0]);

            // A line that takes the count past 12,000,000 characters rotates the log.
            Program._log(new string('x', 12000000), LogLevel.CRITICAL);
            Program._log("second line");
            // Rotation closes the old log, so it can be moved again and nothing holds it open.
            using (File.Open(LogFile("_OLD"), FileMode.Open, FileAccess.Read, FileShare.None)) { }
            Assert.Contains(Lines(LogFile("_OLD")), l => l.EndsWith("first line"));
            Assert.Contains(Lines(LogFile()), l => l.Contains("\tInfo\t") && l.EndsWith("\tsecond line"));

            Program.initLogs();
            Assert.Contains(Lines(LogFile("_OLD2")), l => l.EndsWith("first line"));
            Assert.Contains(Lines(LogFile("_OLD")), l => l.EndsWith("second line"));
            Assert.DoesNotContain(Lines(LogFile()), l => l.EndsWith("line"));
        }
    }
}
