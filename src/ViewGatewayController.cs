/*
 * Displays one GatewayConfig as a two-column name/value table in a window that is closed as a
 * sheet. The GatewayConfig constructor stores the config, and AwakeFromNib wires the OK button and
 * hands that config to a nested data source. The data source builds a fixed list of setting names
 * once, which sets the row order. It turns each name into display text on demand through
 * GetValueForName, widening the value column whenever a value is wider than it. OK ends the sheet
 * on its parent window.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Drawing;

using AppKit;
using Foundation;
using CoreFoundation;
using ObjCRuntime;

using Proxy.Mono.Host.PhSettings;
using Proxy.Mono.Utility.PrxCom;

namespace Pha_Mac
{
	[Register ("ViewGatewayController")]
	public class ViewGatewayController : NSWindowController
	{
		#region Designer Outlets ---------------------------------------------------------------------------------------
		
		[Outlet]
		private NSButton btnOk{ get; set; }

		/// <summary>
		/// Connected from the XIB; AwakeFromNib assigns its data source.
		/// </summary>
		[Outlet]
		private NSTableView tblGatewayInfo{ get; set; }
		
		void ReleaseDesignerOutlets()
		{
			if (tblGatewayInfo != null) {
				tblGatewayInfo.Dispose();
				tblGatewayInfo = null;
			}
			
			if (btnOk != null) {
				btnOk.Dispose();
				btnOk = null;
			}
		}
				
		#endregion Designer Outlets ------------------------------------------------------------------------------------

		/// <summary>
		/// The config being shown. Only the GatewayConfig constructor sets it, and AwakeFromNib
		/// passes it on to the data source.
		/// </summary>
		private GatewayConfig Conf;
		
		#region Constructor(s) -----------------------------------------------------------------------------------------

		// Called when created from unmanaged code
		public ViewGatewayController (NativeHandle handle) : base(handle)
		{
			Initialize();
		}
		
		// Called when created directly from a XIB file
		[Export ("initWithCoder:")]
		public ViewGatewayController (NSCoder coder) : base(coder)
		{
			Initialize();
		}
		
        // Call to load from the XIB/NIB file
		public ViewGatewayController (GatewayConfig conf) : base("ViewGateway")
		{
            // AwakeFromNib reads this field, so it must be set before the window is first loaded.
            this.Conf = conf;
			Initialize();
		}
		
		// Shared initialization code
		private void Initialize()
		{
		}
		
		#endregion Constructor(s) --------------------------------------------------------------------------------------

		
		#region Initialization and DataSource --------------------------------------------------------------------------

		public override void AwakeFromNib ()
		{
            // Outlets only exist once the nib has loaded, which is why the wiring happens here and
            // not in the constructor.
            btnOk.Activated += OnOk;
			
            tblGatewayInfo.DataSource = new GatewayInfoTableDataSource(this, Conf);
		}

		#endregion -----------------------------------------------------------------------------------------------------

        #region Event Handlers -----------------------------------------------------------------------------------------

        private void OnOk(object sender, EventArgs e)
        {
            // Closes the window by ending it as a sheet of its parent. This relies on the window
            // having been presented as a sheet, since SheetParent is only set for a sheet.
            Window.SheetParent.EndSheet(Window);
        }
        #endregion
		
		#region Data Source Class --------------------------------------------------------------------------------------
		
		private class GatewayInfoTableDataSource : NSTableViewDataSource
		{
			private GatewayConfig Conf;
            /// <summary>
            /// Built once in the constructor; its order is the row order, and GetRowCount returns
            /// its count, which is 22.
            /// </summary>
            private List<string> ListOfNames;

			ViewGatewayController Controller { get; set; }

			public GatewayInfoTableDataSource(ViewGatewayController controller, GatewayConfig conf)
			{
				// Remember the controller so that we can refresh the UI once the configuration set
				// changes, and it needs to update publisher configurations:
				Controller = controller;
                Conf = conf;

                ListOfNames = GetListOfNames();
			}
						
			// Required
			public override nint GetRowCount (NSTableView tableView)
			{
                return ListOfNames.Count;
			}
			
			// Required
			public override NSObject GetObjectValue (NSTableView tableView, NSTableColumn tableColumn, nint row)
			{
			    // A row past the end shows an empty string instead of throwing.
			    if (row >= ListOfNames.Count) return (NSString) "";
				
				string Id = tableColumn.Identifier.ToString();
				
				switch( Id )
				{
				    case "SETTING_NAME":
				        {                            
                            // Only the displayed name goes through tr(). GetValueForName receives
                            // the untouched name, so the lookup keys stay the literal strings from
                            // GetListOfNames.
                            return ((NSString) ListOfNames.ElementAt((int)row).tr());
				        }

                    case "SETTING_VALUE":
                        {
                            // The value is computed again every time the table asks for the cell,
                            // so it reflects the config's current fields.
                            NSString Value = (NSString) GetValueForName(ListOfNames.ElementAt((int)row));

                            // Check to see if the cell needs adjusting:
                            UpdateColumnWidth(tableColumn, Value);
                                
                            return Value;
                        }
                        
                    default:
				        break;
				}
				
		    	// Reached for any column identifier other than the two handled above.
		    	return ((NSString) "");
			}

            private List<string> GetListOfNames()
            {
                // Every name added here must exactly match a case in GetValueForName; a name with
                // no case would show an empty value.
                List<string> ret = new List<string>();

                ret.Add("Context");
                ret.Add("Host ID");
                ret.Add("Host PIN");
                ret.Add("Station Specifier");
                ret.Add("Protocol");
                ret.Add("Key");
                ret.Add("Display Name");
                ret.Add("Network Address");
                ret.Add("Control Mode");
                ret.Add("Gateway GUID");
                ret.Add("Last Status Attempt");
                ret.Add("Last Status Connect");
                ret.Add("Last Status");
                ret.Add("Security Model");
                ret.Add("Active");
                ret.Add("Is Control");
                ret.Add("Duplicate");
                ret.Add("Ordinal");
                ret.Add("Status Reporting Protocol");
                ret.Add("Certificate name");
                ret.Add("Certificate error");
                ret.Add("Certificate action");

                return ret;
            }

            private string GetValueForName(string name)
            {
                switch (name)
                {
                    case "Context":
                        // An empty context is displayed as Root.
                        return Conf.SettingsContext == "" ? "Root" : Conf.SettingsContext;

                    case "Host ID":
                        // Both an empty context and "Root" mean the global Settings. Any other
                        // name is looked up, and a missing context gives a marker text instead of
                        // throwing.
                        if (Conf.SettingsContext != "" && Conf.SettingsContext != "Root")
                        {
                            SettingsContext Context = SettingsContextManager.Instance.GetContext(Conf.SettingsContext);
                            return Context == null ? "!Context is missing!" : Context.WorkstationID;
                        }
                        return Settings.Instance.WorkstationID;

                    case "Host PIN":
                        if (Conf.SettingsContext != "" && Conf.SettingsContext != "Root")
                        {
                            SettingsContext Context = SettingsContextManager.Instance.GetContext(Conf.SettingsContext);
                            return Context == null ? "!Context is missing!" : Context.HostPIN;
                        }
                        return Settings.Instance.HostPIN;

                    case "Ordinal":
                        return Conf.Ordinal.ToString();
                        
                    case "Key":
                        return Conf.Key;

                    case "Network Address":
                        return Conf.Address;

                    case "Protocol":
                        // The port is appended only when it is nonzero; for example, a port of 443
                        // adds " on 443" after the protocol.
                        return Conf.Protocol + (Conf.Port != 0 ? " on " + Conf.Port : "");

                    case "Last Status":
                        // STATUS_NONE and STATUS_OK both show as "0x0". Any other value is shown
                        // as eight uppercase hex digits, for example 5 becomes "Error:
                        // 0x00000005".
                        switch (Conf.LastStatus)
                        {
                            case (int)Constants.PHG_STATUS.STATUS_NONE:
                            case (int)Constants.PHG_STATUS.STATUS_OK:
                                return "0x0";
                            default:
                                return "Error: 0x" + Conf.LastStatus.ToString("X8");
                        }

                    case "Active":
                        return Conf.IsConnectionActive ? "Yes" : "No";

                    case "Is Control":
                        return Conf.IsControlConnection ? "Yes" : "No";

                    case "Duplicate":
                        return Conf.IsDuplicate ? "Yes" : "No";

                    case "Gateway GUID":
                        return String.Format("{0}", Conf.GatewayGUID);

                    case "Last Status Connect":
                        // A value equal to DateTime.FromFileTime(0) is treated as never set.
                        // Otherwise the time is converted to local time for display.
                        return Conf.LastConnect == DateTime.FromFileTime(0) ? "Never connected" : Conf.LastConnect.ToLocalTime().ToString();

                    case "Last Status Attempt":
                        return Conf.LastUpdate == DateTime.FromFileTime(0) ? "Never updated" : Conf.LastUpdate.ToLocalTime().ToString();

                    case "Control Mode":
                        // Unrecognised control modes show an empty string.
                        switch (Conf.ControlMode)
                        {
                            case (int)Constants.PHG_CONTROL.CONTROL_ALWAYS:
                                return "Always keep reverse connection to this Gateway Server";
                            case (int)Constants.PHG_CONTROL.CONTROL_AUTO:
                                return "Automatically determine if reverse connection is necessary";
                            case (int)Constants.PHG_CONTROL.CONTROL_NEVER:
                                return "Never keep reverse connection to this Gateway Server";
                            default:
                                return "";
                        }

                    case "Security Model":
                        // Unrecognised security models show an empty string.
                        switch (Conf.SecurityModel)
                        {
                            case (int)Constants.PHG_SECURITY.PHG_SEC_MODEL_ORIGINAL:
                                return "Original model, or will negotiate with Gateway";
                            case (int)Constants.PHG_SECURITY.PHG_SEC_MODEL_SHARED:
                                return "Shared secret password";
                            case (int)Constants.PHG_SECURITY.PHG_SEC_MODEL_WINDOWS:
                                return "Windows authentication (when available)";
                            case (int)Constants.PHG_SECURITY.PHG_SEC_MODEL_NTLM:
                                return "Windows authentication (always)";
                            case (int)Constants.PHG_SECURITY.PHG_SEC_MODEL_TLS_CLIENT:
                                return "TLS Certificate";
                            default:
                                return "";
                        }

                    case "Display Name":
                        return Conf.Name;

                    case "Station Specifier":
                        return Conf.StationSpecifier;

                    case "Status Reporting Protocol":
                        return Conf.StatusReportingProtocol.ToString();

                    case "Certificate name":
                        // Each link of the chain is checked, so a missing error, certificate or
                        // name shows an empty string.
                        if (Conf.CertError != null && Conf.CertError.Cert != null && Conf.CertError.Cert.Name != null)
                        {
                            return Conf.CertError.Cert.Name;
                        }
                        else
                        {
                            return "";
                        }

                    case "Certificate error":
                        if (Conf.CertError != null)
                        {
                            // Formatted as eight lowercase hex digits, for example 255 becomes
                            // "0x000000ff".
                            return String.Format("0x{0:x8}", Conf.CertError.Error);
                        }
                        else
                        {
                            return "";
                        }

                    case "Certificate action":
                        // Unrecognised actions, or no certificate error at all, show an empty
                        // string.
                        if (Conf.CertError != null)
                        {
                            switch (Conf.CertError.Action)
                            {
                                case CertErrorAction.alwaysTrust:
                                    return "Accept connections no matter what certificate is presented";
                                case CertErrorAction.trustPinned:
                                    return "Accept connections when the current certificate is presented";
                                case CertErrorAction.rejectErrors:
                                    return "Reject connections while there are any errors";
                                default:
                                    return "";
                            }
                        }
                        else
                        {
                            return "";
                        }
                }

                // Reached only for a name that has no case above.
                return "";
            }

            /// <summary>
            /// Measures the text in the column cell's font with an unbounded size, then widens the
            /// column to the measured width plus 10. For example, a 120-wide column and a 150-wide
            /// value give 160. The column never shrinks.
            /// </summary>
            private void UpdateColumnWidth(NSTableColumn Column, NSString Contents)
            {
                NSFont Font = Column.DataCell.Font;
                CoreGraphics.CGRect NewSize = Contents.GetBoundingRect(new CoreGraphics.CGSize(float.MaxValue, float.MaxValue), NSStringDrawingOptions.UsesLineFragmentOrigin | NSStringDrawingOptions.UsesFontLeading, new NSStringAttributes { Font = Font }, null);

                if (Column.Width < NewSize.Width)
                {
                    Column.Width = NewSize.Width + 10;
                }
            }
		}
		
		#endregion Data Source Class -----------------------------------------------------------------------------------

		// Strongly typed window accessor
		public new ViewGateway Window {
			// Casts the base window to the XIB's window class.
			get { return (ViewGateway) base.Window; }
		}
	}
}
