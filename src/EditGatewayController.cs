/*
 * Runs a sheet for editing a gateway's port, protocol and station specifier, and tests the
 * connection before accepting changed values. HandleOk validates and stores the input, then starts
 * TestGateway through the hosted service. The outcome arrives in OnTestGatewayConnectionReport,
 * which closes the sheet after a short delay on success, asks about certificate problems, or lets
 * the user keep a failing profile. After the sheet ends, the caller reads Port, Protocol,
 * StationSpecifier, AcceptedCertError, IsChanged and IsCanceled. inGatewayTest decides whether
 * Cancel aborts a running test or dismisses the sheet.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using AppKit;
using Foundation;
using ObjCRuntime;

using Proxy.Mono.Utility.PrxConfig;
using Proxy.Mono.Utility.PrxCom;
using Phs;

namespace Pha_Mac {
    [Register("EditGatewayController")]
    public partial class EditGatewayController : NSWindowController {
        /// <summary>
        /// Combo entry that stands for port 0; HandleOk turns it back into 0.
        /// </summary>
        readonly NSString StandardPort = new NSString("<Standard>");
        /// <summary>
        /// True from the start of TestGateway until the report arrives or Cancel aborts the test.
        /// </summary>
        private bool inGatewayTest = false;
        private NSTimer closeDialogTimer;

        #region Constructors

        // Called when created from unmanaged code
        public EditGatewayController(NativeHandle handle) : base (handle) {
            Initialize ();
        }
		
        // Called when created directly from a XIB file
        [Export("initWithCoder:")]
        public EditGatewayController (NSCoder coder) : base (coder){
            Initialize ();
        }

        // Call to load from the XIB/NIB file
        public EditGatewayController() : base ("EditGateway") {
            // Default values are standard port 0, protocol WSS and an empty station specifier.
            this.ReadOnly = false;
            this.OriginalPort = this.Port = 0;
            this.OriginalProtocol = this.Protocol = "WSS";
            this.OriginalStationSpecifier = this.StationSpecifier = "";
            this.IsChanged = false;
            this.IsCanceled = false;

            Initialize ();
        }

        public EditGatewayController(int port, string protocol, string stationSpecifier, bool readOnly) : base ("EditGateway") {
            this.ReadOnly = readOnly;
            this.OriginalPort = this.Port = port;
            // Null protocol or station become empty strings. The Original* values record the
            // starting state that HandleOk compares against for IsChanged.
            this.OriginalProtocol = this.Protocol = (protocol != null) ? protocol : "";
            this.OriginalStationSpecifier = this.StationSpecifier = (stationSpecifier != null) ? stationSpecifier : "";
            
            this.IsChanged = false;
            this.IsCanceled = false;
            Initialize ();
        }

        void Initialize () {
        }
        #endregion

        public override void AwakeFromNib ()
        {
            // Read-only mode disables only the inputs; the buttons stay active.
            comboPort.Enabled = !ReadOnly;
            comboProtocol.Enabled = !ReadOnly;
            txtStationSpecifier.Enabled = !ReadOnly;
            txtTestingLabel.Hidden = true;

            btnOk.Activated += this.HandleOk;
            btnCancel.Activated += this.HandleCancel;

            // The standard entry is always added first.
            comboPort.Add(StandardPort);
            
            string cfg_port;
            // known_gateway_ports is a comma-separated list; each entry must parse as an integer,
            // and entries equal to 0 are skipped.
            Global.Handler.GetValue("known_gateway_ports", out cfg_port);
            if (cfg_port != null)
            {
                List<string> known_ports = new List<string>(cfg_port.Split(new char[] { ',' }));
                foreach (string s in known_ports)
                {
                    if (Int32.Parse(s) != 0)
                    {
                        comboPort.Add(new NSString(s));
                    }
                }
            }

            if (Port == 0)
            {
                comboPort.Select(StandardPort);
            }
            else
            {
                NSString portItem = new NSString(Port.ToString());
                // The current port is added even if the configured list already holds it, so it
                // can be selected.
                comboPort.Add(portItem);
                comboPort.Select(portItem);
            }

            // The protocol is selected by matching its text against the combo items.
            comboProtocol.Select(new NSString(Protocol));

            txtStationSpecifier.StringValue = StationSpecifier;
        }

        async void HandleCancel(object sender, EventArgs e) {
            // During a test, Cancel aborts only the test: it unsubscribes, cancels the service
            // call and re-enables the inputs while the sheet stays open.
            if (inGatewayTest) {
                AppController.Instance.Services.pha.TestGatewayConnectionReport -= this.OnTestGatewayConnectionReport;
                await AppController.Instance.Services.pha.CancelTestGateway();
                this.txtTestingLabel.Hidden = true;
                EnableUIElements(true);
                inGatewayTest = false;
            }
            else {
                // Dismissing resets IsChanged, but the properties keep whatever a previous OK
                // click stored.
                this.IsChanged = false;
                this.IsCanceled = true;
                this.Window.SheetParent.EndSheet(this.Window);
            }
        }

        async void HandleOk(object sender, EventArgs e) {
            int port = 0;
            string portValue = comboPort.StringValue;
            if (portValue != this.StandardPort.ToString()) {
                // Only digits are accepted, so "-1" fails here. Empty text passes All but fails
                // TryParse, and "70000" parses but fails the range check below.
                bool isNumber = portValue.All(char.IsDigit) && Int32.TryParse(portValue, out port);
                if (!isNumber) {
                    HostSettingsController.Alert(this.Window, "Port should be a number from 1 to 65535.");
                    return;
                }
                if (port <= 0 || port > 65535) {
                    HostSettingsController.Alert(this.Window, "Port should be a number from 1 to 65535.");
                    return;
                }
            }

            // WSS is used when no protocol item is selected.
            string protocol = (comboProtocol.SelectedValue != null) ? comboProtocol.SelectedValue.Description : "WSS";

            string station = this.txtStationSpecifier.StringValue;
            if (station.Length == 0) {
                HostSettingsController.Alert(this.Window, "Station Specifier must not be empty.");
                return;
            }

            // isNewValue tells whether this click changed the stored values, while IsChanged
            // compares them with the originals.
            bool isNewValue = false;
            if (this.Port != port) {
                this.Port = port;
                isNewValue = true;
            }
            if (this.Protocol != protocol) {
                this.Protocol = protocol;
                isNewValue = true;
            }
            if (this.StationSpecifier != station) {
                this.StationSpecifier = station;
                isNewValue = true;
            }

            this.IsChanged =  this.OriginalPort != this.Port ||
                              this.OriginalProtocol != this.Protocol ||
                              this.OriginalStationSpecifier != this.StationSpecifier;
            // The test runs for changed values that are new since the last click, or for a retry
            // after a cancelled or declined test. For example, after answering No to a failed
            // test, pressing OK again with the same values tests again. Values equal to the
            // originals close the sheet without any test.
            if (this.IsChanged && (isNewValue || this.IsCanceled)) {
                await TestGateway();
            }
            else {
                this.Window.SheetParent.EndSheet(this.Window);
            }
        }

        /// <summary>
        /// The result is not taken from this call; it arrives through the
        /// TestGatewayConnectionReport event, which is subscribed before the test starts. The
        /// method always returns true.
        /// </summary>
        private async System.Threading.Tasks.Task<bool> TestGateway() {
            // Cancel stays enabled so the user can abort the test.
            EnableUIElements(false);

            txtTestingLabel.StringValue = Extensions.tr("Testing connection to Gateway...");
            txtTestingLabel.Hidden = false;

            inGatewayTest = true;
            AppController.Instance.Services.pha.TestGatewayConnectionReport +=
                new PhaHostedService.OnTestGatewayConnectionReport(OnTestGatewayConnectionReport);
            await AppController.Instance.Services.pha.TestGateway(Protocol, Port, StationSpecifier);

            return true;
        }

        void OnTestGatewayConnectionReport(string Protocol, int Port, string Station, int hResult, string Message, ProxyCertError CertError){
            // Runs on the main thread. It unsubscribes first, so only one report is handled per
            // test, and an hResult of 0 means the connection worked.
            Action showDialog = async () => {
                AppController.Instance.Services.pha.TestGatewayConnectionReport -= this.OnTestGatewayConnectionReport;
                inGatewayTest = false;

                if (hResult == 0) {
                    // Certificate Error
                    if (CertError != null && CertError.Error != 0) {
                        var ctrlGwsCert = new GatewayCertificateController(Station, CertError);
                        this.Window.BeginSheet(ctrlGwsCert.Window, (returnCode) =>
                        {
                            if (ctrlGwsCert.Canceled) {
                                EnableUIElements(true);
                                this.txtTestingLabel.Hidden = true;
                                this.IsCanceled = true;
                                return;
                            }
                            this.AcceptedCertError = CertError;
                            this.txtTestingLabel.StringValue = Extensions.tr("Connection to Gateway is OK.");
                            closeDialogTimer = NSTimer.CreateScheduledTimer(1.0, delegate (NSTimer t) { CloseWindowOnTimer(t); });
                            NSRunLoop.Current.AddTimer(closeDialogTimer, NSRunLoopMode.ModalPanel);
                            this.btnCancel.Enabled = false;
                            this.IsCanceled = false;
                        });
                        return;
                    }

                    this.txtTestingLabel.StringValue = Extensions.tr("Connection to Gateway is OK.");
                    // The sheet closes one second after success. The timer is added to the
                    // ModalPanel mode so that it fires during the sheet, and Cancel is disabled
                    // during the countdown.
                    closeDialogTimer = NSTimer.CreateScheduledTimer(1.0, delegate (NSTimer t) { CloseWindowOnTimer(t); });
                    NSRunLoop.Current.AddTimer(closeDialogTimer, NSRunLoopMode.ModalPanel);
                    this.btnCancel.Enabled = false;
                    this.IsCanceled = false;
                    return;
                }

                this.txtTestingLabel.Hidden = true;
                // The error code is shown as eight lowercase hex digits. Answering Yes keeps the
                // entered values and ends the sheet; No re-enables the inputs and marks the
                // attempt as cancelled.
                var answer = await HostSettingsController.ActionDialog2Btn(this.Window, String.Format("Connection to the Gateway failed with the error: 0x{0:x8} - {1}. Do you want to add this profile anyway?", hResult, Message), "Yes", "No");
                if (answer)  {
                    this.IsCanceled = false;
                    this.Window.SheetParent.EndSheet(this.Window);
                }
                else {
                    EnableUIElements(true);
                    this.txtTestingLabel.Hidden = true;
                    this.IsCanceled = true;
                }
            };

            InvokeOnMainThread(showDialog);
        }

        private void CloseWindowOnTimer(NSTimer timer) {
            // The timer is cleared before the sheet ends, so the field no longer refers to a dead
            // timer.
            if (closeDialogTimer != null && closeDialogTimer.IsValid) {
                closeDialogTimer.Invalidate();
                closeDialogTimer = null;
            }
            this.Window.SheetParent.EndSheet(this.Window);
        }

        private void EnableUIElements(bool enabled) {
            // btnCancel is left alone so that a running test can still be aborted.
            this.comboPort.Enabled = enabled;
            this.comboProtocol.Enabled = enabled;
            this.txtStationSpecifier.Enabled = enabled;
            this.btnOk.Enabled = enabled;
        }

        /// <summary>
        /// Results that the caller reads after the sheet ends; only this controller sets them.
        /// </summary>
        public bool ReadOnly { get; private set; }
        public int OriginalPort { get; private set; }
        public string OriginalProtocol { get; private set; }
        public string OriginalStationSpecifier { get; private set; }
        public int Port { get; private set; }
        public string Protocol { get; private set; }
        public string StationSpecifier { get; private set; }
        public ProxyCertError AcceptedCertError { get; private set; }
        public bool IsChanged { get; private set; }
        public bool IsCanceled { get; private set; }

        #region Private Variables
        // strongly typed window accessor
        public new EditGateway Window {
            get {
                return (EditGateway)base.Window;
            }
        }
        #endregion
    }
}
