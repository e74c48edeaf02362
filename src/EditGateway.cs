/*
 * Window class registered with the Objective-C runtime as EditGateway; both native constructors
 * call an Initialize hook that does nothing.
 */
using AppKit;
using Foundation;
using ObjCRuntime;

namespace Pha_Mac {
    [Register ("EditGateway")]
    public partial class EditGateway : NSWindow
    {
        public EditGateway (NativeHandle handle) : base (handle)
        {
           Initialize ();
        }

        [Export ("initWithCoder:")]
        public EditGateway (NSCoder coder) : base (coder)
        {
            Initialize ();
        }

        void Initialize ()
        {
        }
    }
}
