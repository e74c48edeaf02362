/*
 * Drives the main status panel. After the nib loads it wires the buttons to AppController actions.
 * UpdateState, called from the window's Update, sets the background and the terminate button from
 * the host state and sharing state, then raises StatusUpdate. In the Connected and Error states a
 * one-second repeating timer polls the gateway configurations and enables the alert button while
 * checking is on and any gateway reports a failing status. The alert button opens one gateway
 * error window at a time and waits for it to close before optionally showing preferences. The
 * timer stops on windowWillClose: or AppClosing.
 */
using System;
using AppKit;
using Foundation;
using CoreGraphics;
using ObjCRuntime;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Proxy.Mono.Host.PhSettings;
namespace Pha_Mac
{
    [Register("MainWindowController")]
    public class MainWindowController : NSWindowController
    {
        [Outlet]
        NSButton btnAlert { get; set; }

        [Outlet]
        NSButton btnExit { get; set; }

        [Outlet]
        NSButton btnSettings { get; set; }

        [Outlet]
        NSButton btnTerminate { get; set; }

        void ReleaseDesignerOutlets()
        {
            if (btnExit != null)
            {
                btnExit.Dispose();
                btnExit = null;
            }

            if (btnSettings != null)
            {
                btnSettings.Dispose();
                btnSettings = null;
            }

            if (btnTerminate != null)
            {
                btnTerminate.Dispose();
                btnTerminate = null;
            }

            if (btnAlert != null)
            {
                btnAlert.Dispose();
                btnAlert = null;
            }
        }

        /// <summary>
        /// Raised at the end of every UpdateState that gets past the AppController null check,
        /// whether or not a state case matched.
        /// </summary>
        public event EventHandler<EventArgs> StatusUpdate;

        #region Constructors

        // Called when created from unmanaged code
        public MainWindowController(NativeHandle handle) : base(handle)
        {
            Initialize();
        }

        // Called when created directly from a XIB file
        [Export("initWithCoder:")]
        public MainWindowController(NSCoder coder) : base(coder)
        {
            Initialize();
        }

        // Call to load from the XIB/NIB file
        public MainWindowController() : base("MainWindow")
        {
            Initialize();
        }

        // Shared initialization code
        void Initialize()
        {
            
        }

        #endregion

        
		public override void AwakeFromNib()
		{
            // Lets the panel appear on every Space rather than only the one it was opened on.
            Window.CollectionBehavior = NSWindowCollectionBehavior.CanJoinAllSpaces;
            Window.BackgroundColor =  NSColor.FromPatternImage(NSImage.ImageNamed("~BugPanelBackground~-Initializing.png"));

            btnSettings.Activated += (sender, e) =>
            {
                AppController.Instance.ShowPreferences();
            };

            btnExit.Activated += (sender, e) =>
            {
                // Only the first context returned is stopped; a null or empty list does nothing.
                var lstCtx = SettingsContextManager.Instance.GetAllContexts();

                if (lstCtx != null && lstCtx.Count > 0)
                    AppController.Instance.StopSharing(lstCtx[0].Context);
            };

            btnTerminate.Activated += (sender, e) =>
            {
                AppController.Instance.TerminateConnection();
            };

            btnAlert.Activated += ShowGatewayErrors;


			// AppKit must not dim the image of a disabled button, because EnableButtonTerminate
			// swaps in its own disabled image.
			btnTerminate.Cell.ImageDimsWhenDisabled = false;
			EnableButtonTerminate(false);

            btnAlert.Cell.ImageDimsWhenDisabled = false;
            EnableButtonAlert(false);
		}
        

        /// <summary>
        /// Connected and Error turn alert polling on; NotConfigured and Initializing leave the
        /// polling as it was.
        /// </summary>
        public void UpdateState()
        {
            if (AppController.Instance == null)
                return;

            switch (AppController.Instance.State)
            {
                case Phs.HostState.NotConfigured:
					Window.BackgroundColor = NSColor.FromPatternImage(NSImage.ImageNamed("~BugPanelBackground~-Error.png"));
                    EnableButtonTerminate(false);
                    break;

                case Phs.HostState.Initializing:
					// In Initializing, Connected and Error, sharing takes precedence: it shows the
					// sharing background and enables terminate regardless of the host state.
					if (AppController.Instance.SharingState == Phs.HostSharingState.isSharing)
					{
						Window.BackgroundColor = NSColor.FromPatternImage(NSImage.ImageNamed("~BugPanelBackground~-Sharing.png"));
                        EnableButtonTerminate(true);
					}
					else
					{
                        Window.BackgroundColor = NSColor.FromPatternImage(NSImage.ImageNamed("~BugPanelBackground~-Initializing.png"));
                        EnableButtonTerminate(false);
					}
                    break;

                case Phs.HostState.Connected:
					if (AppController.Instance.SharingState == Phs.HostSharingState.isSharing)
					{
						Window.BackgroundColor = NSColor.FromPatternImage(NSImage.ImageNamed("~BugPanelBackground~-Sharing.png"));
                        EnableButtonTerminate(true);
					}
					else
					{
                        Window.BackgroundColor = NSColor.FromPatternImage(NSImage.ImageNamed("~BugPanelBackground~-Connected.png"));
                        EnableButtonTerminate(false);
					}
                    // EnableCheckForAlerts replaces the timer, so each UpdateState in this state
                    // restarts the one-second poll.
                    EnableCheckForAlerts(true);
                    break;

                case Phs.HostState.Error:
					if (AppController.Instance.SharingState == Phs.HostSharingState.isSharing)
					{
						Window.BackgroundColor = NSColor.FromPatternImage(NSImage.ImageNamed("~BugPanelBackground~-Sharing.png"));
                        EnableButtonTerminate(true);
					}
					else
					{
                        Window.BackgroundColor = NSColor.FromPatternImage(NSImage.ImageNamed("~BugPanelBackground~-Error.png"));
                        EnableButtonTerminate(false);
					}
                    EnableCheckForAlerts(true);
                    break;
            }

            if (StatusUpdate != null)
                StatusUpdate(this, new EventArgs());
        }


