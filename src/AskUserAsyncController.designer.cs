using Foundation;

namespace Pha_Mac {
	partial class AskUserAsyncController {
		[Outlet]
		AppKit.NSButton btnButton1 { get; set; }

		[Outlet]
		AppKit.NSButton btnButton2 { get; set; }

		[Outlet]
		AppKit.NSButton btnButton3 { get; set; }

		[Outlet]
		AppKit.NSTextField txtQuestion { get; set; }

		void ReleaseDesignerOutlets () {
			if (txtQuestion != null) {
				txtQuestion.Dispose ();
				txtQuestion = null;
			}

			if (btnButton1 != null) {
				btnButton1.Dispose ();
				btnButton1 = null;
			}

			if (btnButton2 != null) {
				btnButton2.Dispose ();
				btnButton2 = null;
			}

			if (btnButton3 != null) {
				btnButton3.Dispose ();
				btnButton3 = null;
			}
		}
	}
}
