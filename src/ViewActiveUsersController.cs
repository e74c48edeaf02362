/*
 * Shows a window listing the active user records held by the ActiveUsers singleton and keeps that
 * list current. AwakeFromNib creates a nested data source, which takes a snapshot of
 * ActiveUsers.Instance.Records under a lock and subscribes to the singleton's four change events.
 * Each event takes a new snapshot on the main thread and asks the controller to reload the table.
 * Closing the window unsubscribes those handlers. The title is kept in a private property and
 * copied to the window on every refresh.
 */
using System;
using System.Collections.Generic;

using AppKit;
using Foundation;
using CoreFoundation;
using ObjCRuntime;

using Proxy.Mono.Host;
using Proxy.Mono.Host.PhServer;

namespace Pha_Mac
{
	[Register ("ViewActiveUsersController")]
	public class ViewActiveUsersController : NSWindowController
	{
		#region Designer Outlets ---------------------------------------------------------------------------------------
		
		/// <summary>
		/// Connected from the XIB, so it is null until the nib has loaded; AwakeFromNib and
		/// RefreshUI both dereference it.
		/// </summary>
		[Outlet]
		private NSTableView tblActiveUsers{ get; set; }
		
		void ReleaseDesignerOutlets()
		{
			if (tblActiveUsers != null) {
				tblActiveUsers.Dispose();
				tblActiveUsers = null;
			}
		}
				
		#endregion Designer Outlets ------------------------------------------------------------------------------------

		
		#region Constructor(s) -----------------------------------------------------------------------------------------

		// Called when created from unmanaged code
		public ViewActiveUsersController (NativeHandle handle) : base(handle)
		{
			Initialize();
		}
		
		// Called when created directly from a XIB file
		[Export ("initWithCoder:")]
		public ViewActiveUsersController (NSCoder coder) : base(coder)
		{
			Initialize();
		}
		
		// Call to load from the XIB/NIB file - we will pass in some stuff so we can make
		// adjustments as needed from our parent window, and show the suggested size.
		public ViewActiveUsersController (string title) : base("ViewActiveUsers")
		{
			// The title is only stored here because the window has not loaded yet; RefreshUI
			// copies it to Window.Title once AwakeFromNib runs.
			Title = title;
			Initialize();
		}
		
		// Shared initialization code
		private void Initialize()
		{
		}

		#endregion Constructor(s) --------------------------------------------------------------------------------------

		
		#region Initialization and DataSource --------------------------------------------------------------------------

		public override void AwakeFromNib ()
		{
			// Lets the window show on every Space instead of only the one it was opened on.
			Window.CollectionBehavior = NSWindowCollectionBehavior.CanJoinAllSpaces;

			// The data source's constructor takes the first snapshot, so the table has data before
			// it is attached below.
			DataSource = new ActiveUsersTableDataSource(this);
			
			// Unsubscribing on close stops the singleton's events from keeping the data source
			// alive and calling RefreshUI on a closed window.
			Window.WillClose += (object sender, EventArgs e) => { DataSource.Uninitialize(); };

			// Set the table view's data source
			tblActiveUsers.DataSource = DataSource;

			RefreshUI();
		}

		#endregion -----------------------------------------------------------------------------------------------------

		
		#region UI Update Methods --------------------------------------------------------------------------------------
		
		public void SetTitle(string title)
		{
			Title = title;
			RefreshUI();
		}
		
		/// <summary>
		/// ReloadData makes the table call GetRowCount and GetObjectValue again, so this is how a
		/// new snapshot reaches the screen.
		/// </summary>
		public void RefreshUI()
		{
			Window.Title = Title;
			tblActiveUsers.ReloadData();
		}

		#endregion Update handlers -------------------------------------------------------------------------------------
		
		#region Data Source Class --------------------------------------------------------------------------------------
		
		private class ActiveUsersTableDataSource : NSTableViewDataSource
		{
			/// <summary>
			/// Holds the list reference returned by ActiveUsers.Instance.Records. CacheRecords
			/// replaces the whole reference, and the lock guards that swap.
			/// </summary>
			private List<ActiveUserRecord> cachedRecords;
			private object cachedRecordsLock = new object();

			NSImage viewOnlyImg;
			NSImage remoteControlImg;

			ViewActiveUsersController Controller { get; set; }

