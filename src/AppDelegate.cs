/*
 * Acts as the macOS application delegate for the Host app. It takes its starting configuration
 * from command-line arguments, URLs opened through the app's custom scheme, and managed (MDM)
 * preferences. WillFinishLaunching registers the URL event handler before launch completes, so a
 * URL that arrives early is parsed by ProcessURL and parked in CachedStateFromUrl.
 * DidFinishLaunching then builds the initial state, starts the host, and feeds each candidate
 * state through AcceptState, which checks version and context and then calls SetState. SetState
 * routes the state to one of two loaders, which read settings from a file, a Base64 blob or an
 * HTTPS download and hand the JSON to LoadSettingsContext. The class also tracks sleep, wake and
 * session changes.
 */
using System;
using System.Collections.Generic;
using Foundation;
using CoreGraphics;
using AppKit;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using Phs;
using System.Net.Http;
using Proxy.Mono.Mac.InstallerLogic;
using System.Runtime.InteropServices;
using Proxy.Mono.Common.Host;
using Proxy.Mono.Utility.PrxPlatformInfo;
using Proxy.Mono.Utility.PrxLog;
using Proxy.Mono.Utility;
using System.Text;
using ObjCRuntime;
using System.Threading;
using System.Net.Security;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;

namespace Pha_Mac
{
    /// <summary>
    /// Registered with the Objective-C runtime under this name so the app can install it as the
    /// NSApplication delegate. It owns the launch sequence, the single-slot cache for a URL that
    /// arrives before services run, and a re-entrancy guard shared by every path that accepts a
    /// state.
    /// </summary>
    [Register ("AppDelegate")]
    public class AppDelegate : NSApplicationDelegate
    {
        // When debug number is changed, update it in Info.plist in Host Project !!!!
        public const int debugblockno = 1020;
        /// <summary>
        /// Key read from NSUserDefaults.StandardUserDefaults by ReadAndAcceptMDMConfig, where
        /// managed preferences pushed to the machine also appear. A non-null value becomes the
        /// state's external settings URL.
        /// </summary>
        public const string MDM_EXTERNAL_URL_KEY = "mdm_external_settings_url";
        /// <summary>
        /// Companion key for the internal settings URL. When both URLs are configured and both
        /// downloads succeed, SetStateFromMDM prefers the result from this one.
        /// </summary>
        public const string MDM_INTERNAL_URL_KEY = "mdm_internal_settings_url";

        /// <summary>
        /// Holds at most one state parsed from a URL that arrived while AppController services were
        /// not running. ProcessURL drops any later URL while this slot is filled.
        /// DidFinishLaunching uses it first when it builds the initial state, and applies it again
        /// after the command-line state.
        /// </summary>
        HostModuleState CachedStateFromUrl;
		/// <summary>
		/// Created in DidFinishLaunching and filled by StateFromCmdLine. Its FromOtherInstance
		/// value stays 0 unless a numeric from_instance argument was given, and that value decides
		/// both the parent-process watch and whether MDM is read.
		/// </summary>
		HostModuleState CmdLineState;
        /// <summary>
        /// Non-null only while the MDM configuration is being watched, which DidFinishLaunching
        /// starts in Remote mode for a first instance. WillTerminate stops it and clears it.
        /// </summary>
        MdmConfigurationWatcher MDMWatcher;
        /// <summary>
        /// Set to true only after an MDM state has been accepted. While it is true, SetState
        /// rejects any other state whose context is persist, so command-line and URL input cannot
        /// replace the MDM-provided Root settings.
        /// </summary>
        bool DontAcceptRootStatesOtherThanMDM = false;
        /// <summary>
        /// Re-entrancy guard for AcceptState. It is true from the start of an acceptance until its
        /// finally block runs, including while a dialog or an awaited download is pending. A second
        /// call made in that window returns false at once.
        /// </summary>
        bool accepting_ = false;
        InstanceLogger instanceLogger;
        /// <summary>
        /// Set only after SetInitialState and PostInitializeModuleState have both returned. It
        /// stays false if an exception escapes earlier in launch.
        /// </summary>
        public bool InstanceDidFinishLaunching { get; private set; } = false;
        /// <summary>
        /// Set between SetInitialState and PostInitializeModuleState, so it can be true while
        /// InstanceDidFinishLaunching is still false.
        /// </summary>
        public bool InitialStateIsSet { get; private set; } = false;

        /// <summary>
        /// Creates the wrapper on first use rather than in a field initializer, because the
        /// constructor already logs through it. Every later access returns the same instance.
        /// </summary>
        private InstanceLogger Log
        {
            get
            {
                if (instanceLogger == null)
                    instanceLogger = new InstanceLogger(Proxy.Debug.Log.Logger, this);
                return instanceLogger;
            }
        }

		/// <summary>
		/// Logs identifying details about the process to both the console and the error log at
		/// construction time, then installs the Mac platform-info handler. That handler must be in
		/// place before anything reads PrxPlatformInfo.Global.Handler, such as the OS-version check
		/// in CheckAccessibilitySettings.
		/// </summary>
		public AppDelegate()
        {
            string str = "AppDelegate Created. App Version: " + GetHostAppVersion() + ", Block No: " + debugblockno +
                ", App Path: " + GetHostAppPath() +
                ". OSX Version: " + NSProcessInfo.ProcessInfo.OperatingSystemVersionString +
                ", PID: " + NSProcessInfo.ProcessInfo.ProcessIdentifier;
            Console.WriteLine(str);
            Log.WriteError(str);

			PrxPlatformInfo.Global.Handler = new PrxPlatformInfoMac ();
		}

        /// <summary>
        /// Runs before DidFinishLaunching. It records the app version, runs the controller's
        /// pre-initialization, and then registers for the Internet/GetUrl Apple event so that URLs
        /// opened at launch are routed to HandleGetURLEvent. On failure it turns logging on,
        /// records the exception, shuts logging down and rethrows, so launch still fails.
        /// </summary>
        public override void WillFinishLaunching (NSNotification notification)
		{
			Log.WriteInfo ((uint) PrxLog.Msk.MODULE_STATE, "WillFinishLaunching - PreInitializeModuleState");

			try {
				PrxConfig.Global.Version = GetHostAppVersion ();
				AppController.Instance.PreInitializeModuleState ();

                // The selector string must match the Export attribute on HandleGetURLEvent
                // exactly, or URL events will not reach this object.
                NSAppleEventManager.SharedAppleEventManager.SetEventHandler(this, new Selector("handleGetURLEvent:withReplyEvent:"),
                AEEventClass.Internet, AEEventID.GetUrl);
            } catch (Exception ex) {
				MainClass.SetupLogging (true);

                string str = ("WillFinishLaunching caught exception: " + ex + " - " + ex.Message);
                Console.WriteLine(str);
                Log.WriteError((uint)PrxLog.Msk.MODULE_STATE, str);
                
                MainClass.ShutdownLogging ();

				throw;
			}
		}

