using AppKit;
using Foundation;

namespace Pha_Mac {
    public partial class EditTag : NSWindow {
        void ReleaseDesignerOutlets () {
        }
    }
}
