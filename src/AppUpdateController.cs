/*
 * Downloads an update file from a URL into a Downloads folder under the user's documents folder
 * and shows progress in a window. It then opens the file with the workspace and sets CloseApp so
 * the caller can exit. AwakeFromNib attaches the WebClient events and starts the download. The
 * progress and completion callbacks move to the main thread, and completion either reports an
 * error or goes on to DoUpdate. The State field decides what the single Cancel/Close button does,
 * and CloseUpdateUI releases the client, stops the modal session and closes the window.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;

using AppKit;
using Foundation;
using ObjCRuntime;

using Proxy.Mono;
using Proxy.Mono.Common.Host;
using Proxy.Mono.Utility.PrxLog;

namespace Pha_Mac {
	[Register("AppUpdateController")]
	public partial class AppUpdateController : NSWindowController {
		/// <summary>
		/// Stage reached so far; OnCancel uses it to choose between cancelling the download,
		/// closing the window, or doing nothing more.
		/// </summary>
		enum State { NONE, DOWNLOADING, UPDATING, FINISHED, ERROR};
		/// <summary>
		/// Progress-bar values in percent: the download fills 0 to 80, and opening the file moves
		/// the bar to 90.
		/// </summary>
		private const double DOWNLOAD_PART = 80.0;
		private const double MOUNT_PART = 90.0;
		private const double UPDATE_PART = 95.0;

		/// <summary>
		/// AwakeFromNib attaches this client's events and CloseUpdateUI detaches and disposes it,
		/// so one controller serves a single download.
		/// </summary>
		private WebClient client = new WebClient ();
		private State state;
		/// <summary>
		/// Set by the first Cancel click; the completion handler reads it so that a stopped
		/// download is reported as cancelled.
		/// </summary>
		private bool   doCancel;
		private string downloadFile;
		private string volumePath;
		/// <summary>
		/// Becomes true only in ReportSuccess, after the downloaded file was opened.
		/// </summary>
		public bool CloseApp { get; private set; }

		public AppUpdateController (NativeHandle handle) : base (handle)
		{
		}

		[Export ("initWithCoder:")]
		public AppUpdateController (NSCoder coder) : base (coder)
		{
		}

		/// <summary>
		/// Loads the AppUpdate nib. The URL is kept for DoDownload, and CmdState is filled from the
		/// given state through CopyFrom.
		/// </summary>
		public AppUpdateController (string appBlobURL, HostModuleState state) : base ("AppUpdate")
		{
			Log.WriteInfo (Proxy.Mono.Common.Debug.Action.All, "AppUpdateController Called: {0}", appBlobURL);
			this.AppBlobURL = appBlobURL;
			this.CmdState = new HostModuleState (HostServerPlatform.MAC, HostServerMode.UINEW);
			this.CmdState.CopyFrom (state);
			this.CloseApp = false;
		}

		public new AppUpdate Window 
		{
			get { return (AppUpdate)base.Window; }
		}

		private string AppBlobURL { get; set; }
		private HostModuleState CmdState { get; set; }

		InstanceLogger instanceLogger;
		/// <summary>
		/// Created on first use, so any member can log without depending on initialisation order.
		/// </summary>
		private InstanceLogger Log
		{
			get
			{
				if (instanceLogger == null)
				{
					instanceLogger = new InstanceLogger(Proxy.Debug.Log.Logger, this);
				}

				return instanceLogger;
			}
		}

		public override void AwakeFromNib ()
		{
			base.AwakeFromNib ();

			// CanJoinAllSpaces keeps the progress window visible on every Space.
			this.Window.CollectionBehavior = NSWindowCollectionBehavior.CanJoinAllSpaces;
			this.doCancel = false;
			this.btnCancel.Activated += this.OnCancel;
			this.progressUpdate.MinValue = 0.0;
			this.progressUpdate.MaxValue = 100.0;
			this.progressUpdate.Indeterminate = false;

			// Handlers are attached before DoDownload starts the transfer so that no early
			// progress or completion event is missed.
			this.client.DownloadProgressChanged += this.Client_DownloadProgressChanged;
			this.client.DownloadFileCompleted += this.Client_DownloadFileCompleted;

			this.DoDownload ();
		}

		/// <summary>
		/// Each failure path reports an error and returns, which leaves the state at ERROR so the
		/// button then closes the window.
		/// </summary>
		private void DoDownload ()
		{
			Log.WriteInfo (Proxy.Mono.Common.Debug.Action.All, "DoDownload Got URL: {0}", this.AppBlobURL);
			if (this.AppBlobURL == null) {
				this.ReportError ("Wrong update URL.");
				return;
			}
			this.state = State.DOWNLOADING;
			this.ReportProgress (0.0, "Preparing download.");

			// The last path component of the URL becomes the local file name.
			string blobFile = new NSUrl (AppBlobURL).LastPathComponent;
			if (blobFile == null) {
				this.ReportError ("Download failed. Error: malformed URL");
				return;
			}

			string downloadDir = Path.Combine (Environment.GetFolderPath (Environment.SpecialFolder.MyDocuments), "Downloads");
            // CreateDirectory does nothing when the folder already exists.
            Directory.CreateDirectory (downloadDir);
			// Picks a name not yet on disk; null means all candidates up to name-99 are taken.
			this.downloadFile = GetDownloadFilePath (downloadDir, blobFile);
			if (this.downloadFile == null) {
				this.ReportError ("Download failed. Error: Can't create download file");
				return;
			}

			// DownloadFileAsync returns at once. Exceptions thrown right away, such as from an
			// unparsable URI, reach the catch, while later failures arrive in
			// Client_DownloadFileCompleted.
			try {
				this.client.DownloadFileAsync (new Uri (this.AppBlobURL), this.downloadFile);
				this.ReportProgress (0.0, "Download started.");
			} catch (Exception ex) {
				this.ReportError (string.Format ("Download failed: {0}", ex.Message));
			}
		}

		/// <summary>
		/// Called on the main thread from the completion handler; opening the file URL hands the
		/// file to its default application.
		/// </summary>
		private void DoUpdate ()
		{
			Log.WriteInfo (Proxy.Mono.Common.Debug.Action.All, "DoUpdate Got file: {0}", this.downloadFile);

			this.state = State.UPDATING;
			this.ReportProgress (MOUNT_PART, string.Format ("Opening downloaded update image: {0}.", this.downloadFile));

			if (NSWorkspace.SharedWorkspace.OpenUrl (NSUrl.CreateFileUrl (new [] { this.downloadFile }))) {
				this.ReportSuccess ("Running update. Application will now exit.");
			} else {
				// On failure the state stays UPDATING, so a Cancel click closes the window through
				// the UPDATING branch of OnCancel.
				this.ReportProgress (100.0, string.Format ("Error launching {0}", this.downloadFile));
			}
		}

		private void ReportProgress (double value, string message)
		{
			this.progressUpdate.DoubleValue = value;
			this.txtUpdate.StringValue = message;
		}

		private void ReportSuccess (string message)
		{
			Log.WriteInfo (Proxy.Mono.Common.Debug.Action.All, "ReportSuccess Success: {0}", message);
			this.state = State.FINISHED;
			this.progressUpdate.DoubleValue = 100.0;
			this.txtUpdate.StringValue = message;

			this.CloseApp = true;
			// The window closes one second after success. Adding the timer to the ModalPanel
			// run-loop mode lets it fire while a modal session is running.
			var closeTimer = NSTimer.CreateScheduledTimer (1.0, (t) => this.CloseUpdateUI ());
			NSRunLoop.Current.AddTimer (closeTimer, NSRunLoopMode.ModalPanel);
		}

		private void ReportError (string error)
		{
			Log.WriteError (Proxy.Mono.Common.Debug.Action.All, "ReportError Error: {0}", error);
			this.state = State.ERROR;
			this.txtUpdate.StringValue = error;
			// The new button title matches OnCancel, which closes the window at once when the
			// state is ERROR.
			this.btnCancel.Title = "Close";
		}

		private void Client_DownloadFileCompleted (object sender, AsyncCompletedEventArgs e)
		{
			// WebClient events can arrive off the main thread, so all UI work is queued to it.
			this.BeginInvokeOnMainThread (() => {
				// Cancellation is checked before Error, so a user abort shows "Cancelled." rather
				// than a failure message.
				if (e.Cancelled || this.doCancel) {
					this.ReportError ("Cancelled.");
				} else if (e.Error != null) {
					this.ReportError (string.Format ("Download failed: {0}", e.Error.Message));
				} else {
					this.DoUpdate ();
				}
			});
		}

		void Client_DownloadProgressChanged (object sender, DownloadProgressChangedEventArgs e)
		{
			this.BeginInvokeOnMainThread (() => {
				// kBpart is one percent of the total bytes. For example, 2,000,000 total and
				// 500,000 received give 20,000 and 25, scaled by 0.8 to 20 on the bar. When the
				// total is unknown (zero or negative), the bar stays at 0 and only the received KB
				// is shown.
				var kBpart = e.TotalBytesToReceive / 100.0;
				var percent = kBpart > 0 ? e.BytesReceived / kBpart * (DOWNLOAD_PART/100.0) : 0.0;
				ReportProgress (percent, kBpart > 0 ? String.Format ("Downloading: {0:F1}KB of {1:F1}KB.", e.BytesReceived / 1024.0, e.TotalBytesToReceive / 1024.0)
					: String.Format ("Downloading: {0:F1}KB.", e.BytesReceived / 1024.0));
			});
		}

		void OnCancel (object sender, EventArgs e)
		{
			Log.WriteInfo (Proxy.Mono.Common.Debug.Action.All, "Cancel Called by User");
			// In a terminal state the click closes the window; the steps below then only set
			// doCancel and match no branch.
			if (this.state == State.ERROR || this.state == State.FINISHED || this.state == State.NONE) {
				this.CloseUpdateUI ();
			}

			// Further clicks while a cancel is pending are ignored.
			if (this.doCancel) {
				return;
			}

			this.doCancel = true;

			if (this.state == State.DOWNLOADING) {
				// CancelAsync finishes later through Client_DownloadFileCompleted, which reports
				// "Cancelled." and turns the button into Close.
				this.client.CancelAsync ();
			} else if (this.state == State.UPDATING) {
				this.CloseUpdateUI ();
			}

		}

		/// <summary>
		/// Events are detached before the client is disposed so that no late callback touches the
		/// closing window. StopModal ends the application's current modal session.
		/// </summary>
		private void CloseUpdateUI ()
		{
			this.client.DownloadProgressChanged -= this.Client_DownloadProgressChanged;  
			this.client.DownloadFileCompleted -= this.Client_DownloadFileCompleted;
			this.client.Dispose ();

			NSWorkspace.SharedWorkspace.NotificationCenter.RemoveObserver (this, "NSWorkspaceDidMountNotification", null);
			NSApplication.SharedApplication.StopModal ();
			this.Window.Close ();
		}

		/// <summary>
		/// Returns downloadDir/appFileName if it is free, otherwise tries name-2.ext up to
		/// name-99.ext. For example, with update.zip and update-2.zip both present, the result is
		/// update-3.zip.
		/// </summary>
		private string GetDownloadFilePath (string downloadDir, string appFileName)
		{
			var originalFile = Path.Combine (downloadDir, appFileName);
			if (!File.Exists (originalFile)) {
                return originalFile;
			}

			var appNameOnly = Path.GetFileNameWithoutExtension (appFileName);
            var ext = Path.GetExtension (appFileName);
			for (var x = 2; x < 100; x++) {
				var newFileName = Path.Combine (downloadDir, string.Format("{0}-{1}{2}", appNameOnly, x, ext));
				if (!File.Exists (newFileName)) {
                    return newFileName;
				}
			}

			return null;
		}
	}
}