        /// <summary>
        /// Drives the whole launch as an async void handler. The outer catch logs the exception and
        /// rethrows it, because nothing awaits this method. Steps run in a fixed order: parse the
        /// arguments, handle the registration and invalid-argument exits, set the initial state,
        /// initialize the host, watch the parent process, subscribe to workspace notifications,
        /// load MDM settings, then accept the command-line state and finally any cached URL state.
        /// </summary>
        public override async void DidFinishLaunching (NSNotification notification)
        {
            try {
                var args = Environment.GetCommandLineArgs();
                StringBuilder cmdargs = new StringBuilder();
                foreach (var arg in args)
                    cmdargs.AppendFormat("{0} ", arg);
                var logMsg = String.Format("DidFinishLaunching Called, with command line {0}", cmdargs.ToString());
                Console.WriteLine(logMsg);
                Log.WriteInfo((uint)PrxLog.Msk.MODULE_STATE, logMsg);

                // cmdline 
                CmdLineState = new HostModuleState(HostServerPlatform.Host, HostServerMode.Remote);
                // StateFromCmdLine returns 0 on success and a failure HRESULT if parsing throws.
                // When registerURL is present it returns early, so only that flag is filled.
                var cmdlineres = StateFromCmdLine(args, CmdLineState);

				// Registration mode registers the bundle path for the URL scheme and quits without
				// starting the host.
				if (CmdLineState.RegisterURL) {
					var r = Proxy.Mono.Mac.InstallerLogic.CoreFoundationMonoDevelop.RegisterApplication(NSBundle.MainBundle.BundlePath);
					Log.WriteInfo ((uint) PrxLog.Msk.MODULE_STATE, "DidFinishLaunching called RegisterApplication with result {0}, exiting...", r);
					NSApplication.SharedApplication.Terminate (this);
					return;
				}


				// A parse failure shows the About dialog modally and then terminates, so the user
				// sees something before the app exits.
				if (cmdlineres != 0) {
					Log.WriteInfo ((uint) PrxLog.Msk.MODULE_STATE, "DidFinishLaunching: Host launched from command line with invalid set of parameters.");
					AppController.Instance.ShowAboutDialogModal(true);
					NSApplication.SharedApplication.Terminate (this);
					return;
				}

                // With a debug value of 9, an exception is thrown on purpose. The outer catch logs
                // it and rethrows it.
                if (CmdLineState.DebugMode && CmdLineState.DebugValue == "9") {
                    logMsg = String.Format("DidFinishLaunching found DebugValue {0}, throwing...", CmdLineState.DebugValue);
                    throw new Exception (logMsg);
                }

                // Chooses the initial state by priority. A cached URL state wins, then a settings
                // file given on the command line, then the command line's context and web console
                // URL. A state that names a settings file is forced into the on-demand context,
                // with WebConsoleURL set to "file" and the started-by-URL server mode.
                var inistate = new HostModuleState(HostServerPlatform.Host, HostServerMode.Remote);
                if (CachedStateFromUrl != null) {
                    if (CachedStateFromUrl.HODSettingsFile != null && CachedStateFromUrl.HODSettingsFile != "") {
                        inistate.Context = HostModuleState.CONTEXT_ONDEMAND;
                        inistate.WebConsoleURL = "file";
                        inistate.HODSettingsFile = CachedStateFromUrl.HODSettingsFile;
						inistate.ServerMode = HostServerMode.INITIAL_STATE_FROM_STARTED_BY_URL_PS;
                    } else {
                        // A cached URL state without a file is copied whole, which keeps its URL
                        // or blob fields and its context.
                        inistate.CopyFrom(CachedStateFromUrl);
                    }
                } else if (CmdLineState.HODSettingsFile != null && CmdLineState.HODSettingsFile != "") {
                    inistate.Context = HostModuleState.CONTEXT_ONDEMAND;
                    inistate.WebConsoleURL = "file";
                    inistate.HODSettingsFile = CmdLineState.HODSettingsFile;
					inistate.ServerMode = HostServerMode.INITIAL_STATE_FROM_STARTED_BY_URL_PS;
                } else {
                    inistate.Context = CmdLineState.Context;
                    inistate.WebConsoleURL = CmdLineState.WebConsoleURL;
					// An on-demand context, compared without regard to case, selects the
					// started-by-URL mode. Any other context, including null, falls back to
					// Remote.
					inistate.ServerMode = inistate.Context.EqualsNoCase (HostModuleState.CONTEXT_ONDEMAND) == true ?
						HostServerMode.INITIAL_STATE_FROM_STARTED_BY_URL_PS : HostServerMode.Remote;
                }

                Log.WriteInfo((uint)PrxLog.Msk.MODULE_STATE, "DidFinishLaunching(0) initstate={0}", inistate);
                // SetInitialState has to run before PostInitializeModuleState and InitializeHost.
                // The log lines around it show how HostModuleState.Instance changes at each step.
                AppController.Instance.SetInitialState(inistate);
                Log.WriteInfo((uint)PrxLog.Msk.MODULE_STATE, "DidFinishLaunching(1) HostModuleState.ServerMode={0}, HostModuleState.WebConsoleURL={1}", HostModuleState.Instance.ServerMode, HostModuleState.Instance.WebConsoleURL);
                InitialStateIsSet = true;
                AppController.Instance.PostInitializeModuleState();
                InstanceDidFinishLaunching = true;
                Log.WriteInfo((uint)PrxLog.Msk.MODULE_STATE, "DidFinishLaunching(2) HostModuleState.ServerMode={0}, HostModuleState.WebConsoleURL={1}", HostModuleState.Instance.ServerMode, HostModuleState.Instance.WebConsoleURL);
                try {
                    // If host initialization fails, the app cannot continue. The user sees a
                    // critical alert, and the app terminates once OK is clicked.
                    await AppController.Instance.InitializeHost();
                    Log.WriteInfo((uint)PrxLog.Msk.MODULE_STATE, "DidFinishLaunching(3) HostModuleState.ServerMode={0}, HostModuleState.WebConsoleURL={1}", HostModuleState.Instance.ServerMode, HostModuleState.Instance.WebConsoleURL);
                } catch (Exception e) {
                    MainClass.SetupLogging(true);

                    Log.WriteError ((uint) PrxLog.Msk.MODULE_STATE, "AppController.InitializeHost caught exception");
                    Log.WriteException ((uint) PrxLog.Msk.MODULE_STATE, e);

                    var alert = new NSAlert() {
                        MessageText = "The Host was unable to initialize correctly due to a fatal error. The software will exit when OK is clicked, and Host will not be available.\r\n" +
                                      "Additional details are below, and should be reported to technical support:",
                        InformativeText = e.Message,
                        AlertStyle = NSAlertStyle.Critical
                    };
                    alert.AddButton("OK");
                    alert.RunModal();
                    NSApplication.SharedApplication.Terminate(this);
                    MainClass.ShutdownLogging();
                    return;
                }

                // A nonzero from_instance value is the PID of the process that launched this one.
                // Process.GetProcessById throws ArgumentException when that PID is not running,
                // which leaves openerProc null and skips the watch. Otherwise Parent_Exited quits
                // this instance when the launcher exits.
                if (CmdLineState.FromOtherInstance != 0)
                {
                    int openerPID = CmdLineState.FromOtherInstance;
                    Process openerProc = null;
                    try {
                        openerProc = Process.GetProcessById(openerPID);
                    } catch (ArgumentException) {
                    }
                    Log.WriteInfo((uint)PrxLog.Msk.MODULE_STATE, "AppDelegate.DidFinishLaunching looking for parent process {0}, found {1}", openerPID, openerProc?.ProcessName ?? "nothing");
                    if (openerProc != null) {
                        // Exited events fire only when EnableRaisingEvents is set, so it has to be
                        // set before the handler is attached.
                        openerProc.EnableRaisingEvents = true;
                        openerProc.Exited += Parent_Exited;
                    }
                }

                // Each observer selector here must match an Export attribute further down: system
                // sleep and wake, screen sleep and wake, and session activation and resignation.
                NSWorkspace.SharedWorkspace.NotificationCenter.AddObserver(this, new Selector("receiveSleepNote:"), new NSString("NSWorkspaceWillSleepNotification"), null);
                NSWorkspace.SharedWorkspace.NotificationCenter.AddObserver(this, new Selector("receiveScreenSleepNote:"), new NSString("NSWorkspaceScreensDidSleepNotification"), null);
                NSWorkspace.SharedWorkspace.NotificationCenter.AddObserver(this, new Selector("receiveScreenWakeNote:"), new NSString("NSWorkspaceScreensDidWakeNotification"), null);
                NSWorkspace.SharedWorkspace.NotificationCenter.AddObserver(this, new Selector("receiveWakeNote:"), new NSString("NSWorkspaceDidWakeNotification"), null);
                NSWorkspace.SharedWorkspace.NotificationCenter.AddObserver(this, new Selector("receiveActivateNote:"), new NSString("NSWorkspaceSessionDidBecomeActiveNotification"), null);
                NSWorkspace.SharedWorkspace.NotificationCenter.AddObserver(this, new Selector("receiveResignNote:"), new NSString("NSWorkspaceSessionDidResignActiveNotification"), null);

                Log.WriteInfo((uint)PrxLog.Msk.MODULE_STATE, "DidFinishLaunching(mdm) HostModuleState.ServerMode={0}, CmdLineState.FromOtherInstance={1}", HostModuleState.Instance.ServerMode, CmdLineState.FromOtherInstance);
                // MDM settings are read only by an instance in Remote mode that was not opened by
                // another instance. The initial read is awaited before the watcher starts, so a
                // persist-context command-line state is already checked against
                // DontAcceptRootStatesOtherThanMDM.
                if (HostModuleState.Instance.ServerMode == HostServerMode.Remote && CmdLineState.FromOtherInstance == 0) {
                    await ReadAndAcceptMDMConfig ();
                    MDMWatcher = new MdmConfigurationWatcher ();
                    MDMWatcher.ConfigurationChanged += HandleMDMConfigurationChange;
                    MDMWatcher.StartWatching ();
                }

                if (cmdlineres == 0) {
                    Log.WriteInfo((uint)PrxLog.Msk.MODULE_STATE, "DidFinishLaunching(4) HostModuleState.ServerMode={0}", HostModuleState.Instance.ServerMode);
                    // When the command-line state is rejected, the outcome depends on the mode. In
                    // Remote mode the rejection is ignored. A file-based console with services
                    // stopped waits. Anything else quits the app.
                    if (await AcceptState (CmdLineState) == false) {
                        if (HostModuleState.Instance.ServerMode == HostServerMode.Remote) {
                            Log.WriteInfo ((uint) PrxLog.Msk.MODULE_STATE, "DidFinishLaunching failed to AcceptState from command line, ignoring.");
                        }
                        else if (HostModuleState.Instance.WebConsoleURL.EqualsNoCase ("file") && AppController.Instance.Services.Running == false) {
                            Log.WriteInfo ((uint) PrxLog.Msk.MODULE_STATE, "DidFinishLaunching failed to AcceptState from command line, waiting.");
                        }
                        else {
                            Log.WriteInfo ((uint) PrxLog.Msk.MODULE_STATE, "DidFinishLaunching failed to AcceptState from command line, exiting.");
                            AppController.Instance.DoQuit ();
                            return;
                        }
                    }
                }

                // url
                if (CachedStateFromUrl != null) {
                    // The cached URL state is accepted last, after MDM and the command line. A
                    // rejection here returns from launch in every branch, and only the last branch
                    // quits.
                    if (await AcceptState (CachedStateFromUrl) == false) {
                        if (HostModuleState.Instance.ServerMode == HostServerMode.Remote) {
                            Log.WriteInfo ((uint) PrxLog.Msk.MODULE_STATE, "DidFinishLaunching failed to AcceptState from CachedStateFromUrl, ignoring.");
                            return;
                        }
                        else if (HostModuleState.Instance.WebConsoleURL.EqualsNoCase ("file") && AppController.Instance.Services.Running == false) {
                            Log.WriteInfo ((uint) PrxLog.Msk.MODULE_STATE, "DidFinishLaunching failed to AcceptState from CachedStateFromUrl, waiting.");
                            return;
                        }
                        else {
                            Log.WriteInfo ((uint) PrxLog.Msk.MODULE_STATE, "DidFinishLaunching completed AcceptState from CachedStateFromUrl, exiting.");
                            AppController.Instance.DoQuit ();
                            return;
                        }
                    }
                }
            }
            catch (Exception e) {
                MainClass.SetupLogging(true);
                Log.WriteError ((uint) PrxLog.Msk.MODULE_STATE, "DidFinishLaunching Failed to launch Host.");
                Log.WriteException ((uint) PrxLog.Msk.MODULE_STATE, e);
                MainClass.ShutdownLogging ();
                throw;
            }
        }

