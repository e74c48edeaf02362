/*
 * Tests MainClass.SetupLogging and ShutdownLogging with HOME in a temporary folder. They cover
 * reading the level and debug mask from a property list, the fallback logger when setup fails, the
 * log folder's permissions, and the -debug 9 launch path. Each test tags its lines with a fresh
 * GUID, so matches in the shared log file belong to this run. Tests call ShutdownLogging before
 * they read the file.
 */
using System;
using System.IO;
using System.Linq;
using MacPlatform;
using Proxy.Mono.Utility.PrxLog;
using Xunit;

namespace Pha_Mac.Tests
{
    /// <summary>
    /// Program.SetupLogging and its rules, with HOME in a temporary folder. Run as root, SetupLogging
    /// writes to /Library/Logs/com.brisarix/ as Program.cs orders; the tests read MacFileLogger.LogFilePath.
    /// </summary>
    public class LoggingTests : IDisposable
    {
        readonly AppFixture env = AppFixture.Unlaunched();
        /// <summary>
        /// Written as 32 hex digits with no dashes.
        /// </summary>
        readonly string tag = Guid.NewGuid().ToString("N");

        void WritePlist(string body)
        {
            string dir = Path.Combine(env.Home, "Library/Preferences/com.brisarix");
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "hostagent.logging.plist"), body);
        }

        /// <summary>
        /// Flags are written as a plist integer, so -1 sets every bit of the mask.
        /// </summary>
        static string Plist(string level, long flags) =>
            "<?xml version=\"1.0\" encoding=\"UTF-8\"?><plist version=\"1.0\"><dict><key>LogLevel</key><string>" + level +
            "</string><key>DebugFlags</key><integer>" + flags + "</integer></dict></plist>";

        static string LogFile() => File.ReadAllText(MacFileLogger.LogFilePath);

        /// <summary>
        /// No plist gives none of the four lines. Info with mask 1 gives the error and the
        /// MODULE_STATE info line but not the INITIALIZATION one. Debug with -1 gives all four.
        /// </summary>
        [Theory]
        [InlineData(null, 0, "")]
        [InlineData("Info", 1, "error,info-state")]
        [InlineData("Debug", -1, "error,info-state,info-init,debug-state")]
        public void PlistSetsLevelAndMask(string level, long flags, string expected)
        {
            if (level != null)
                WritePlist(Plist(level, flags));
            MainClass.SetupLogging();
            var log = new InstanceLogger(Proxy.Debug.Log.Logger, this);
            log.WriteError("{0} error", tag);
            log.WriteInfo((ulong)Msk.MODULE_STATE, "{0} info-state", tag);
            log.WriteInfo((ulong)Msk.INITIALIZATION, "{0} info-init", tag);
            log.WriteDebug((ulong)Msk.MODULE_STATE, "{0} debug-state", tag);
            MainClass.ShutdownLogging();
            string text = LogFile();
            foreach (var line in new[] { "error", "info-state", "info-init", "debug-state" })
                Assert.Equal(("," + expected + ",").Contains("," + line + ","), text.Contains(tag + " " + line));
        }

        [Fact]
        public void DebugNineEndsWithExceptionAfterEmergencyLog()
        {
            // Debug level 9 must end the launch with an error naming it, after the emergency log
            // is written, and must leave the level at Debug with every flag set.
            env.Prepare(new[] { "-debug", "9" });
            Driver.StartApp(new[] { "-debug", "9" });
            Driver.WaitFor(() => !Driver.Running);
            Assert.Contains("DebugValue 9", Driver.Errors.Last().Message);
            string text = LogFile();
            Assert.Contains("SetupLogging (Emergency) complete", text);
            Assert.Contains("DidFinishLaunching Failed to launch Host", text);
            Assert.Equal(LogLevel.Debug, LogManager.LogLevel);
            Assert.Equal(ulong.MaxValue, LogManager.DebugFlags);
        }

        [Fact]
        public void FailedSetupFallsBackToSyslogAndTrace()
        {
            // A file that cannot be parsed as a property list makes setup fall back to
            // SystemDiagnosticsLogger.
            WritePlist("not a property list");
            MainClass.SetupLogging();
            Assert.IsType<SystemDiagnosticsLogger>(LogManager.PrxLog);
        }

        [Fact]
        public void TheLogFolderIsSharedWithTheGroupOnly()
        {
            MainClass.SetupLogging();
            string dir = Path.GetDirectoryName(MacFileLogger.LogFilePath);
            // Strips group and other access and the sticky bit, so the next setup has to restore
            // the mode: sticky bit set and no write for others.
            File.SetUnixFileMode(dir, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            MainClass.ShutdownLogging();
            MainClass.SetupLogging();
            MainClass.ShutdownLogging();
            Driver.WaitFor(() => File.GetUnixFileMode(dir).HasFlag(UnixFileMode.StickyBit));
            Assert.False(File.GetUnixFileMode(dir).HasFlag(UnixFileMode.OtherWrite));
        }

        [Theory]
        [InlineData("new/folder", true)]
        [InlineData("file/folder", false)]
        public void LogFolderIsMadeOrFound(string sub, bool writable)
        {
            // A plain file named "file" means "file/folder" cannot be created, so that case must
            // report not writable and leave no directory, while "new/folder" must be created.
            File.WriteAllText(Path.Combine(env.Home, "file"), "");
            string dir = Path.Combine(env.Home, sub);
            Assert.Equal(writable, Utilities.IsDirectoryWritableNoThrow(dir));
            Assert.Equal(writable, Directory.Exists(dir));
        }

        public void Dispose()
        {
            env.Dispose();
        }
    }
}
