using AppKit;
using Foundation;
using ObjCRuntime;

namespace Pha_Mac
{
	/// <summary>
	/// Registered under this name so the XIB can instantiate this window class; renaming breaks NIB
	/// loading.
	/// </summary>
	[Register ("ViewActiveUsers")]
	public class ViewActiveUsers : NSWindow
	{
		#region Constructors

		// Called when created from unmanaged code
		public ViewActiveUsers (NativeHandle handle) : base (handle)
		{
			// Both native construction paths run the same setup, so Initialize must stay safe to
			// call from either.
			Initialize ();
		}
		
		// Called when created directly from a XIB file
		// Use C# attributes to expose an initializer that takes an unmarshalled Objective-C instance
		[Export ("initWithCoder:")]
		public ViewActiveUsers (NSCoder coder) : base (coder)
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
