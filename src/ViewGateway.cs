using AppKit;
using Foundation;
using ObjCRuntime;

namespace Pha_Mac
{
	/// <summary>
	/// The registered name lets the XIB create this window class.
	/// </summary>
	[Register ("ViewGateway")]
	public class ViewGateway : NSWindow
	{
		#region Constructors

		// Called when created from unmanaged code
		public ViewGateway (NativeHandle handle) : base (handle)
		{
			// Both native construction paths share Initialize.
			Initialize ();
		}
		
		// Called when created directly from a XIB file
		// Use C# attributes to expose an initializer that takes an unmarshalled Objective-C instance
		[Export ("initWithCoder:")]
		public ViewGateway (NSCoder coder) : base (coder)
		{
			Initialize ();
		}

		// Shared initialization code
		private void Initialize()
		{
		}
		
		#endregion
		
		// Release all the outlets that have been setup
		private void ReleaseDesignerOutlets()
		{
		}
	}
}
