using Foundation;
using AppKit;
using CoreGraphics;
using ObjCRuntime;
using Proxy.Mono.Host.PhServer;
using System.Linq;

namespace Pha_Mac
{
	[Register("PermissionToConnect")]
	public class PermissionToConnect : NSWindow
	{
        #region Constructors

        // Called when created from unmanaged code
        public PermissionToConnect(NativeHandle handle) : base(handle)
		{
			Initialize();
		}

        // Called when created directly from a XIB file
        [Export("initWithCoder:")]
        public PermissionToConnect(NSCoder coder) : base(coder)
        {
            Initialize();
        }

        // Shared initialization code
        void Initialize()
        {
      
        }
        #endregion

        void ReleaseDesignerOutlets()
        {
        }
	}
}