        #region Gateway Error handling

        /// <summary>
        /// Set only while alert polling is running; ResetAlertTimer sets it back to null.
        /// </summary>
        private NSTimer alertTimer;
        /// <summary>
        /// Gate for the alert button: CheckForAlerts never enables it while this is false.
        /// </summary>
        private bool checkForAlerts;
        /// <summary>
        /// Not null while an error window is open; ShowGatewayErrors uses this to allow only one
        /// window at a time.
        /// </summary>
        private GatewayErrorController ctrlGatewayError;

        /// <summary>
        /// The handler waits for the error window to close without blocking the main thread. A
        /// thread-pool task blocks on an AutoResetEvent, and the window's WillClose event signals
        /// it. The code after the await reads the closed controller's choice.
        /// </summary>
        private async void ShowGatewayErrors(object sender, EventArgs e)
        {
            if (ctrlGatewayError != null)
            {
                // Don't open multiple windows
                return;
            }

            ctrlGatewayError = new GatewayErrorController(this);
            ctrlGatewayError.Window.MakeKeyAndOrderFront(this);
            ctrlGatewayError.Window.OrderFrontRegardless();
            // ModalPanel level keeps the error window above ordinary windows.
            ctrlGatewayError.Window.Level = NSWindowLevel.ModalPanel;
            NSApplication.SharedApplication.ActivateIgnoringOtherApps(true);

            var select = new AutoResetEvent(false);
            ctrlGatewayError.Window.WillClose += (obj, args) =>
            {
                select.Set();
            };

            await Task.Run(() =>
            {
                return select.WaitOne();
            });

            // Preferences open only if the error window recorded that choice before it closed.
            if (ctrlGatewayError.InvokeHostSettings)
            {
                AppController.Instance.ShowPreferences();
            }

            // Clearing the reference lets the next alert click open a fresh window.
            ctrlGatewayError = null;
        }

        /// <summary>
        /// Runs when the exported windowWillClose: selector is invoked and stops alert polling.
        /// </summary>
        [Export("windowWillClose:")]
        public void WindowWillClose(NSNotification notification)
        {
            ResetAlertTimer();
        }

        private void EnableButtonTerminate(bool enabled)
        {
			btnTerminate.Enabled = enabled;

            if (enabled)
				btnTerminate.Image = NSImage.ImageNamed("Terminate-Up.png");
			else
				btnTerminate.Image = NSImage.ImageNamed("Terminate-Disabled.png");
        }

        /// <summary>
        /// The order matters. An immediate check with the new flag updates the button at once, so
        /// turning checking off disables the button without waiting for a tick. Then any old timer
        /// is cleared and a new one starts only when checking is on.
        /// </summary>
        private void EnableCheckForAlerts(bool enabled)
        {
            checkForAlerts = enabled;

            CheckForAlerts(alertTimer);
            ResetAlertTimer();

            if (checkForAlerts)
                SetAlertTimer();
        }

		/// <summary>
		/// Calling ResetAlertTimer first means at most one repeating timer exists at a time.
		/// </summary>
		private void SetAlertTimer()
		{
            ResetAlertTimer();
            alertTimer = NSTimer.CreateRepeatingScheduledTimer(1, (t) => { CheckForAlerts(t); });
		}

        private void ResetAlertTimer()
		{
			if (alertTimer != null)
			{
                if (alertTimer.IsValid)
                    alertTimer.Invalidate();
                
                alertTimer = null;
			}
		}

        private void CheckForAlerts(NSTimer timer)
        {
            // Example: checkForAlerts true and one gateway in error enables the button; if
            // checkForAlerts is false, the button stays disabled whatever the gateways report.
            var enabled = checkForAlerts && HasGatewayErrors();
            EnableButtonAlert(enabled);
        }

        private void EnableButtonAlert(bool enabled)
        {
            btnAlert.Enabled = enabled;

            if (enabled)
                btnAlert.Image = NSImage.ImageNamed("Alert-Up.png");
            else
                btnAlert.Image = NSImage.ImageNamed("Alert-Disabled.png");
        }

        private bool HasGatewayErrors()
        {
            // Returns true at the first gateway whose LastStatus is neither ModelsSucceeded nor
            // ModelsPending; an empty list gives false.
            foreach (var configGw in Settings.Instance.GatewayConfigs)
            {
                if(configGw.LastStatus != Pha.Service.PHA_SERVER_CONNECT_RESULT.ModelsSucceeded
                    && configGw.LastStatus != Pha.Service.PHA_SERVER_CONNECT_RESULT.ModelsPending)
                    return true;
            }

            return false;
        }

		#endregion

		#region Properties

		/// <summary>
		/// Hides the base property with a cast, which throws if the loaded window is not a
		/// MainWindow.
		/// </summary>
		public new MainWindow Window
        {
            get { return (MainWindow)base.Window; }
        }

        #endregion

        #region Methods

        /// <summary>
        /// Polling is stopped before the window is told the app is closing.
        /// </summary>
        public void AppClosing()
        {
            ResetAlertTimer();
            Window.AppClosing();
        }

		#endregion
	}
}
