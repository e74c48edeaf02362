/*
 * The window class behind the gateway error list, registered with Objective-C as GatewayError so
 * the nib can create it. Both constructors only run the empty Initialize.
 */
using AppKit;
using Foundation;
using ObjCRuntime;

namespace Pha_Mac {
    [Register ("GatewayError")]
    public partial class GatewayError : NSWindow
    {
        public GatewayError (NativeHandle handle) : base (handle)
        {
           Initialize ();
        }

        [Export ("initWithCoder:")]
        public GatewayError (NSCoder coder) : base (coder)
        {
            Initialize ();
        }

        void Initialize ()
        {
        }
    }
}
