/*
 * Window class registered with the Objective-C runtime as EditTag; both native constructors call
 * an Initialize hook that does nothing.
 */
using AppKit;
using Foundation;
using ObjCRuntime;

namespace Pha_Mac {
    [Register ("EditTag")]
    public partial class EditTag : NSWindow
    {
        public EditTag (NativeHandle handle) : base (handle)
        {
           Initialize ();
        }

        [Export ("initWithCoder:")]
        public EditTag (NSCoder coder) : base (coder)
        {
            Initialize ();
        }

        void Initialize ()
        {
        }
    }
}