        /// <summary>
        /// Runs on whichever thread the Process class raises Exited on. It logs the PID stored in
        /// HostModuleState.Instance and asks the controller to quit.
        /// </summary>
        void Parent_Exited (object sender, EventArgs e)
        {
            Log.WriteError ((uint) PrxLog.Msk.MODULE_STATE, "AppDelegate received notice that parent process {0} has exited!", HostModuleState.Instance.FromOtherInstance);
            AppController.Instance.DoQuit ();
        }

        /// <summary>
        /// Stops the MDM watcher before the controller's closing logic runs, so a preference change
        /// during shutdown does not start another acceptance.
        /// </summary>
        public override void WillTerminate (NSNotification notification)
		{
			Log.WriteInfo ((uint) PrxLog.Msk.MODULE_STATE, "WillTerminate Called");
            if (MDMWatcher != null) {
                MDMWatcher.StopWatching();
                MDMWatcher = null;
            }
			AppController.Instance.AppClosing ();
		}

		/// <summary>
		/// Returning false keeps the app alive with no windows open, since it runs as a background
		/// host rather than a document app.
		/// </summary>
		public override bool ApplicationShouldTerminateAfterLastWindowClosed (NSApplication sender)
		{
			return false;
		}

		/// <summary>
		/// Called by the watcher with the changed key. The reload runs on a new thread-pool task,
		/// so the watcher callback returns at once. If an acceptance is already running, the
		/// AcceptState guard rejects this reload and it is logged as ignored.
		/// </summary>
		void HandleMDMConfigurationChange (string changedKey)
		{
            Log.WriteInfo((uint)PrxLog.Msk.MODULE_STATE, "Configuration key '" + changedKey + "' has changed. Reloading settings now...");
            new Task(async () =>
            {
                await ReadAndAcceptMDMConfig();
            }).Start();
        }

        /// <summary>
        /// Builds a persist-context state from the two MDM URL keys and accepts it only if at least
        /// one key is set. The persist context together with a URL is what makes SetState choose
        /// SetStateFromMDM. DontAcceptRootStatesOtherThanMDM is reset to false whenever the keys
        /// are missing or acceptance fails, so removing the MDM configuration lets other
        /// persist-context states through again.
        /// </summary>
        async Task ReadAndAcceptMDMConfig ()
        {
            HostModuleState mdmState = new HostModuleState(HostServerPlatform.Host, HostServerMode.Remote);
            mdmState.Context = HostModuleState.CONTEXT_PERSIST;

            var defaults = NSUserDefaults.StandardUserDefaults;
			mdmState.MDMExternalSettingsUrl = defaults.StringForKey (MDM_EXTERNAL_URL_KEY);
			mdmState.MDMInternalSettingsUrl = defaults.StringForKey (MDM_INTERNAL_URL_KEY);
			if (mdmState.MDMExternalSettingsUrl != null || mdmState.MDMInternalSettingsUrl != null) {
				Log.WriteInfo ((uint) PrxLog.Msk.MODULE_STATE, "ReadAndAcceptMDMConfig found MDM external settings URL: {0}, MDM internal settings URL: {1}", mdmState.MDMExternalSettingsUrl, mdmState.MDMInternalSettingsUrl);

				if (await AcceptState (mdmState)) {
					Log.WriteInfo ((uint) PrxLog.Msk.MODULE_STATE, "ReadAndAcceptMDMConfig successfully accepted MDM state.");
                    DontAcceptRootStatesOtherThanMDM = true;
                } else {
                    Log.WriteError ((uint) PrxLog.Msk.MODULE_STATE, "ReadAndAcceptMDMConfig failed to AcceptState from MDM, ignoring.");
                    DontAcceptRootStatesOtherThanMDM = false;
                }
            } else {
                DontAcceptRootStatesOtherThanMDM = false;
                Log.WriteInfo ((uint) PrxLog.Msk.MODULE_STATE, "ReadAndAcceptMDMConfig found no MDM settings URLs.");
            }
        }

		/// <summary>
		/// Decides whether a state may be applied, and then applies it with SetState. The checks
		/// run in this order: an upgrade offer when the state names a newer version, the
		/// services-running check, then context normalization. An unreadable version string is
		/// logged and skipped rather than rejected. The finally block clears the busy flag on every
		/// return and exception path.
		/// </summary>
		async Task<bool> AcceptState (HostModuleState state)
		{
			Log.WriteInfo ((uint) PrxLog.Msk.MODULE_STATE, "AcceptState {0}", state.ToString ());
			if (accepting_) {
				Log.WriteError ((uint) PrxLog.Msk.MODULE_STATE, "AcceptState: AppDelegate is busy accepting another state!");
				return false;
			}
			accepting_ = true;

			try {
				var curAppVer = GetHostAppVersion_Mac ();
				Log.WriteInfo ((uint) PrxLog.Msk.MODULE_STATE, "AcceptState: Current Host version: {0}, Version in State: {1}", curAppVer, state.HODVersion);
				if (state.HODVersion != null && state.HODVersion.Length > 0) {
					try {
						// Example: when the running version is 3.6.0 and the state says "3.6", the
						// parsed version has an undefined build that sorts below 0. CompareTo
						// therefore returns 1 and no upgrade is offered. With a running version of
						// 3.5.0 it returns -1 and the user is asked.
						var newAppVer = new Version (state.HODVersion);
						if (curAppVer.CompareTo (newAppVer) == -1) {
							// The code treats a result of 1 as the first button, Yes. Choosing it
							// opens the modal update window and rejects the state, whatever that
							// window does.
							if (await AppController.AskUserAsync (String.Format (Extensions.tr ("You are running Host version: {0}. There is a newer version of Host available: {1}. Do you want to upgrade?"), curAppVer, newAppVer), new string[] { "Yes", "No" }) == 1) {
								Log.WriteInfo ((uint) PrxLog.Msk.MODULE_STATE, "AcceptState: User choose to upgrade Host version. Exiting.");
								UpdateFromURL (state.WebConsolAppsURL, state);
								return false;
							} else
								Log.WriteInfo ((uint) PrxLog.Msk.MODULE_STATE, "AcceptState: User choose NOT to upgrade Host version. Continuing.");
						}
					} catch (Exception e) {
						Log.WriteError ((uint) PrxLog.Msk.MODULE_STATE, "AcceptState: Wrong version format passed down in State: {0}", state.HODVersion);
						Log.WriteException ((uint) PrxLog.Msk.MODULE_STATE, e);
					}
				}

				if (AppController.Instance.Services.Running == false) {
					Log.WriteError ((uint) PrxLog.Msk.MODULE_STATE, "AcceptState: AppController Services not running, ignoring state.");
					return false;
				}

				// A missing context is treated as on-demand, so the later comparisons never see
				// null.
				if (state.Context == null || state.Context.Length == 0)
					state.Context = HostModuleState.CONTEXT_ONDEMAND;

				// The ask context needs a web console URL to show in the chooser window. The
				// window is raised above other apps at the modal panel level.
				if (state.Context.EqualsNoCase (HostModuleState.CONTEXT_ASK)) {
					if (state.WebConsoleURL != null && state.WebConsoleURL != "") {
                        var ctrlSelectContext = new SelectContextController (state.WebConsoleURL);
                        ctrlSelectContext.Window.MakeKeyAndOrderFront (this);
                        ctrlSelectContext.Window.OrderFrontRegardless ();
                        ctrlSelectContext.Window.Level = NSWindowLevel.ModalPanel;
                        NSApplication.SharedApplication.ActivateIgnoringOtherApps (true);
                        // The wait for the window to close runs inside Task.Run, so the main
                        // thread stays free to run the window. WillClose signals the event, and
                        // the await continues once the window is gone.
                        AutoResetEvent select = new AutoResetEvent (false);
                        ctrlSelectContext.Window.WillClose += (object sender, EventArgs e) => {
                            select.Set ();
                        };
                        await Task.Run (() => { return select.WaitOne (); });
                        // The chooser's Result maps 1000 to the persist context and 1001 to
                        // on-demand. Any other value, such as closing the window without a choice,
                        // rejects the state.
                        if (ctrlSelectContext.Result == 1000) {
                            Log.WriteInfo ((uint) PrxLog.Msk.MODULE_STATE, "AcceptState: User chose to save permanently.");
                            state.Context = HostModuleState.CONTEXT_PERSIST;
                        }
						else if (ctrlSelectContext.Result == 1001) {
							Log.WriteInfo ((uint) PrxLog.Msk.MODULE_STATE, "AcceptState: User chose just for now.");
							state.Context = HostModuleState.CONTEXT_ONDEMAND;
						}
						else {
							Log.WriteInfo ((uint) PrxLog.Msk.MODULE_STATE, "AcceptState: User chose to cancel.");
							return false;
						}
					} else {
						Log.WriteError ((uint) PrxLog.Msk.MODULE_STATE, "AcceptState: WebConsoleURL is null or empty, ignoring.");
						return false;
					}
				}
				else if (!state.Context.EqualsNoCase (HostModuleState.CONTEXT_PERSIST) && !state.Context.EqualsNoCase (HostModuleState.CONTEXT_ONDEMAND)) {
					Log.WriteError ((uint) PrxLog.Msk.MODULE_STATE, "AcceptState: invalid context option {0}, defaulting to ondemand.", state.Context);
					state.Context = HostModuleState.CONTEXT_ONDEMAND;
				}

				Log.WriteInfo ((uint) PrxLog.Msk.MODULE_STATE, "AcceptState: Passed version check, controller services check and context check. State is accepted by this instance");

				return await SetState (state);
			}
			finally {
				accepting_ = false;
			}
		}

