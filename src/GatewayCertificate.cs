/*
 * The window class behind the certificate sheet, registered with Objective-C as GatewayCertificate
 * so the nib can create it. Both constructors only run the empty Initialize.
 */
using AppKit;
using Foundation;
using ObjCRuntime;

namespace Pha_Mac {
    [Register ("GatewayCertificate")]
    public partial class GatewayCertificate : NSWindow
    {
        public GatewayCertificate (NativeHandle handle) : base (handle)
        {
           Initialize ();
        }

        [Export ("initWithCoder:")]
        public GatewayCertificate (NSCoder coder) : base (coder)
        {
            Initialize ();
        }

        void Initialize ()
        {
        }
    }
}
