/*
 * Window class for the context-selection dialog; it adds no behaviour beyond being creatable from
 * native code or a nib.
 */
using AppKit;
using Foundation;
using ObjCRuntime;

namespace Pha_Mac
{
	[Register("SelectContext")]
	public class SelectContext : NSWindow
	{

		public SelectContext(NativeHandle handle) : base(handle)
		{
		}

        // Called when created directly from a XIB file
        [Export("initWithCoder:")]
        public SelectContext(NSCoder coder) : base(coder)
        {
        }

        public override void AwakeFromNib()
        {
            base.AwakeFromNib();
        }

        void ReleaseDesignerOutlets()
        {
        }
    }
}