		/// <summary>
		/// Runs a modal session for the update window. The WillClose handler calls StopModal, which
		/// ends RunModalForWindow, and then the app quits if the controller set CloseApp. This call
		/// blocks the calling thread until the window closes.
		/// </summary>
		void UpdateFromURL (string appBlobURL, HostModuleState state)
		{
            var ctrlAppUpdate = new AppUpdateController (appBlobURL, state);
            ctrlAppUpdate.Window.MakeKeyAndOrderFront (this);
            ctrlAppUpdate.Window.OrderFrontRegardless ();
            ctrlAppUpdate.Window.WillClose += (sender, e) => {
                NSApplication.SharedApplication.StopModal ();
            };
            NSApplication.SharedApplication.RunModalForWindow (ctrlAppUpdate.Window);
            if (ctrlAppUpdate.CloseApp)
                AppController.Instance.DoQuit ();
		}

        /// <summary>
        /// Reads a JSON file while dropping whole-line comments. Each line is trimmed at the start,
        /// skipped if it then begins with "//", and appended with no line break. Example: the lines
        /// "  // note" and "  {\"a\": 1}" produce {"a": 1}. Comments after code on the same line
        /// are kept. Exceptions from opening or reading the file reach the caller.
        /// </summary>
        public static void LoadJson(string file, out string json)
        {
            json = "";
            using (StreamReader r = new StreamReader(file))
            {
                while (r.Peek() >= 0)
                {
                    var line = r.ReadLine();
                    if (line != null)
                    {
                        string trimmedline = line.TrimStart();
                        if (trimmedline.StartsWith("//") == false)
                            json += trimmedline;
                    }
                }
            }
        }

        /// <summary>
        /// Routes a state that has already passed AcceptState. A persist-context state that carries
        /// any MDM URL goes to the MDM loader. Once MDM has been accepted, any other
        /// persist-context state is rejected. Everything else goes to the file, blob or URL loader.
        /// </summary>
        public async Task<bool> SetState (HostModuleState state)
        {
            if ((!String.IsNullOrEmpty (state.MDMExternalSettingsUrl) || !String.IsNullOrEmpty (state.MDMInternalSettingsUrl)) &&
                state.Context.EqualsNoCase (HostModuleState.CONTEXT_PERSIST)) {
                return await SetStateFromMDM (state);
            }
			if (DontAcceptRootStatesOtherThanMDM && state.Context.EqualsNoCase(HostModuleState.CONTEXT_PERSIST)) {
				Log.WriteError ((uint) PrxLog.Msk.MODULE_STATE, "SetState: Cannot accept Root context state when MDM is set, ignoring.");
				return false;
			}
			return await SetStateFromCmdOrUrl (state);
		}

        /// <summary>
        /// Starts a download for each configured MDM URL, so both can run at once, and returns the
        /// result of loading the JSON into the Root context. Any exception from a download or from
        /// awaiting one ends in the outer catch and returns false.
        /// </summary>
        public async Task<bool> SetStateFromMDM(HostModuleState state)
        {
            Log.WriteInfo((uint)PrxLog.Msk.MODULE_STATE, "SetStateFromMDM [called from AcceptState] {0}", state.ToString());

            List<Task<String>> downloadTasks = new List<Task<String>>();
            Task<String> externalURLTask = null;
            Task<String> internalURLTask = null;
            try
            {
                if (!String.IsNullOrEmpty(state.MDMExternalSettingsUrl))
                {
                    Log.WriteInfo((uint)PrxLog.Msk.MODULE_STATE, "SetStateFromMDM downloading from external URL: {0}", state.MDMExternalSettingsUrl);
                    externalURLTask = DownloadSettings(state.MDMExternalSettingsUrl);
                    downloadTasks.Add(externalURLTask);
                }
                if (!String.IsNullOrEmpty(state.MDMInternalSettingsUrl))
                {
                    Log.WriteInfo((uint)PrxLog.Msk.MODULE_STATE, "SetStateFromMDM downloading from internal URL: {0}", state.MDMInternalSettingsUrl);
                    internalURLTask = DownloadSettings(state.MDMInternalSettingsUrl);
                    downloadTasks.Add(internalURLTask);
                }
                if (downloadTasks.Count == 0)
                {
                    Log.WriteError((uint)PrxLog.Msk.MODULE_STATE, "SetStateFromMDM: No MDM URLs provided in state, ignoring.");
                    return false;
                }

				// If the first task to finish faulted, the other task, when there is one, is
				// awaited directly. A fault there throws into the outer catch. With only one URL
				// configured, a fault returns false at once.
				Task<String> completedDownload = await Task.WhenAny(downloadTasks.ToArray());
				if (completedDownload.IsFaulted) {
					if (completedDownload == externalURLTask && internalURLTask != null) {
						await internalURLTask;
					} else if (completedDownload == internalURLTask && externalURLTask != null) {
						await externalURLTask;
					} else {
						Log.WriteError((uint)PrxLog.Msk.MODULE_STATE, "SetStateFromMDM: Cannot download settings from MDM configuration.");
						return false;
					}
				}
				// The internal URL wins when both answer, also when the external one answered first.
				if (internalURLTask != null)
					await Task.WhenAny(internalURLTask);
				// Example: the external download succeeds first while the internal one is still
				// pending. The internal task is awaited first, because Task.WhenAny on a single
				// task completes without rethrowing its fault. If the internal download then
				// succeeds its JSON is used, and if it faults the external JSON is used.
				string returnResult;
				if (internalURLTask != null && internalURLTask.IsCompleted && !internalURLTask.IsFaulted) {
					returnResult = internalURLTask.Result;
				} else if (externalURLTask != null && externalURLTask.IsCompleted && !externalURLTask.IsFaulted) {
					returnResult = externalURLTask.Result;
				} else {
					Log.WriteError ((uint) PrxLog.Msk.MODULE_STATE, "SetStateFromMDM: Failed to download settings from MDM URLs.");
					return false;
				}

				// An empty response body counts as a failure, so empty settings are never loaded.
				if (String.IsNullOrEmpty(returnResult)) {
					Log.WriteError ((uint) PrxLog.Msk.MODULE_STATE, "SetStateFromMDM: Failed to download settings from MDM URLs.");
					return false;
				}

				// Only the first 128 characters are logged. Math.Min keeps Substring in range for
				// shorter responses.
				Log.WriteDebug((uint)PrxLog.Msk.MODULE_STATE, "SetState downloaded json[0,127]:{0} [...]", returnResult.Substring(0, Math.Min(returnResult.Length, 128)));
				try
				{
					const string rootGroupName = "Root";
					Log.WriteDebug((uint)PrxLog.Msk.MODULE_STATE, "SetState calling pha.LoadSettingsContext({0})", rootGroupName);
					// The MDM path always loads into the context named Root and passes true as the
					// third argument, where the command, file and URL paths pass false.
					return await AppController.Instance.Services.pha.LoadSettingsContext(rootGroupName, returnResult, true);
				}
				catch (Exception e)
				{
					Log.WriteError((uint)PrxLog.Msk.MODULE_STATE, "SetState caught exception from LoadSettingsContext");
					Log.WriteException((uint)PrxLog.Msk.MODULE_STATE, e);
					return false;
				}
			}
			catch (Exception e)
			{
				Log.WriteError((uint)PrxLog.Msk.MODULE_STATE, "SetStateFromMDM caught exception downloading from MDM URLs");
				Log.WriteException((uint)PrxLog.Msk.MODULE_STATE, e);
				return false;
			}
		}

