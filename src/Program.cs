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
            SetupLogging();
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
                ex.Message, ex.HResult, ex.StackTrace));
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
            Console.WriteLine(string.Format("---------- {0} ----------------------------------------", DateTime.Now.ToString()));
            // Minimize logging while we wait to load configuration file
            LogManager.LogLevel = LogLevel.Fatal;
            LogManager.DebugFlags = 0UL;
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
                    string userConfigPath = Path.Combine(System.Environment.GetEnvironmentVariable("HOME") ?? "~", logging_CfgFileRelative);
                    string systemConfigPath = Path.Combine("/", logging_CfgFileRelative);
                    // Attempt to load the configuration
                    if (File.Exists(userConfigPath))
                    {
                        // load the logging settings into the log manager
                        debugLogSettings.LoadLogSettings(userConfigPath);
                    }
                    else if (File.Exists(systemConfigPath))
                    {
                        debugLogSettings.LoadLogSettings(systemConfigPath);
                    }
                }
                else
                {
                    // If we're in an emergency mode, log everything we can
                    LogManager.LogLevel = LogLevel.Debug;
                    LogManager.DebugFlags = ulong.MaxValue;
                }

                // Create the path to the log file, or throw
                string logging_Directory = "Library/Logs/com.brisarix/";
                string logRoot = System.Environment.GetEnvironmentVariable("HOME") ?? "~";
                string username = System.Environment.UserName;
                // root or an empty user name logs under the system Library, so "/" +
                // "Library/Logs/com.brisarix/".
                if ((username.Length == 0) || (username == "root"))
                {
                    logRoot = "/";
                }
                string userLogPath = Path.Combine(logRoot, logging_Directory);
                string systemLogPath = Path.Combine("/", logging_Directory);

                // Check to see if os/x can write to the possible log paths
                if (Utilities.IsDirectoryWritableNoThrow(userLogPath))
                {
                    Console.WriteLine(string.Format("SetupLogging{0} found writable directory {1}", suffixMsg, userLogPath));
                    ShareLogDirectory(userLogPath);
                    // The file logger takes the level current at this point, so the configuration
                    // file has to be loaded before this call.
                    MacFileLogger.Setup(userLogPath, "hostagent", LogManager.LogLevel);
                }
                else if (Utilities.IsDirectoryWritableNoThrow(systemLogPath))
                {
                    Console.WriteLine(string.Format("SetupLogging{0} found writable directory {1}", suffixMsg, systemLogPath));
                    ShareLogDirectory(systemLogPath);
                    MacFileLogger.Setup(systemLogPath, "hostagent", LogManager.LogLevel);
                }
                else
                {
                    throw new Exception(string.Format("SetupLogging{0} Failed to find write-accessible log directory", suffixMsg));
                }

                // Create a log session
                LogManager.PrxLog = new MacFileLogger("Phs");
                // Confirms in the new log that setup completed; the emergency suffix marks a
                // fallback run.
                new InstanceLogger(Log.Logger, null).WriteInfo("SetupLogging{0} complete", suffixMsg);
            }
            catch (Exception ex)
            {
                string errString = string.Format("Phs SetupLogging{0} Failed setup logging: {1} - {2}", suffixMsg, ex, ex.Message);
                Console.WriteLine(errString);
                // log to syslogd in the rare case that we can't find our log directory
                MacFileLogger.WriteErrorToSyslog(errString);
                LogManager.PrxLog = new SystemDiagnosticsLogger();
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
