using System;
using System.Diagnostics;
using System.IO;
using AppKit;
using Proxy.Debug;
using Proxy.Mono.Host.PhSettings;
using Proxy.Mono.Mac.DebugLogSettings;
using Proxy.Mono.Utility;
using Proxy.Mono.Utility.PrxLog;
using Log = Proxy.Debug.Log;

namespace Pha_Mac
{
    static class MainClass
    {
        /// <summary>
        /// Entry point. Logging is configured before anything else so that native loading and
        /// AppKit startup failures can be recorded.
        /// </summary>
        static void Main(string[] args)
        {
            // Setup a default logging configuration, which will be overridden if
            // the user's config file can be loaded
            Pha_Mac.MainClass.SetupLogging();
            try
            {
                // Native components are loaded before AppKit starts and unloaded only after the
                // run loop returns; an exception skips the unload.
                Phs.RCMacNativeCapturing.LoadNativeComponents();
                NSApplication.Init();
                NSApplication.Main(args);
                Phs.RCMacNativeCapturing.UnloadNativeComponents();
            }
            catch (Exception ex)
            {
                // Written to the console first because the file logger may be the thing that
                // failed.
                Console.WriteLine(string.Format("Main caught exception: {0}, HResult: 0x{1:X}, StackTrace:\r{2}",
                (object)ex.Message, (object)ex.HResult, (object)ex.StackTrace));
                // If we encounter a fatal error, set up emergency logging that
                // records everything we can for troubleshooting
                SetupLogging(true);
                Log.WriteInfo("Main caught exception:");
                Log.WriteException(ex);
                // Flush and close the emergency log before rethrowing, since the process ends with
                // the exception.
                ShutdownLogging();
                // After logging out this huge fatal error, rethrow it so that the app quits
                throw;
            }
            // Reached only on a normal return from the run loop; the catch path shuts logging down
            // itself.
            ShutdownLogging();
        }

        // Setup logging initially
        public static void SetupLogging(bool Emergency = false)
        {
            Console.WriteLine("");
            Console.WriteLine(string.Format("---------- {0} ----------------------------------------", (object)DateTime.Now.ToString()));
            // Minimize logging while we wait to load configuration file
            Proxy.Mono.Utility.PrxLog.LogManager.LogLevel = Proxy.Mono.Utility.PrxLog.LogLevel.Fatal;
            Proxy.Mono.Utility.PrxLog.LogManager.DebugFlags = 0UL;
            // If we're in an emergency, log the fact that we're here
            string suffixMsg = Emergency ? " (Emergency)" : "";
            try
            {
                if (!Emergency)
                {
                    DebugLogSettings debugLogSettings = new DebugLogSettings();
                    // Get the path to the log configuration file.
                    string logging_CfgFileRelative = "Library/Preferences/com.brisarix/hostagent.logging.plist";
                    // The per-user file is preferred over the system-wide one; if neither exists
                    // the Fatal level set above stays in effect.
                    string path1_1 = Path.Combine(System.Environment.GetEnvironmentVariable("HOME") ?? "~", logging_CfgFileRelative);
                    string path1_2 = Path.Combine("/", logging_CfgFileRelative);
                    // Attempt to load the configuration
                    if (File.Exists(path1_1))
                    {
                        // load the logging settings into the log manager
                        debugLogSettings.LoadLogSettings(path1_1);
                    }
                    else if (File.Exists(path1_2))
                    {
                        debugLogSettings.LoadLogSettings(path1_2);
                    }
                }
                else
                {
                    // If we're in an emergency mode, log everything we can
                    Proxy.Mono.Utility.PrxLog.LogManager.LogLevel = Proxy.Mono.Utility.PrxLog.LogLevel.Debug;
                    Proxy.Mono.Utility.PrxLog.LogManager.DebugFlags = ulong.MaxValue;
                }

                // Create the path to the log file, or throw
                string logging_Directory = "Library/Logs/com.brisarix/";
                string logPath1 = System.Environment.GetEnvironmentVariable("HOME") ?? "~";
                string username = System.Environment.UserName;
                // root or an empty user name logs under the system Library, so "/" +
                // "Library/Logs/com.brisarix/".
                if ((username.Length == 0) || (username == "root"))
                {
                    logPath1 = "/";
                }
                string logPath1_1 = Path.Combine(logPath1, logging_Directory);
                string logPath1_2 = Path.Combine("/", logging_Directory);

                // Check to see if os/x can write to the possible log paths
                if (Utilities.IsDirectoryWritableNoThrow(logPath1_1))
                {
                    Console.WriteLine(string.Format("SetupLogging{0} found writable directory {1}", suffixMsg, logPath1_1));
                    ShareLogDirectory(logPath1_1);
                    // The file logger takes the level current at this point, so the configuration
                    // file has to be loaded before this call.
                    Proxy.Mono.Utility.PrxLog.MacFileLogger.Setup(logPath1_1, "hostagent", Proxy.Mono.Utility.PrxLog.LogManager.LogLevel);
                }
                else if (Utilities.IsDirectoryWritableNoThrow(logPath1_2))
                {
                    Console.WriteLine(string.Format("SetupLogging{0} found writable directory {1}", suffixMsg, logPath1_2));
                    ShareLogDirectory(logPath1_2);
                    Proxy.Mono.Utility.PrxLog.MacFileLogger.Setup(logPath1_2, "hostagent", Proxy.Mono.Utility.PrxLog.LogManager.LogLevel);
                }
                else
                {
                    throw new Exception(string.Format("SetupLogging{0} Failed to find write-accessible log directory", suffixMsg));
                }

                // Create a log session
                Proxy.Mono.Utility.PrxLog.LogManager.PrxLog = (IPrxLog)new Proxy.Mono.Utility.PrxLog.MacFileLogger("Phs");
                // Confirms in the new log that setup completed; the emergency suffix marks a
                // fallback run.
                new InstanceLogger(Log.Logger, (string)null).WriteInfo("SetupLogging{0} complete", (object)suffixMsg);
            }
            catch (Exception ex)
            {
                string errString = string.Format("Phs SetupLogging{0} Failed setup logging: {1} - {2}", (object)suffixMsg, (object)ex, (object)ex.Message);
                Console.WriteLine(errString);
                // log to syslogd in the rare case that we can't find our log directory
                Proxy.Mono.Utility.PrxLog.MacFileLogger.WriteErrorToSyslog(errString);
                Proxy.Mono.Utility.PrxLog.LogManager.PrxLog = (IPrxLog)new SystemDiagnosticsLogger();
                Log.WriteError(errString);
            }
        }
        public static void ShutdownLogging()
        {
            Log.WriteInfo("Phs ShutdownLogging");
            MacFileLogger.Shutdown();
        }

        // Give the group full access and others read access to the log directory, with the
        // sticky bit set so that only the owner of a file can remove or rename it
        private static void ShareLogDirectory(string path)
        {
            ProcessStartInfo chmodInfo = new ProcessStartInfo("chmod");
            chmodInfo.ArgumentList.Add("g=rwx,o=rx,+t");
            chmodInfo.ArgumentList.Add(path);
            // The process is not awaited, so the permission change may still be pending when the
            // logger opens its file.
            Process.Start(chmodInfo)?.Dispose();
        }
    }
}
