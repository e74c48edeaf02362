/*
 * Runs a dialog asking whether a gateway may connect for remote control, with an optional
 * countdown that decides the answer when it ends. The constructor sets the permission mode,
 * seconds and gateway name. AwakeFromNib wires the buttons, starts the timer when the time is
 * nonzero, lists the active users and subscribes to user add and remove events that rewrite the
 * message. Yes, No, CloseDialog and countdown expiry all end in CloseImp, after which Granted
 * holds the answer.
 */
using System;

using Foundation;
using AppKit;
using ObjCRuntime;
using System.Collections.Generic;
using System.Linq;
using Proxy.Mono.Host.PhServer;

namespace Pha_Mac
{
	[Register("PermissionToConnectController")]
	public class PermissionToConnectController : NSWindowController
	{
		/// <summary>
		/// False from Initialize until Yes or an accepting countdown sets it.
		/// </summary>
		public bool Granted { get; private set; }
		public new PermissionToConnect Window { get { return (PermissionToConnect)base.Window; } }

		/// <summary>
		/// ptRequest means the countdown ends in rejection; any other value means it ends in acceptance.
		/// </summary>
		private int Permission { get; set; }
		private int Time { get; set; }
		private NSTimer Timer { get; set; }
		private string Gateway { get; set; }
		private List<string> Users { get; set; }
		/// <summary>
		/// Holds the return value of ShowActiveUsers from the Details button; CloseImp acts on it
		/// and clears it.
		/// </summary>
		private bool OwnActiveUsersDlg { get; set; }

		ViewActiveUsersController activeUsersCtrl;

		[Outlet]
		NSButton btnDetails { get; set; }

		[Outlet]
		NSButton btnNo { get; set; }

		[Outlet]
		NSButton btnYes { get; set; }

		[Outlet]
		NSTextField txtCountdown { get; set; }

		[Outlet]
		NSTextField txtCountdownMessage { get; set; }

		[Outlet]
		NSTextField txtUserMessage { get; set; }

		void ReleaseDesignerOutlets()
		{
			if (btnNo != null)
			{
				btnNo.Dispose();
				btnNo = null;
			}

			if (btnYes != null)
			{
				btnYes.Dispose();
				btnYes = null;
			}

			if (btnDetails != null)
			{
				btnDetails.Dispose();
				btnDetails = null;
			}

			if (txtCountdown != null)
			{
				txtCountdown.Dispose();
				txtCountdown = null;
			}

			if (txtCountdownMessage != null)
			{
				txtCountdownMessage.Dispose();
				txtCountdownMessage = null;
			}

			if (txtUserMessage != null)
			{
				txtUserMessage.Dispose();
				txtUserMessage = null;
			}
		}

        #region Constructors

        // Called when created from unmanaged code
        public PermissionToConnectController(NativeHandle handle) : base(handle)
        {
            Initialize();
        }

        // Called when created directly from a XIB file
        [Export("initWithCoder:")]
        public PermissionToConnectController(NSCoder coder) : base(coder)
        {
            Initialize();
        }
        /// <summary>
        /// A time of 0 means no countdown: the dialog waits for the user.
        /// </summary>
        public PermissionToConnectController(int permission, int time, string gateway) : base("PermissionToConnect")
        {
            Permission = permission;
            Time = time;
            Gateway = gateway;
            Initialize();
        }

        // Shared initialization code
        void Initialize()
		{
			Granted = false;
			OwnActiveUsersDlg = false;
		}

		#endregion

		public override void AwakeFromNib()
        {
            Window.CollectionBehavior = NSWindowCollectionBehavior.CanJoinAllSpaces;
            
            btnYes.Activated += OnYes;
            btnNo.Activated += OnNo;
            btnDetails.Activated += OnDetails;

			txtCountdown.StringValue = "";

			if (Time != 0)
			{
				RefreshTimerMessage();

				Timer = NSTimer.CreateRepeatingScheduledTimer(1, (t) =>
				{
					OnTimer(t);
				});
				// Adding the timer for the modal panel mode lets it keep ticking while the window
				// runs modally.
				NSRunLoop.Current.AddTimer(Timer, NSRunLoopMode.ModalPanel);
			}
			else
			{
                txtCountdownMessage.StringValue = "Waiting indefinitely for user input...";
			}

			// Snapshot of the current users; the add and remove handlers keep it up to date
			// afterwards.
			Users = ActiveUsers.Instance.Records.Select(v => v.AuthenticatedName).ToList();

			ShowCurrentUsersAndGatewayMessage();

			ActiveUsers.Instance.ActiveUserAdded += OnActiveUserAdded;
			ActiveUsers.Instance.ActiveUserRemoved += OnActiveUserRemoved;
		}