        /// <summary>
        /// Loads settings from the first source the state carries, checked in this order: file,
        /// Base64 blob, then URL. The first source present decides the result, even if later ones
        /// are set too. A file always loads into Root. A blob or a download loads into Root when
        /// the context is persist, and otherwise into a context named by WebConsoleURL. When the
        /// state has none of the three, the method logs and returns true.
        /// </summary>
        public async Task<bool> SetStateFromCmdOrUrl(HostModuleState state)
        {
            Log.WriteInfo((uint)PrxLog.Msk.MODULE_STATE, "SetStateFromCmdOrUrl [called from AcceptState] {0}", state.ToString());

			string file = state.HODSettingsFile;
			string base64data = state.HODSettingsBlob;
            string url = state.HODSettingsUrl;
            if (file != null)
            {
                string fileData = "";
                try
                {
                    Log.WriteInfo((uint)PrxLog.Msk.MODULE_STATE, "SetState reading from file {0}", file);
                    // Reading failures are caught here and return false. They are never passed to
                    // LoadSettingsContext.
                    LoadJson(file, out fileData);
                }
                catch (Exception e)
                {
                    Log.WriteError((uint)PrxLog.Msk.MODULE_STATE, "SetState caught exception opening/reading file: {0}", file);
                    Log.WriteException((uint)PrxLog.Msk.MODULE_STATE, e);
                    return false;
                }
                Log.WriteDebug((uint)PrxLog.Msk.MODULE_STATE, "SetState read json[0,127]:{0} [...]", fileData.Substring(0, Math.Min(fileData.Length, 128)));
                try
                {
                    const string rootGroupName = "Root";
                    Log.WriteDebug((uint)PrxLog.Msk.MODULE_STATE, "SetState calling pha.LoadSettingsContext({0})", rootGroupName);
                    return await AppController.Instance.Services.pha.LoadSettingsContext(rootGroupName, fileData, false);
                }
                catch (Exception e)
                {
                    Log.WriteError((uint)PrxLog.Msk.MODULE_STATE, "SetState caught exception from LoadSettingsContext");
                    Log.WriteException((uint)PrxLog.Msk.MODULE_STATE, e);
                    return false;
                }
            }

            if (base64data != null)
            {
                byte[] data;
                string blobDecodedTxt;
                try
                {
                    // Invalid Base64, such as a length that is not a multiple of four or a stray
                    // character, throws FormatException. That is logged and makes the method
                    // return false.
                    data = Convert.FromBase64String(base64data);
                }
                catch (Exception e)
                {
                    Log.WriteError((uint)PrxLog.Msk.MODULE_STATE, "SetState caught exception converting from Base64");
                    Log.WriteException((uint)PrxLog.Msk.MODULE_STATE, e);
                    return false;
                }
                try
                {
                    // The decoded bytes become text through Encoding.Default, the platform default
                    // encoding, before they are loaded as JSON.
                    blobDecodedTxt = Encoding.Default.GetString(data);
                }
                catch (Exception e)
                {
                    Log.WriteError((uint)PrxLog.Msk.MODULE_STATE, "SetState caught exception converting from byte[]");
                    Log.WriteException((uint)PrxLog.Msk.MODULE_STATE, e);
                    return false;
                }
                Log.WriteDebug((uint)PrxLog.Msk.MODULE_STATE, "SetState wcurl: {0}, json[0,127]:{1} [...]", state.WebConsoleURL, blobDecodedTxt.Substring(0, Math.Min(blobDecodedTxt.Length, 128)));
                try
                {
                    // A persist context loads into Root, and any other context uses WebConsoleURL
                    // as the context name, so each web console keeps its own on-demand settings.
                    string context = state.Context.EqualsNoCase(HostModuleState.CONTEXT_PERSIST) ? "Root" : state.WebConsoleURL;
                    Log.WriteDebug((uint)PrxLog.Msk.MODULE_STATE, "SetState calling pha.LoadSettingsContext({0})", context);
                    return await AppController.Instance.Services.pha.LoadSettingsContext(context, blobDecodedTxt, false);
                }
                catch (Exception e)
                {
                    Log.WriteError((uint)PrxLog.Msk.MODULE_STATE, "SetState caught exception from LoadSettingsContext");
                    Log.WriteException((uint)PrxLog.Msk.MODULE_STATE, e);
                    return false;
                }
            }

            if (url != null)
            {
                string returnResult;
                try
                {
                    // DownloadSettings may ask the user about a certificate before it returns.
                    // Every failure it raises, including a refusal, ends here as false.
                    returnResult = await DownloadSettings(url);
                }
                catch (Exception e)
                {
                    Log.WriteError((uint)PrxLog.Msk.MODULE_STATE, "SetState caught exception downloading from URL: {0}", url);
                    Log.WriteException((uint)PrxLog.Msk.MODULE_STATE, e);
                    return false;
                }
                Log.WriteDebug((uint)PrxLog.Msk.MODULE_STATE, "SetState downloaded json[0,127]:{0} [...]", returnResult.Substring(0, Math.Min(returnResult.Length, 128)));
                try
                {
                    string context = state.Context.EqualsNoCase(HostModuleState.CONTEXT_PERSIST) ? "Root" : state.WebConsoleURL;
                    Log.WriteDebug((uint)PrxLog.Msk.MODULE_STATE, "SetState calling pha.LoadSettingsContext({0})", context);
                    return await AppController.Instance.Services.pha.LoadSettingsContext(context, returnResult, false);
                }
                catch (Exception e)
                {
                    Log.WriteError((uint)PrxLog.Msk.MODULE_STATE, "SetState caught exception from LoadSettingsContext");
                    Log.WriteException((uint)PrxLog.Msk.MODULE_STATE, e);
                    return false;
                }
            }
            else
            {
                Log.WriteError((uint)PrxLog.Msk.MODULE_STATE, "SetState no URL or BLOB in state, ignoring");
                return true;
            }
        }

        /// <summary>
        /// Shared between the certificate callback and DownloadSettings. The callback records the
        /// first rejected destination and its policy errors here. DownloadSettings clears it at the
        /// start and end of each download and sets Accept after the user approves, which lets the
        /// retry pass validation.
        /// </summary>
        private CertificateValidationInfo LastCertificateValidationInfo { get; set; }
        /// <summary>
        /// Raised by TryDownloadSettings for every download failure and by DownloadSettings after a
        /// refused or failed retry. DownloadSettings catches this type to tell a download failure
        /// apart from other exceptions.
        /// </summary>
        public class FailedLoadSettingsException : Exception
        {
            public FailedLoadSettingsException() : base() { }
            public FailedLoadSettingsException(string s) : base(s) { }
        }

        /// <summary>
        /// Records one failed certificate check: the host name, the policy errors reported, and
        /// whether the user later approved that exact combination. Accept starts out false.
        /// </summary>
        private class CertificateValidationInfo
        {
            public string Destination { get; private set; }
            public SslPolicyErrors PolicyErrors { get; private set; }
            public bool Accept { get; set; }

            public CertificateValidationInfo(string dest, SslPolicyErrors sslPolicyErrors)
            {
                Destination = dest;
                PolicyErrors = sslPolicyErrors;
                Accept = false;
            }
        }

