/*
 * AwakeFromNib gives the table a nested data source, which reads Settings.Instance afresh whenever
 * the table asks for its row count, and then hooks up the two buttons. Both buttons close the
 * window, so the owner checks InvokeHostSettings afterwards to learn which one was used.
 */
using System;
using System.Linq;

using AppKit;
using Foundation;
using ObjCRuntime;

using Proxy.Mono.Host.PhSettings;
using Proxy.Mono.Utility.PrxCom;

namespace Pha_Mac {
    /// <summary>
    /// Lists the gateways in error (those MainWindowController counts for its Alert button) with
    /// their status messages. "Open Settings" sets InvokeHostSettings and closes; the owner then
    /// opens the settings window.
    /// </summary>
    [Register("GatewayErrorController")]
    public partial class GatewayErrorController : NSWindowController {
        public GatewayErrorController(NativeHandle handle) : base (handle) {
        }

        [Export("initWithCoder:")]
        public GatewayErrorController (NSCoder coder) : base (coder) {
        }

        public GatewayErrorController(MainWindowController owner) : base ("GatewayError") {
        }

        public override void AwakeFromNib () {
            tblGatewayErrors.DataSource = new GatewayErrorsDataSource();
            tblGatewayErrors.ReloadData();

            btnSettings.Activated += (sender, e) => {
                InvokeHostSettings = true;
                Window.Close();
            };
            btnClose.Activated += (sender, e) => Window.Close();
        }

        public bool InvokeHostSettings { get; private set; }

        public new GatewayError Window {
            get {
                return (GatewayError)base.Window;
            }
        }

        class GatewayErrorsDataSource : NSTableViewDataSource {
            GatewayConfig[] errors = new GatewayConfig[0];

            public override nint GetRowCount (NSTableView tableView) {
                // Each row-count request rebuilds the snapshot, so rows always index the list
                // taken at the latest count. Any status other than ModelsSucceeded and
                // ModelsPending counts as an error.
                errors = Settings.Instance.GatewayConfigs.Where(g =>
                    g.LastStatus != Pha.Service.PHA_SERVER_CONNECT_RESULT.ModelsSucceeded &&
                    g.LastStatus != Pha.Service.PHA_SERVER_CONNECT_RESULT.ModelsPending).ToArray();
                return errors.Length;
            }

            public override NSObject GetObjectValue (NSTableView tableView, NSTableColumn tableColumn, nint row) {
                // A row past the snapshot yields empty text rather than an out-of-range error.
                if (row >= errors.Length) return (NSString)"";
                GatewayConfig config = errors[(int)row];
                // Unknown column identifiers also give empty text.
                switch (tableColumn.Identifier.ToString()) {
                    case "STATION_SPEC":
                        // Station gw1 over TCP on port 8443 reads "gw1 (TCP on 8443)", and with
                        // port 0 it reads "gw1 (TCP)".
                        return (NSString)(config.StationSpecifier + " (" + config.Protocol + (config.Port != 0 ? " on " + config.Port : "") + ")");
                    case "LAST_STATUS":
                        // The status is written as eight upper-case hex digits, for example
                        // 0x8007274D.
                        return (NSString)("0x" + config.LastStatus.ToString("X8"));
                    case "LAST_STATUS_MSG":
                        // Codes with no listed message fall back to the hex text that
                        // GetProxyErrorString builds.
                        return (NSString)HRESULT.GetProxyErrorString(config.LastStatus);
                }
                return (NSString)"";
            }
        }
    }
}
