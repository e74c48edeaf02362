using Foundation;

namespace Pha_Mac {
	partial class AppUpdateController {
		[Outlet]
		AppKit.NSButton btnCancel { get; set; }

		[Outlet]
		AppKit.NSProgressIndicator progressUpdate { get; set; }

		[Outlet]
		AppKit.NSTextField txtUpdate { get; set; }

		void ReleaseDesignerOutlets ()
		{
			if (btnCancel != null) {
				btnCancel.Dispose ();
				btnCancel = null;
			}

			if (progressUpdate != null) {
				progressUpdate.Dispose ();
				progressUpdate = null;
			}

			if (txtUpdate != null) {
				txtUpdate.Dispose ();
				txtUpdate = null;
			}
		}
	}
}