        /// <summary>
        /// Downloads settings and, at most once per call, asks the user to approve a certificate
        /// the platform rejected. The first attempt fails with a certificate record in place. Once
        /// the user approves, Accept is set, and the retry succeeds only if the callback sees the
        /// same host and errors again. The same callback is also added to ServicePointManager for
        /// the length of the call and removed in finally.
        /// </summary>
        private async Task<String> DownloadSettings(string url)
        {
            LastCertificateValidationInfo = null;
            ServicePointManager.ServerCertificateValidationCallback += RemoteCertificateValidationCallback;
            try
            {
                try
                {
                    return await TryDownloadSettings(url);
                }
                catch (FailedLoadSettingsException)
                {
                    // A failure with no certificate record, or one recorded with no policy errors,
                    // is passed on unchanged, because asking the user could not change the
                    // outcome.
                    if (LastCertificateValidationInfo == null || LastCertificateValidationInfo.PolicyErrors == SslPolicyErrors.None)
                    {
                        throw;
                    }
                }
                catch (Exception e)
                {
                    Log.WriteError ((uint) PrxLog.Msk.MODULE_STATE, "LoadSettings caught exception downloading from URL: {0}, Error: {1}", url, e);
                    await AppController.AskUserAsync(String.Format("Web Console: Failed to load settings from {0}.\nUnable to continue.", url), new string[] { "Ok" });
                    throw new FailedLoadSettingsException(String.Format("Failed to load settings from the URL. Stage: Download. {0}", e.Message));
                }

                // Reached only after a certificate failure was recorded. Whatever the user
                // decides, the finally block clears the record, so approval never carries over to
                // a later download.
                if (await UserAcceptsCertificateForSettings(LastCertificateValidationInfo.Destination, LastCertificateValidationInfo.PolicyErrors))
                {
                    LastCertificateValidationInfo.Accept = true;
                    try
                    {
                        return await TryDownloadSettings(url);
                    }
                    catch (Exception e)
                    {
                        Log.WriteError((uint) PrxLog.Msk.MODULE_STATE, "LoadSettings caught exception downloading from URL despite prior approval: {0}, Error: {1}", url, e);
                        await AppController.AskUserAsync("Failed to load settings from the URL despite prior approval.", new string[] { "Ok" });
                        throw new FailedLoadSettingsException();
                    }
                }
                else
                {
                    throw new FailedLoadSettingsException("Failed to load settings from the URL. Server presented invalid certificate which User didn't accept.");
                }
            }
            finally
            {
                LastCertificateValidationInfo = null;
                ServicePointManager.ServerCertificateValidationCallback -= RemoteCertificateValidationCallback;
            }
        }

        /// <summary>
        /// Makes one GET with a fresh handler that uses the shared validation callback, a no-cache
        /// request header and a 20-second timeout. EnsureSuccessStatusCode throws for any non-2xx
        /// status. Every exception, including timeouts and certificate rejections, is logged and
        /// rethrown as FailedLoadSettingsException with the original message added.
        /// </summary>
        private async Task<String> TryDownloadSettings (string url)
        {
            try {
                var handler = new HttpClientHandler();
                handler.ServerCertificateCustomValidationCallback = RemoteCertificateValidationCallback;

                using (var client = new HttpClient(handler)) {
                    client.DefaultRequestHeaders.CacheControl = new System.Net.Http.Headers.CacheControlHeaderValue() { NoCache = true };
                    client.Timeout = TimeSpan.FromSeconds(20);
                    using (HttpResponseMessage response = await client.GetAsync(url)) {
                        response.EnsureSuccessStatusCode();
                        using (HttpContent content = response.Content) {
                            return await content.ReadAsStringAsync();
                        }
                    }
                }
            }
            catch (Exception e) {
                Log.WriteError ((uint) PrxLog.Msk.MODULE_STATE, "LoadSettings caught exception downloading from URL: {0}, Error: {1}", url, e);
                throw new FailedLoadSettingsException(String.Format("Failed to load settings from the URL. Stage: Download. {0}", e.Message));
            }
        }

        /// <summary>
        /// Accepts any certificate that has no policy errors. Otherwise it finds the host from the
        /// sender, whether an HttpRequestMessage or a string. On the first failure in a download it
        /// records that host and its errors and rejects the certificate. A later call with the same
        /// host and errors returns the recorded Accept value. A call with a different combination
        /// is rejected and leaves the record unchanged.
        /// </summary>
        private bool RemoteCertificateValidationCallback (object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            Log.WriteInfo((uint)PrxLog.Msk.MODULE_STATE, "RemoteCertificateValidationCallback Destination: {0}, SslPolicyErrors: {1}.", sender, sslPolicyErrors);
            // If the certificate is OK
            if (sslPolicyErrors == SslPolicyErrors.None)
            {
                return true;
            }
            else
            {
                string destination = (sender as HttpRequestMessage)?.RequestUri?.Host ?? (sender as String);
                if (LastCertificateValidationInfo != null)
                {
                    // Allow if we got an exception last time with exactly the same info; otherwise
                    // the user would have to approve interactively twice for each server request.
                    if (LastCertificateValidationInfo.Destination == destination && LastCertificateValidationInfo.PolicyErrors == sslPolicyErrors)
                    {
                        return LastCertificateValidationInfo.Accept;
                    }
                }
                else
                {
                    LastCertificateValidationInfo = new CertificateValidationInfo(destination, sslPolicyErrors);
                }
                return false;
            }
        }

        /// <summary>
        /// Asks the user only for a single known policy error. SslPolicyErrors is a flags enum, so
        /// a combined value falls to the default case. Example: chain errors together with a name
        /// mismatch is rejected without any prompt. A value of None returns true without asking.
        /// </summary>
        private async Task<Boolean> UserAcceptsCertificateForSettings(string dest, SslPolicyErrors sslPolicyErrors)
        {
            Log.WriteInfo((uint)PrxLog.Msk.MODULE_STATE, "UserAcceptsCertificateForSettings Destination: {0}, SslPolicyErrors: {1}.", dest, sslPolicyErrors);

            string msg = "Unknown error.";
            switch (sslPolicyErrors)
            {
                case SslPolicyErrors.None:
                    return true;
                case SslPolicyErrors.RemoteCertificateChainErrors:
                    msg = String.Format(Extensions.tr("Web Console: {0}, presented untrusted certificate. Do you want to continue and connect?"), dest);
                    break;
                case SslPolicyErrors.RemoteCertificateNameMismatch:
                    msg = String.Format(Extensions.tr("Web Console: {0}, certificate didn't match DNS name. Do you want to continue and connect?"), dest);
                    break;
                case SslPolicyErrors.RemoteCertificateNotAvailable:
                    msg = String.Format(Extensions.tr("Web Console: {0}, didn't present SSL certificate. Do you want to continue and connect?"), dest);
                    break;
                default:
                    Log.WriteError((uint) PrxLog.Msk.MODULE_STATE, "UserAcceptsCertificateForSettings Unknown SslPolicyErrors: {0}.", sslPolicyErrors);
                    return false;
            }

            // A result of 1 is taken as the first button, Yes. Any other result rejects the
            // certificate.
            if (await AppController.AskUserAsync (msg, new string [] { "Yes", "No" }) == 1) {
                Log.WriteInfo((uint)PrxLog.Msk.MODULE_STATE, "UserAcceptsCertificateForSettings User choose to accept untrusted certificate for: {0}.", dest);
                return true;
            }
            else {
                Log.WriteInfo((uint)PrxLog.Msk.MODULE_STATE, "UserAcceptsCertificateForSettings User choose to reject untrusted certificate for: {0}.", dest);
                return false;
            }
        }

        /// <summary>
        /// Native entry point in the ApplicationServices framework that reports whether this
        /// process is trusted for accessibility access.
        /// </summary>
        [DllImport("/System/Library/Frameworks/ApplicationServices.framework/ApplicationServices")]
        private static extern bool AXIsProcessTrustedWithOptions(IntPtr options);
        /// <summary>
        /// Passes an options dictionary whose AXTrustedCheckOptionPrompt key holds the prompt flag.
        /// When prompt is true and the process is not trusted, macOS shows its accessibility
        /// permission prompt. The dictionary is disposed after the call, once its native handle has
        /// been used.
        /// </summary>
        public static bool IsProcessTrusted(bool prompt)
        {
			using (NSDictionary options = NSDictionary.FromObjectsAndKeys(
                       new NSObject[] { NSNumber.FromBoolean(prompt) }, new NSObject[] { new NSString("AXTrustedCheckOptionPrompt") }))
            {
                return AXIsProcessTrustedWithOptions(options.Handle);
            }
        }

