/*
 * One process-wide log file lives in static fields guarded by sync, and each MacFileLogger
 * instance only adds its session name to lines. Setup opens the file, and before it runs or after
 * Shutdown, Write drops lines without error. WriteErrorToSyslog is independent of the file and
 * goes to the system log through libc. SystemDiagnosticsLogger writes a similar line to Trace
 * instead.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace Proxy.Mono.Utility.PrxLog
{
    /// <summary>
    /// Writes timestamped lines, tagged with the session name, to the log file opened by Setup.
    /// </summary>
    public class MacFileLogger : IPrxLog
    {
        static readonly object sync = new object();
        static StreamWriter writer;
        static LogLevel fileLevel;

        /// <summary>The file that Setup opened last.</summary>
        public static string LogFilePath { get; private set; }

        readonly string session;

        public MacFileLogger(string session)
        {
            this.session = session;
        }

        /// <summary>
        /// Opens dir/baseName.log for appending (closing a file opened before); lines above level are left out.
        /// </summary>
        public static void Setup(string dir, string baseName, LogLevel level)
        {
            // Shutdown takes sync itself, so it runs before this lock, and a second Setup closes
            // the first file with a "log closed" line.
            Shutdown();
            string path = Path.Combine(dir, baseName + ".log");
            lock (sync)
            {
                // Append creates the file if it is missing, ReadWrite sharing lets other processes
                // read it while it is open, and AutoFlush writes each line at once.
                writer = new StreamWriter(new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite)) { AutoFlush = true };
                fileLevel = level;
                LogFilePath = path;
                writer.WriteLine("{0} log opened, level {1}, debug flags 0x{2:X}", Stamp(), level, LogManager.DebugFlags);
            }
        }

        public static void Shutdown()
        {
            lock (sync)
            {
                if (writer == null)
                    return;
                writer.WriteLine("{0} log closed", Stamp());
                writer.Dispose();
                writer = null;
            }
        }

        public void Write(LogLevel level, string tag, string message)
        {
            lock (sync)
            {
                // Levels greater than the one given to Setup are dropped, so the order of LogLevel
                // decides what is kept.
                if (writer == null || level > fileLevel)
                    return;
                // Lines read stamp, then [session], then level, then "tag: " only when the tag is
                // non-empty, then the message, so the tag must not be null.
                writer.WriteLine("{0} [{1}] {2} {3}{4}", Stamp(), session, level, tag.Length == 0 ? "" : tag + ": ", message);
            }
        }

        static string Stamp()
        {
            // The stamp is local time with milliseconds.
            return DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff");
        }

        /// <summary>
        /// These are standard syslog values: the user facility is 8 and error priority is 3, so
        /// messages go out with priority 11.
        /// </summary>
        const int LOG_USER = 1 << 3;
        const int LOG_ERR = 3;

        [DllImport("libc", EntryPoint = "syslog")]
        static extern void syslog(int priority, string format, string message);

        public static void WriteErrorToSyslog(string message)
        {
            try
            {
                // Passing the message as the argument of "%s" keeps any percent signs in it from
                // being read as format codes.
                syslog(LOG_USER | LOG_ERR, "%s", message);
            }
            catch (Exception ex) when (ex is DllNotFoundException || ex is EntryPointNotFoundException)
            {
                Console.Error.WriteLine("syslog unavailable: " + message);
            }
        }
    }

    /// <summary>
    /// The fallback session when no log file can be opened: lines go to System.Diagnostics.Trace.
    /// </summary>
    public class SystemDiagnosticsLogger : IPrxLog
    {
        public void Write(LogLevel level, string tag, string message)
        {
            // Trace lines carry neither a timestamp nor a session and go under the category
            // "hostagent".
            System.Diagnostics.Trace.WriteLine(string.Format("{0} {1}{2}", level, tag.Length == 0 ? "" : tag + ": ", message), "hostagent");
        }
    }
}
