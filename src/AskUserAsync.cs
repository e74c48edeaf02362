/*
 * Window class registered with the Objective-C runtime as AskUserAsync; it adds nothing to the
 * NSWindow behaviour.
 */
using AppKit;
using Foundation;
using ObjCRuntime;

namespace Pha_Mac {
	[Register ("AskUserAsync")]
	public class AskUserAsync : NSWindow
	{

		public AskUserAsync (NativeHandle handle) : base (handle)
		{
		}

		[Export ("initWithCoder:")]
		public AskUserAsync (NSCoder coder) : base (coder)
		{
		}
		    
		public override void AwakeFromNib ()
		{
			base.AwakeFromNib ();
		}
	}
}
