/*
 * Writes tab-separated trace lines to a log file under the temp folder, rotates that file, and
 * then starts the Windows Forms application. Each line from _log carries a timestamp, the level
 * name, the managed thread id and the caller's file, method and line. _log adds up the length of
 * what it writes, and once the total passes its limit it calls initLogs under logLock. initLogs
 * shifts the older logs back one place and installs a new file as the only Trace listener. Main
 * calls initLogs before creating the form, so the log file is open before any form code runs.
 */
using System;
using System.Windows.Forms;

namespace ConveyMaintenance
{
    /// <summary>
    /// The numeric value of each member indexes logLevelStr, so the order here must match that
    /// array exactly; appending a member without a matching string would throw
    /// IndexOutOfRangeException in _log.
    /// </summary>
    public enum LogLevel { Info, Warning, Error, CRITICAL, _cInfo, _cWarning, _cError, _cCRITICAL, _ioInfo, _ioWarning, _ioError, _ioCRITICAL }

    static class Program
    {
        /// <summary>
        /// Running count of characters traced since the last rotation, excluding the line
        /// terminators that WriteLine adds; it is reset only by initLogs.
        /// </summary>
        private static long lLogFileLen = 0;
        private static readonly object logLock = new object();
        private static string[] logLevelStr =
            {   "Info",     "Warning",   "ERROR",   "CRITICAL",      // 0, 1, 2, 3
                "cInfo",    "cWarning",  "cERROR",  "cCRITICAL",     // 4, 5, 6, 7
                "ioInfo",   "ioWarning", "ioERROR", "ioCRITICAL" };  // 8, 9,10,11
        /// <summary>
        /// Callers pass only the message; source location is taken from the stack, so this must be
        /// called directly by the code whose location should be logged.
        /// </summary>
        public static void _log(string strToLog, LogLevel level = LogLevel.Info)
        {
            int thread_id                               = System.Threading.Thread.CurrentThread.ManagedThreadId;
            DateTime nonUtcTime                         = System.DateTime.Now;
            string levelStr                             = logLevelStr[(int)level];

            // d02 pads each integer to two digits and d03 pads the milliseconds to three, giving
            // the form dd.MM.yyyy HH:mm:ss.fff in local time.
            string tym                                  = string.Format("{0:d02}.{1:d02}.{2} {3:d02}:{4:d02}:{5:d02}.{6:d03}", nonUtcTime.Day, nonUtcTime.Month, nonUtcTime.Year, nonUtcTime.Hour, nonUtcTime.Minute, nonUtcTime.Second, nonUtcTime.Millisecond);
            System.Diagnostics.StackTrace stackTrace    = new System.Diagnostics.StackTrace(0, true);
            // Frame 0 is _log itself, so frame 1 is its immediate caller.
            System.Diagnostics.StackFrame stFrame       = stackTrace.GetFrame(1);

            string fileName                             = System.IO.Path.GetFileName(stFrame.GetFileName());
            int    lineNumber                           = stFrame.GetFileLineNumber();
            string functionName                         = stFrame.GetMethod().Name;

            string strTrace;
            // A line number of 0 means the frame has no symbol information, so file, method and
            // line are replaced by N/A.
            if (lineNumber == 0) strTrace               = string.Format("{0}\t{1}\t{2}\tN/A\t{3}",                                      tym, levelStr, thread_id, strToLog);
            else strTrace                               = string.Format("{0}\t{1}\t{2}\t{3} - {4}:line {5}\t{6}", tym, levelStr, thread_id, fileName,    functionName,   lineNumber, strToLog);
            System.Diagnostics.Trace.WriteLine(strTrace);

            // The write above happens outside the lock; only the counter update and the rotation
            // are serialized, so two threads cannot both start a rotation.
            lock (logLock)
            {
                lLogFileLen                             += strTrace.Length;
                // For example, after many 120-character lines the total passes 12000000 on the
                // 100001st line, which triggers one rotation and resets the count.
                if (lLogFileLen > 12000000L) initLogs();
            }
        }

        /// <summary>
        /// Keeps the current log plus up to two older ones: _OLD2 is deleted, _OLD becomes _OLD2,
        /// the current log becomes _OLD, and a new empty log is opened. Every failure is swallowed,
        /// so neither logging nor startup is interrupted.
        /// </summary>
        public static void initLogs()               // 20171218 leave at most 2 backup files
        {
            try
            {
                string strFilePath                  = System.IO.Path.GetTempPath();
                // The current log is closed first, so that it can be moved.
                System.Diagnostics.Trace.Close();
                try
                {
                    System.IO.Directory.CreateDirectory(System.IO.Path.Combine(strFilePath, "Logs"));
                    System.IO.File.Delete(      System.IO.Path.Combine(strFilePath, "Logs\\ConveyMTN_log_OLD2.txt"));
                }
                catch (Exception) { }
                string strBackupPath                = System.IO.Path.Combine(strFilePath, "Logs\\ConveyMTN_log_OLD.txt");
                // If this move fails, the next step still deletes _OLD so that the following move
                // into that name can succeed.
                try { System.IO.File.Move(          strBackupPath,
                                                    System.IO.Path.Combine(strFilePath, "Logs\\ConveyMTN_log_OLD2.txt")); }
                catch (Exception) { }
                try { System.IO.File.Delete(        System.IO.Path.Combine(strFilePath, "Logs\\ConveyMTN_log_OLD.txt")); }
                catch (Exception) {}

                strBackupPath                       = System.IO.Path.Combine(strFilePath, "Logs\\ConveyMTN_log.txt");
                try { System.IO.File.Move(          strBackupPath,
                                                    System.IO.Path.Combine(strFilePath, "Logs\\ConveyMTN_log_OLD.txt")); }
                catch (Exception) {}

                // FileMode.Create truncates any leftover file, and FileShare.Read lets other
                // programs open the log for reading while it is held here.
                System.IO.Stream FileStream         = System.IO.File.Open(System.IO.Path.Combine(strFilePath, "Logs\\ConveyMTN_log.txt"), System.IO.FileMode.Create, System.IO.FileAccess.ReadWrite, System.IO.FileShare.Read);
                System.Diagnostics.TextWriterTraceListener txtWriterTrace = new System.Diagnostics.TextWriterTraceListener(FileStream);

                // With AutoFlush every WriteLine reaches the file immediately, so lines are not
                // lost if the process ends abruptly.
                System.Diagnostics.Trace.AutoFlush  = true;
                System.Diagnostics.Trace.IndentSize = 5;
                // Clearing removes the closed listener and the default listener, leaving the new
                // file as the only output.
                System.Diagnostics.Trace.Listeners.Clear();
                System.Diagnostics.Trace.Listeners.Add(txtWriterTrace);

                lLogFileLen                         = 0;
            }
            catch (Exception) { }
        }
        [STAThread]
        static void Main()
        {
            // Runs before the form is constructed, so logging from form code goes to a fresh file.
            initLogs();     // 20171218 // 20180126 Restored // 20180202 Moved before Form_Load so we don't overlap


            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new Form1());
        }
    }
}
