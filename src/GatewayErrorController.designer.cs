using Foundation;

namespace Pha_Mac
{
	partial class GatewayErrorController
	{
		[Outlet]
		AppKit.NSButton btnClose { get; set; }

		[Outlet]
		AppKit.NSButton btnSettings { get; set; }

		[Outlet]
		AppKit.NSTableView tblGatewayErrors { get; set; }
	}
}
