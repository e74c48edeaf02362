using System;
using AppKit;
using Foundation;
using ObjCRuntime;

namespace Pha_Mac
{
	/// <summary>
	/// The settings window. BeforeOrderFront is raised before each show, so that its controller
	/// reloads the settings.
	/// </summary>
	[Register ("HostSettings")]
	public class HostSettings : NSWindow
	{
		public event EventHandler BeforeOrderFront;

		// Called when created from unmanaged code
		public HostSettings (NativeHandle handle) : base (handle)
		{
		}

		// Called when created directly from a XIB file
		[Export ("initWithCoder:")]
		public HostSettings (NSCoder coder) : base (coder)
		{
		}

		public override void MakeKeyAndOrderFront (NSObject sender)
		{
			BeforeOrderFront?.Invoke (this, EventArgs.Empty);
			base.MakeKeyAndOrderFront (sender);
		}
	}
}
