/*
 * The station name and the ProxyCertError come in through the constructor, and AwakeFromNib fills
 * three labels from them and wires the buttons. The pending choice lives in chosen, which starts
 * from the error's current Action. Each radio cell goes through Choose, which updates chosen and
 * the cell states together. Canceled starts true and only OK clears it, so a sheet ended any other
 * way reads as canceled and leaves Action untouched.
 */
using System;

using AppKit;
using Foundation;
using ObjCRuntime;

using Proxy.Mono.Utility.PrxCom;

namespace Pha_Mac {
    /// <summary>
    /// Shows a gateway's certificate error as a sheet and lets the user pick what to do with it.
    /// OK stores the pick in the ProxyCertError it was given; Cancel leaves it as it was.
    /// </summary>
    [Register("GatewayCertificateController")]
    public partial class GatewayCertificateController : NSWindowController {
        readonly string station;
        readonly ProxyCertError certError;
        CertErrorAction chosen;

        public GatewayCertificateController(NativeHandle handle) : base (handle) {
        }

        [Export("initWithCoder:")]
        public GatewayCertificateController (NSCoder coder) : base (coder) {
        }

        public GatewayCertificateController(string station, ProxyCertError ce) : base ("GatewayCertificate") {
            this.station = station;
            this.certError = ce;
            // ce is dereferenced here, so it must not be null.
            this.chosen = ce.Action;
            this.Canceled = true;
        }

        public override void AwakeFromNib () {
            txtStation.StringValue = String.Format(Extensions.tr("Gateway: {0}"), station);
            // A certificate error with no Cert shows an empty certificate name.
            txtCertName.StringValue = String.Format(Extensions.tr("Certificate: {0}"), certError.Cert != null ? certError.Cert.Name : "");
            // For example, error 6 shows "Error: 0x00000006 (the name does not match, not issued
            // by a trusted authority)".
            txtCertError.StringValue = String.Format(Extensions.tr("Error: 0x{0:x8} {1}"), certError.Error, DescribeError(certError.Error));

            btnAlwaysTrust.Activated += (sender, e) => Choose(CertErrorAction.alwaysTrust);
            btnTrustPinned.Activated += (sender, e) => Choose(CertErrorAction.trustPinned);
            btnRejectErrors.Activated += (sender, e) => Choose(CertErrorAction.rejectErrors);
            // Setting the states once here makes the cells show the starting choice before any
            // click.
            Choose(chosen);

            btnOk.Activated += (sender, e) => {
                // Only OK copies the pending choice back, so clicks followed by Cancel change
                // nothing.
                certError.Action = chosen;
                this.Canceled = false;
                this.Window.SheetParent.EndSheet(this.Window);
            };
            btnCancel.Activated += (sender, e) => {
                this.Canceled = true;
                this.Window.SheetParent.EndSheet(this.Window);
            };
        }

        void Choose(CertErrorAction action) {
            chosen = action;
            // Exactly one cell is on for each of the three actions, and any other value turns all
            // three off.
            btnAlwaysTrust.State = action == CertErrorAction.alwaysTrust ? NSCellStateValue.On : NSCellStateValue.Off;
            btnTrustPinned.State = action == CertErrorAction.trustPinned ? NSCellStateValue.On : NSCellStateValue.Off;
            btnRejectErrors.State = action == CertErrorAction.rejectErrors ? NSCellStateValue.On : NSCellStateValue.Off;
        }

        /// <summary>
        /// The error bits are those of System.Net.Security.SslPolicyErrors.
        /// </summary>
        static string DescribeError(int error) {
            var parts = new System.Collections.Generic.List<string>();
            if ((error & 1) != 0) parts.Add(Extensions.tr("no certificate"));
            if ((error & 2) != 0) parts.Add(Extensions.tr("the name does not match"));
            if ((error & 4) != 0) parts.Add(Extensions.tr("not issued by a trusted authority"));
            // Bits other than 1, 2 and 4 are ignored. When none of those bits is set the result is
            // empty, so error 0 shows no parentheses.
            return parts.Count > 0 ? "(" + String.Join(", ", parts) + ")" : "";
        }

        public bool Canceled { get; private set; }

        public new GatewayCertificate Window {
            get {
                return (GatewayCertificate)base.Window;
            }
        }
    }
}
