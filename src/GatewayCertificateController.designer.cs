using Foundation;

namespace Pha_Mac
{
	partial class GatewayCertificateController
	{
		[Outlet]
		AppKit.NSButtonCell btnAlwaysTrust { get; set; }

		[Outlet]
		AppKit.NSButton btnCancel { get; set; }

		[Outlet]
		AppKit.NSButton btnOk { get; set; }

		[Outlet]
		AppKit.NSButtonCell btnRejectErrors { get; set; }

		[Outlet]
		AppKit.NSButtonCell btnTrustPinned { get; set; }

		[Outlet]
		AppKit.NSTextField txtCertError { get; set; }

		[Outlet]
		AppKit.NSTextField txtCertName { get; set; }

		[Outlet]
		AppKit.NSTextField txtStation { get; set; }
	}
}
