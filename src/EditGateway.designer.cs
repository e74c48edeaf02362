using AppKit;
using Foundation;

namespace Pha_Mac {
    public partial class EditGateway : NSWindow {
        void ReleaseDesignerOutlets () {
        }
    }
}