        /// <summary>
        /// Requests the accessibility permission on macOS 10.14 and later, prompting if needed. On
        /// 10.15 and later it also starts a background task for screen recording. That task waits
        /// for accessibility trust when it was not granted at first, then triggers the
        /// screen-recording request on the main thread.
        /// </summary>
        private void CheckAccessibilitySettings()
        {
            var os = PrxPlatformInfo.Global.Handler.PlatformVersion;

            // "Accessibility" permission exists since 10.9, but we need to support 10.14+
            var v10_14 = new Version(10, 14);
            if (os < v10_14)
                return;

            // The prompt is requested here once. The background loop further down polls with
            // prompt false, so the dialog is not shown again on every check.
            bool was_trusted = IsProcessTrusted(true);

            // new permissions "Input Monitoring" and "Screen Recording" exist only 10.15+
            var v10_15 = new Version(10, 15);
            if (os >= v10_15)
            {
                Task.Run(async () =>
                {
                    // If interactive approach failed to load due to MDM or due to other reason,
                    // check trusted state and invoke requesting in 1 second anyway.
                    if (!was_trusted)
                    {
                        // 120 cycles will take 2 minutes, then attempt to invoke screen capturing approach anyway
                        for (int i = 0; i < 120; i++)
                        {
                            await Task.Delay(1000);
                            // Polls once a second and stops early once trust is granted. After
                            // about 120 seconds the loop ends, and the screen-recording request is
                            // made either way.
                            if (IsProcessTrusted(false))
                                break;
                        }
                    }

                    // Apple requires that API call CGWindowListCreateImage(), that requests
                    // screen capturing, must be called on Main Queue, otherwise it will be silently
                    // ignored.
                    // https://developer.apple.com/forums/thread/123408
                    //
                    // Normally, it should display system permission requesting window asking user to allow
                    // this application to access screen capture.
                    this.BeginInvokeOnMainThread(() =>
                    {
                        Phs.RCMacNativeCapturing.prxcap_trigger_screen_recording();
                    });
                });
            }
        }

        /// <summary>
        /// Uses the executable path from the first command-line argument and cuts it after the last
        /// ".app", ignoring case. Example: /Applications/Host.app/Contents/MacOS/Host gives
        /// /Applications/Host.app. A path without ".app" gives "??".
        /// </summary>
        private string GetHostAppPath()
		{
			string programpath = Environment.GetCommandLineArgs() [0];
			int idx = programpath.LastIndexOf(".app", StringComparison.CurrentCultureIgnoreCase);
			if (idx == -1)
				return "??";
			
			return programpath.Substring(0, idx + ".app".Length);
		}

		/// <summary>
		/// Builds a three-part Version from the ProxyVersion Info.plist entry, falling back to
		/// CFBundleShortVersionString when that entry is empty. Example: "3.5" becomes 3.5.0. A
		/// string with one part or more than four parts gives the fixed fallback 10.0.1000, and a
		/// non-numeric part makes int.Parse throw. This value is used for logging and PrxConfig.
		/// </summary>
		private Version GetHostAppVersion()
		{
			string ver = (string) (NSString) NSBundle.MainBundle.InfoDictionary ["ProxyVersion"];
            if (ver.Length == 0)
                ver = (string) (NSString) NSBundle.MainBundle.InfoDictionary ["CFBundleShortVersionString"];
			string[] parts = ver.Split('.');
			if (parts.Length == 4)
				return new Version (int.Parse (parts [0].Trim ()), int.Parse (parts [1].Trim ()), int.Parse (parts [3].Trim ()));
			else if (parts.Length == 3)
				return new Version (int.Parse (parts [0].Trim ()), int.Parse (parts [1].Trim ()), int.Parse (parts [2].Trim ()));
			else if (parts.Length == 2)
				return new Version (int.Parse (parts [0].Trim ()), int.Parse (parts [1].Trim ()), 0);
			else
				return new Version (10, 0, 1000);
		}

		/// <summary>
		/// Same parsing as GetHostAppVersion, but it reads only CFBundleShortVersionString.
		/// AcceptState compares this value with the state's version to decide whether to offer an
		/// upgrade.
		/// </summary>
		private Version GetHostAppVersion_Mac()
		{
			string ver = (string)(NSString)NSBundle.MainBundle.InfoDictionary["CFBundleShortVersionString"];
			string[] parts = ver.Split('.');
			if (parts.Length == 4)
				return new Version(int.Parse(parts[0].Trim()), int.Parse(parts[1].Trim()), int.Parse(parts[3].Trim()));
			else if (parts.Length == 3)
				return new Version(int.Parse(parts[0].Trim()), int.Parse(parts[1].Trim()), int.Parse(parts[2].Trim()));
			else if (parts.Length == 2)
				return new Version(int.Parse(parts[0].Trim()), int.Parse(parts[1].Trim()), 0);
			else
				return new Version(10, 0, 1000);
		}

        /// <summary>
        /// Returns the usage text as one string, joined from verbatim literals, so the line breaks
        /// and indentation in the source show up as written.
        /// </summary>
        public string GetCmdLineHelp()
        {
            return "Options:" + @"
                    -debug
                        Launch Host in Debug mode." + @"
                    -hod url
                        URL to HOD Settings." + @"
                    -hodsettings base64data
                        Base64 encoded HOD Settings." + @"
                    -ver version
                        Version of HOD software in wcapps location." + @"
                    -wc url
                        URL to web console landing page." + @"
                    -wcapps url
                        URL to web console wcapps folder." + @"
                    -gwsid GUID
                        WorkstationID of WC+Gateway installation." + @"
                    -registerURL
                        Register this app for the custom URL scheme 'proxyremotehost:'" + @"
                    -context [ask|persist|ondemand] 
                ";

        }
        

        /// <summary>
        /// Fills the state from parsed arguments and marks it as coming from the command line. The
        /// three settings sources are exclusive, checked in order: file, then hod, then
        /// hodsettings. A from_instance value that is not an integer leaves FromOtherInstance at 0.
        /// Any exception becomes E_FAIL, after the log entry.
        /// </summary>
        private int StateFromCmdLine(string[] args, HostModuleState state)
        {
			try
			{
				CommandLine progargs = new CommandLine (args);
				state.FromCommandLine = true;
				// The registerURL flag is read first, and the method returns before anything else
				// is read, because registration mode exits without using the rest of the state.
				state.RegisterURL = progargs ["registerURL"] != null;

				if (state.RegisterURL)
					return 0;

				// DebugMode only records whether the debug option is present. DebugValue keeps its
				// text, which DidFinishLaunching compares against "9".
				state.DebugMode = progargs["debug"] != null;
                state.DebugValue = progargs["debug"];

                int pid = 0;
                if (Int32.TryParse(progargs["from_instance"], out pid))
                {
                    state.FromOtherInstance = pid;
                }

                if (!String.IsNullOrEmpty(progargs["file"])) {
                    state.HODSettingsFile = progargs["file"];
                }
				else if (!String.IsNullOrEmpty(progargs["hod"])) {
					state.HODSettingsUrl = progargs["hod"];
				} else if (!String.IsNullOrEmpty(progargs["hodsettings"])) {
					state.HODSettingsBlob = progargs["hodsettings"];
				}

				state.HODVersion = progargs["ver"];
				state.WebConsoleURL = progargs["wc"];
				state.WebConsolAppsURL = progargs["wcapps"];
				state.GatewayWorkstationID = progargs["gwsid"];
                state.Context = progargs["context"];

                return 0;
			}
			catch (Exception e)
			{
				Log.WriteError ((uint) PrxLog.Msk.MODULE_STATE, "StateFromCmdLine Argument's parsing failed. Error: {0}", e.Message);
				return (int) PrxCom.HRESULT.E_FAIL;
			}
        }

        /// <summary>
        /// Turns a URL query into a state and returns an HRESULT. A missing query, a query with no
        /// pairs, or one with no settings source shows a critical alert and returns E_INVALIDARG.
        /// The file source is checked first and needs the user's confirmation, and cancelling
        /// returns E_ABORT. After that come hod, then hodsettings. Version, console URLs, gateway
        /// ID and context are read only after a source has been accepted.
        /// </summary>
        private int StateFromUrl(string queryString, HostModuleState state)
        {
            Log.WriteDebug ((uint) PrxLog.Msk.MODULE_STATE, "StateFromUrl()");

            if (queryString == null || queryString.Length == 0)
            {
                var alert = new NSAlert() { 
                    MessageText = "Host requires additional information supplied as application parameters in URL (missing activation URI).",
                    AlertStyle = NSAlertStyle.Critical 
                };
                alert.AddButton("OK");
                alert.RunModal();

                return (int)PrxCom.HRESULT.E_INVALIDARG;
            }

            // Keys come back lowercased, so the lookups below find parameters whatever their case
            // in the URL.
            NameValueCollection progargs = ConvertQueryToDictionary(queryString);
            if (progargs == null || progargs.Count == 0)
            {
                var alert = new NSAlert() { 
                    MessageText = "Host requires additional information supplied as application parameters in URL (missing activation URI).",
                    AlertStyle = NSAlertStyle.Critical 
                };
                alert.AddButton("OK");
                alert.RunModal();

                return (int)PrxCom.HRESULT.E_INVALIDARG;
            }

			string file = progargs["file"];
			string hod = progargs["hod"];
			string hodsettings = progargs["hodsettings"];
			if (file != null && file.Length != 0) {
				var confirm = new NSAlert() {
					MessageText = String.Format("Load the host settings from the file {0}?", file),
					AlertStyle = NSAlertStyle.Warning
				};
				confirm.AddButton("OK");
				confirm.AddButton("Cancel");
				if (confirm.RunModal() != 1000) // NSAlertFirstButtonReturn
					return (int) PrxCom.HRESULT.E_ABORT;
                Log.WriteInfo ((uint) PrxLog.Msk.MODULE_STATE, "StateFromUrl setting HODSettingsFile to {0}", file);
                state.HODSettingsFile = file;
            }
			else if (hod != null && hod.Length != 0) {
				Log.WriteInfo ((uint) PrxLog.Msk.MODULE_STATE, "StateFromUrl setting HODSettingsUrl to {0}", hod);
				state.HODSettingsUrl = hod;
			} else if (hodsettings != null && hodsettings.Length != 0) {
				Log.WriteInfo ((uint) PrxLog.Msk.MODULE_STATE, "StateFromUrl setting HODSettingsBlob");
				state.HODSettingsBlob = hodsettings;
			} else {
				var alert = new NSAlert() { 
					MessageText = "Host requires additional information supplied as application parameters in URL (missing hod=url or hodsettings=blob).",
					AlertStyle = NSAlertStyle.Critical 
				};
				alert.AddButton("OK");
				alert.RunModal();

				return (int) PrxCom.HRESULT.E_INVALIDARG;
			}

			state.HODVersion = progargs["ver"];
			state.WebConsoleURL = progargs["wc"];
			state.WebConsolAppsURL = progargs["wcapps"];
			state.GatewayWorkstationID = progargs["gwsid"];
            state.Context = progargs["context"];

            return 0;
        }

