// AppFixture: runs the program in-process on the platform stand-in (MacPlatform.Driver), as Program.Main
// does after its logging set-up: NSApplication.Main → MainMenu.xib → AppDelegate.
//
//   using (var app = AppFixture.Launch("-debug", "1")) { ... MacPlatform.Driver.Find("btnSettings") ... }
//
// Launch(args) / Launch(home, args):
//   - HOME points at `home`, or at a fresh temporary folder (app.Home); AppFixture.NewHome() makes one
//     that a test can fill (settings, logging plist) before launching;
//   - the process command line reads [program, args...] (AppDelegate parses Environment.GetCommandLineArgs());
//   - the program's singletons start fresh: every static field of a program type that holds an
//     instance of that type gets a new instance (null where there is no parameterless ctor), so keep
//     singletons in non-readonly static fields/properties of their own type;
//   - logs go, at Debug level with every flag, to HOME/Library/Logs/com.brisarix/hostagent.log (app.LogText);
//   - it returns once DidFinishLaunching has run to its first await and the status panel is shown.
// AppFixture.Unlaunched() only does the first three (HOME, command line, singletons).
// Quit()/Dispose terminate the program (WillTerminate, AppController.AppClosing) and wait for Main to
// return; Dispose then restores HOME and the command line and deletes the temporary folder it made.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using MacPlatform;
using Pha_Mac;
using Proxy.Mono.Utility.PrxLog;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Pha_Mac.Tests
{
    public sealed class AppFixture : IDisposable
    {
        static readonly FieldInfo commandLine = typeof(Environment).GetField("s_commandLineArgs", BindingFlags.NonPublic | BindingFlags.Static);

        public string Home { get; }
        readonly bool ownHome;
        readonly string oldHome = Environment.GetEnvironmentVariable("HOME");
        readonly string[] oldArgs = Environment.GetCommandLineArgs();
        bool running;

        public static string NewHome()
        {
            string home = Path.Combine(Path.GetTempPath(), "pha_mac_tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(home);
            return home;
        }

        /// <summary>HOME in a fresh temporary folder and fresh singletons, without starting the program.</summary>
        public static AppFixture Unlaunched()
        {
            var app = new AppFixture(null);
            app.Prepare(new string[0]);
            return app;
        }

        public static AppFixture Launch(params string[] args) => Launch(null, args);

        public static AppFixture Launch(string home, params string[] args)
        {
            var app = new AppFixture(home);
            app.Start(args);
            return app;
        }

        AppFixture(string home)
        {
            ownHome = home == null;
            Home = home ?? NewHome();
        }

        /// <summary>Points HOME and the command line at this fixture and resets the program's singletons.</summary>
        internal void Prepare(string[] args)
        {
            Environment.SetEnvironmentVariable("HOME", Home);
            commandLine.SetValue(null, new[] { typeof(AppController).Assembly.Location }.Concat(args).ToArray());
            ResetSingletons();
        }

        void Start(string[] args)
        {
            Prepare(args);
            string logs = Path.Combine(Home, "Library", "Logs", "com.brisarix");
            Directory.CreateDirectory(logs);
            LogManager.LogLevel = LogLevel.Debug;
            LogManager.DebugFlags = ulong.MaxValue;
            MacFileLogger.Setup(logs, "hostagent", LogLevel.Debug);
            LogManager.PrxLog = new MacFileLogger("Phs");
            Driver.StartApp(args);
            running = true;
            Driver.WaitFor(() => AppController.Instance.Services.Running);
        }

        public string LogText => File.ReadAllText(Path.Combine(Home, "Library", "Logs", "com.brisarix", "hostagent.log"));

        /// <summary>Quits the program (WillTerminate and AppController.AppClosing run) and waits for it to end.</summary>
        public void Quit()
        {
            if (!running)
                return;
            running = false;
            Driver.StopApp();
        }

        static void ResetSingletons()
        {
            foreach (var type in typeof(AppController).Assembly.GetTypes())
                foreach (var f in type.GetFields(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
                    if (f.FieldType == type && !f.IsInitOnly && !f.IsLiteral)
                        f.SetValue(null, type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes) == null
                            ? null : Activator.CreateInstance(type, true));
        }

        public void Dispose()
        {
            Quit();
            MacFileLogger.Shutdown();
            LogManager.PrxLog = null;
            Environment.SetEnvironmentVariable("HOME", oldHome);
            commandLine.SetValue(null, oldArgs);
            if (ownHome)
                try { Directory.Delete(Home, true); } catch (IOException) { }
        }
    }
}