        private void OnActiveUserAdded(object sender, ActiveUserEventArgs e)
		{
			// User events can arrive off the main thread, and the text field must only be updated
			// on the main thread.
			if (!NSThread.Current.IsMainThread)
			{
                // This stuff has to occur on the UI thread
                InvokeOnMainThread(() =>
                {
                    AddUserToMessage(e.Record.AuthenticatedName);
                });
            }
			else
			{
				AddUserToMessage(e.Record.AuthenticatedName);
			}
        }

		private void OnActiveUserRemoved(object sender, ActiveUserEventArgs e)
		{
			if (!NSThread.Current.IsMainThread)
			{
                // This stuff has to occur on the UI thread
                InvokeOnMainThread(() =>
                {
                    RemoveUserFromMessage(e.Record.AuthenticatedName);
                });
            }
			else
			{
				RemoveUserFromMessage(e.Record.AuthenticatedName);
			}
		}


		public void AddUserToMessage(string user)
		{
			if (user == null)
				return;

			if (Users == null)
				Users = new List<string>();

			// Duplicate names are ignored, so the message never lists a user twice.
			if (!Users.Contains(user))
			{
				Users.Add(user);
				ShowCurrentUsersAndGatewayMessage();
			}
		}

		public void RemoveUserFromMessage(string user)
		{
			if (user == null || Users == null)
				return;

			if (Users.Contains(user))
			{
				Users.Remove(user);
				ShowCurrentUsersAndGatewayMessage();
			}
		}

		private void ShowCurrentUsersAndGatewayMessage()
		{
			// Example: gateway G with users A and B gives "Gateway G wants to connect for remote
			// control on behalf of A and B."; with no users the sentence ends right after "remote
			// control".
			string dialogMessage = string.Format("Gateway {0} wants to connect for remote control", Gateway);

			var ix = 0;
			foreach (var user in Users)
			{
				dialogMessage += (ix == 0) ? string.Format(" on behalf of {0}", user) : string.Format(" and {0}", user);
				ix++;
			}

			dialogMessage += ".";

			txtUserMessage.StringValue = dialogMessage;
		}

		private void RefreshTimerMessage()
		{
			if (Permission == (int)PermitState.ptRequest)
			{
                txtCountdownMessage.StringValue = "Time remaining before automatic rejection:";
				txtCountdown.StringValue = string.Format("{0} seconds", Time);
            }
			else
			{
                txtCountdownMessage.StringValue = "Time remaining before automatic acceptance:";
				txtCountdown.StringValue = string.Format("{0} seconds", Time);
            }
		}

		private void OnTimer(NSTimer timer)
		{
			// With Time 3 the display shows 3, then 2, then 1. On the next tick 1 - 1 is not above
			// 0, so the answer is decided about three seconds after the dialog appears.
			if (Time - 1 > 0)
			{
				Time--;
				RefreshTimerMessage();
			}
			else
			{
				// The ptRequest mode ends the countdown in refusal; any other mode ends it in
				// acceptance.
				if (Permission == (int)PermitState.ptRequest)
				{
					Granted = false;
				}
				else
				{
					Granted = true;
				}

				CloseImp();
			}
		}

		private void StopTimer()
		{
			// Timer is left untouched when it is null or already invalid.
			if (Timer != null && Timer.IsValid)
			{
				Timer.Invalidate();
				Timer = null;
			}
		}

		private void OnDetails(object sender, EventArgs e)
		{
			OwnActiveUsersDlg = AppController.Instance.ShowActiveUsers();
		}

		/// <summary>
		/// Unsubscribing here keeps the user events from updating a closed dialog.
		/// </summary>
		private void CloseImp()
		{
			// This is called in OnYes/OnNo/CloseDialog/OnTimer
			StopTimer();
			UnsubscribeFromUserNotifications();
			Window.Close();

			if (OwnActiveUsersDlg)
			{
				AppController.Instance.ShowActiveUsers(true);
				OwnActiveUsersDlg = false;
			}
		}

		private void OnYes(object sender, EventArgs e)
		{
			Granted = true;

			CloseImp();
		}

		private void OnNo(object sender, EventArgs e)
		{
			Granted = false;

			CloseImp();
		}

		/// <summary>
		/// Closing from outside counts as refusal.
		/// </summary>
		public void CloseDialog()
		{
			Granted = false;
			CloseImp();
		}

		private void UnsubscribeFromUserNotifications()
		{
			ActiveUsers.Instance.ActiveUserAdded -= OnActiveUserAdded;
			ActiveUsers.Instance.ActiveUserRemoved -= OnActiveUserRemoved;
		}
    }
}
