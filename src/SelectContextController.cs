/*
 * Controls a modal dialog that shows a gateway context string and records the choice in Result: 0
 * for Cancel, 1001 for JustForNow, 1000 for SavePermanently. Each action stops the application's
 * modal session before closing the window, so a caller running the window modally can read Result
 * once the modal run returns.
 */
using System;

using Foundation;
using AppKit;
using ObjCRuntime;

namespace Pha_Mac
{
	[Register("SelectContextController")]
	public class SelectContextController : NSWindowController
	{
		public nint Result;

		string context_ = "";

        #region Constructors

        // Called when created from unmanaged code
        public SelectContextController(NativeHandle handle) : base(handle)
        {
        }

        // Called when created directly from a XIB file
        [Export("initWithCoder:")]
        public SelectContextController(NSCoder coder) : base(coder)
        {
        }

        public SelectContextController(string Context) : base("SelectContext")
        {
            context_ = Context;
        }

        public override void AwakeFromNib()
		{
            Window.CollectionBehavior = NSWindowCollectionBehavior.CanJoinAllSpaces;
			base.AwakeFromNib();
			// Filled after the nib has loaded so the outlet is connected; it stays empty unless
			// the string constructor was used.
			GatewayContext.StringValue = context_;
		}

        public new SelectContext Window
        {
            get { return (SelectContext)base.Window; }
        }

        #endregion

        [Action("Cancel:")]
		void Cancel(NSObject sender)
		{
			Result = 0;
			NSApplication.SharedApplication.StopModal();
			Window.Close();
		}

		[Action("JustForNow:")]
		void JustForNow(NSObject sender)
		{
			Result = 1001;
			NSApplication.SharedApplication.StopModal();
			Window.Close();
		}

		[Action("SavePermanently:")]
		void SavePermanently(NSObject sender)
		{
			Result = 1000;
			NSApplication.SharedApplication.StopModal();
			Window.Close();
		}

		[Outlet]
		NSTextField GatewayContext { get; set; }

		void ReleaseDesignerOutlets()
		{
		}
    }
}