			public ActiveUsersTableDataSource(ViewActiveUsersController controller)
			{
				// Remember the controller so that we can refresh the UI once the configuration set
				// changes, and it needs to update publisher configurations:
				Controller = controller;

				CacheRecords();

				// Setup event handlers to monitor changes made in the Active Users Manager, so that we can refresh the list:
				ActiveUsers.Instance.ActiveUserAdded += RefreshRecords;
				ActiveUsers.Instance.ActiveUserRemoved += RefreshRecords;
				ActiveUsers.Instance.ActiveUserChanged += RefreshRecords;
				ActiveUsers.Instance.RecordsChanged += RefreshRecords;

				viewOnlyImg		= NSImage.ImageNamed("view_only.png");
				remoteControlImg = NSImage.ImageNamed("remote_control.png");
			}

			public void Uninitialize()
			{
				// Unsubscribe from event handlers:
				ActiveUsers.Instance.ActiveUserAdded -= RefreshRecords;
				ActiveUsers.Instance.ActiveUserRemoved -= RefreshRecords;
				ActiveUsers.Instance.ActiveUserChanged -= RefreshRecords;
				ActiveUsers.Instance.RecordsChanged -= RefreshRecords;
			}

            /// <summary>
            /// Overloads with different argument types let one method name match the delegate type
            /// of each subscribed event.
            /// </summary>
            private void RefreshRecords(object sender, EventArgs e)
            {
                RefreshRecords();
			}

            private void RefreshRecords(object sender, ActiveUserEventArgs e)
            {
                RefreshRecords();
            }

            private void RefreshRecords()
            {
                // Events may be raised off the main thread, and AppKit table reloads belong on the
                // main thread, so the work is marshalled there.
                if (!NSThread.Current.IsMainThread)
                {
                    InvokeOnMainThread( () =>
                    {
                        CacheRecords();
                        RefreshUI();
                    } );

                    // Returning here keeps the snapshot and reload from also running on the
                    // calling thread.
                    return;
                }

                CacheRecords();
                RefreshUI();
			}

            private void RefreshUI()
            {
                Controller.RefreshUI();
            }

			private void CacheRecords()
			{
				lock( cachedRecordsLock ) {
					cachedRecords = ActiveUsers.Instance.Records;
				}
			}


			private List<ActiveUserRecord> Records
			{
				get { 
					lock( cachedRecordsLock ) {
						// The lazy fill calls CacheRecords while this lock is already held. This
						// does not deadlock because C# locks are reentrant on the same thread.
						if( cachedRecords == null ) CacheRecords();

						return cachedRecords;
					}
				}
			}
			
			// Required
			public override nint GetRowCount (NSTableView tableView)
			{
				return Records.Count;
			}
			
			// Required
			public override NSObject GetObjectValue (NSTableView tableView, NSTableColumn tableColumn, nint row)
			{
			    // Reading the reference once means the bounds check and the indexing below use the
			    // same list, even if CacheRecords swaps it in the meantime.
			    List<ActiveUserRecord> records = Records;
				// A row beyond the snapshot, for example after the list has shrunk, gives an empty
				// cell.
				if( row >= records.Count ) return null;
				
				string Id = tableColumn.Identifier.ToString();
				
				switch( Id ) {
				case "AUSER_IDENTITY":
					return (NSString) records[(int)row].AuthenticatedName;
					
				case "AUSER_RC_ACCESS":
					// Tests the remote-control flag in the services bitmask. Without the flag, the
					// break falls through to the view-only image returned at the end.
					if( (records[(int)row].ActiveServices & HaServiceType.msRCONTROL_CONNECT) != 0 )
						return remoteControlImg;
					
                    break;

                case "AUSER_ADDRESS":
                    return (NSString) records[(int)row].Address;
					
				case "AUSER_GATEWAY":
                    return (NSString) records[(int)row].Gateway;

                // Unknown column identifiers show an empty string.
                default:
				    return (NSString) "";
				}
				
		    	// Reached only from the AUSER_RC_ACCESS case when the remote-control flag is
		    	// clear.
		    	return viewOnlyImg;
			}
		}
		
		#endregion Data Source Class -----------------------------------------------------------------------------------

		
		#region Convenience properties ---------------------------------------------------------------------------------

		private string Title { get; set; }

		private ActiveUsersTableDataSource DataSource { get; set; }

		// Strongly typed window accessor
		public new ViewActiveUsers Window {
			// Casts the base window to the XIB's window class.
			get { return (ViewActiveUsers) base.Window; }
		}
		
		#endregion Convenience properties ------------------------------------------------------------------------------
	}
}
