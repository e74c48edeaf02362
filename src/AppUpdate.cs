/*
 * Window class registered with the Objective-C runtime as AppUpdate. It can be built from a native
 * handle or from nib decoding, and adds nothing to NSWindow.
 */
using AppKit;
using Foundation;
using ObjCRuntime;

namespace Pha_Mac {
    [Register ("AppUpdate")]
    public class AppUpdate : NSWindow
    {
        public AppUpdate (NativeHandle handle) : base (handle)
        {
        }

        [Export ("initWithCoder:")]
        public AppUpdate (NSCoder coder) : base (coder)
        {
        }

        public override void AwakeFromNib ()
        {
            base.AwakeFromNib ();
        }
    }
}