        /// <summary>
        /// Parses an incoming URL and accepts its state at once if services are running. While they
        /// are stopped, only the first parsed state is cached for DidFinishLaunching, and later
        /// ones are logged and dropped. A URL that fails to parse is dropped without touching the
        /// cache. Exceptions are logged here rather than rethrown, so nothing escapes to the event
        /// handler.
        /// </summary>
        async Task ProcessURL (NSUrl url)
		{
			Log.WriteInfo ((uint) PrxLog.Msk.MODULE_STATE, "ProcessURL({0}) Called.", url.AbsoluteString);
			try {
				var state = new HostModuleState (HostServerPlatform.Host, HostServerMode.INITIAL_STATE_FROM_STARTED_BY_URL_PS);
				// NSUrl.Query is the part after '?' without the '?', or null when there is none,
				// which StateFromUrl treats as missing.
				var res = StateFromUrl(url.Query, state);
				if (PrxCom.HRESULT.FAILED (res)) {
					Log.WriteError ((uint) PrxLog.Msk.MODULE_STATE, "ProcessURL StateFromUrl() failed with error: {0}.", res);
					return;
				}

				if (AppController.Instance.Services.Running == false) {
					if (CachedStateFromUrl == null) {
						Log.WriteError ((uint) PrxLog.Msk.MODULE_STATE, "ProcessURL: AppController Services not running, caching state.");
						CachedStateFromUrl = state;
						return;
					}
					else {
						Log.WriteError ((uint) PrxLog.Msk.MODULE_STATE, "ProcessURL: AppController Services not running, cache full, ignoring state.");
						return;
					}
				}

				if (await AcceptState (state) == false) {
					Log.WriteInfo ((uint) PrxLog.Msk.MODULE_STATE, "ProcessURL AcceptState() failed.");
				}
			}
			catch (Exception e) {
				Log.WriteError ((uint) PrxLog.Msk.MODULE_STATE, "ProcessURL Failed.");
				Log.WriteException ((uint) PrxLog.Msk.MODULE_STATE, e);
			}
		}

		/// <summary>
		/// Export name must match the selector registered in WillFinishLaunching. Descriptor items
		/// are indexed from 1, so the loop runs from 1 to NumberOfItems inclusive. Only items whose
		/// text starts with the app's scheme, ignoring case, are handled. Each is passed to
		/// ProcessURL without waiting, so the handler returns while processing goes on.
		/// </summary>
		[Export("handleGetURLEvent:withReplyEvent:")]
		public void HandleGetURLEvent(NSAppleEventDescriptor evt, NSAppleEventDescriptor replyEvt)
        {
            Log.WriteInfo((uint)PrxLog.Msk.MODULE_STATE, "HandleGetURLEvent Called");

            for (int i = 1; i <= evt.NumberOfItems; i++)
            {
                NSAppleEventDescriptor sub = evt.DescriptorAtIndex(i);
                if (sub != null && sub.StringValue != null && 
                    sub.StringValue.StartsWith("proxyremotehost://", StringComparison.OrdinalIgnoreCase))
                {
                    NSUrl URL = new NSUrl(sub.StringValue);
                    Log.WriteInfo((uint)PrxLog.Msk.MODULE_STATE, "HandleGetURLEvent Got URL: {0}", URL.AbsoluteUrl?.ToString());

                    ProcessURL(URL);
                }
            }
        }

        /// <summary>
        /// Marks the system as suspending and the screen as asleep. The service is told about the
        /// suspend only while the session is active and the mode is Remote. This is async void, so
        /// exceptions from SystemSuspend are not observed here.
        /// </summary>
        [Export("receiveSleepNote:")]
		public async void receiveSleepNote(NSNotification note)
        {
			Log.WriteInfo ((uint) PrxLog.Msk.MODULE_STATE, "receiveSleepNote System is going to Sleep mode");

			AppController.Instance.SystemIsSuspending = true;
			AppController.Instance.ScreenIsAsleep = true;

            if (AppController.Instance.Active && HostModuleState.Instance.ServerMode == HostServerMode.Remote) {
			    await AppController.Instance.Services.pha.SystemSuspend ();
            }
        }

		/// <summary>
		/// Only updates the screen flag. Unlike a full system sleep, nothing is sent to the
		/// service.
		/// </summary>
		[Export("receiveScreenSleepNote:")]
		public void receiveScreenSleepNote(NSNotification note)
		{
			Log.WriteInfo ((uint) PrxLog.Msk.MODULE_STATE, "receiveScreenSleepNote Screen is going to Sleep mode");
			AppController.Instance.ScreenIsAsleep = true;
		}

		/// <summary>
		/// Clears the screen flag without touching SystemIsSuspending, which only the system wake
		/// handler resets.
		/// </summary>
		[Export("receiveScreenWakeNote:")]
		public void receiveScreenWakeNote(NSNotification note)
		{
			Log.WriteInfo ((uint) PrxLog.Msk.MODULE_STATE, "receiveScreenWakeNote Screen is waking up");
			AppController.Instance.ScreenIsAsleep = false;
		}

		/// <summary>
		/// Reverses receiveSleepNote. Both flags are cleared, and SystemResume is sent under the
		/// same active and Remote condition.
		/// </summary>
		[Export("receiveWakeNote:")]
		public async void receiveWakeNote(NSNotification note)
		{
			Log.WriteInfo ((uint) PrxLog.Msk.MODULE_STATE, "receiveWakeNote System wakes up");

			AppController.Instance.SystemIsSuspending = false;
			AppController.Instance.ScreenIsAsleep = false;

            if (AppController.Instance.Active && HostModuleState.Instance.ServerMode == HostServerMode.Remote) {
			    await AppController.Instance.Services.pha.SystemResume ();
            }
        }

		/// <summary>
		/// Marks the session active before notifying the service, so the Active flag is already
		/// true when the sleep and wake handlers next check it.
		/// </summary>
		[Export("receiveActivateNote:")]
		public async void receiveActivateNote(NSNotification note)
        {
			Log.WriteInfo ((uint) PrxLog.Msk.MODULE_STATE, "receiveActivateNote session activated");

			AppController.Instance.Active = true;
			await AppController.Instance.Services.pha.SetActiveAgent ();
		}

		/// <summary>
		/// Marks the session inactive and stops display capture. There is no mode check here,
		/// unlike the sleep handler.
		/// </summary>
		[Export("receiveResignNote:")]
		public async void receiveResignNote(NSNotification note)
        {
			Log.WriteInfo ((uint) PrxLog.Msk.MODULE_STATE, "receiveResignNote session deactivated");

			AppController.Instance.Active = false;
			await AppController.Instance.Services.StopDisplayCapture ();
		}

        /// <summary>
        /// Splits on '&amp;' and then on the first '=' only, so values may contain '='. Keys are
        /// lowercased, a key without '=' gets the value "1", and pairs with an empty key are
        /// skipped. '+' becomes a space before percent-decoding, so an encoded %2B still decodes to
        /// '+'. Example: "Hod=a%2Bb+c&amp;debug" gives hod="a+b c" and debug="1". For a repeated
        /// key the last value wins.
        /// </summary>
        public static NameValueCollection ConvertQueryToDictionary(string Query)
        {
            NameValueCollection collection = new NameValueCollection();
            foreach (var pair in Query.Split('&'))
            {
                string[] parts = pair.Split(new char[] { '=' }, 2);
                if (parts.Length == 0 || parts[0] == "")
                    continue;
                string val = parts.Length > 1 ? parts[1] : "1";
                val = val.Replace('+', ' ');
                collection[parts[0].ToLower()] = Uri.UnescapeDataString(val);
            }
            return collection;
        }
    }
}
