/*
 * Drives the macOS host settings window: it fills the controls from the shared Settings singleton,
 * writes user edits straight back to it, and refreshes itself when settings change elsewhere.
 * AwakeFromNib wires the handlers once. BeforeOrderFront reloads the whole UI each time the window
 * is shown, and WillClose unsubscribes and saves the remaining fields. When bRoot is false most
 * editing controls are disabled, and the gateway and tag sheets open read-only. The nested
 * delegate and data-source classes read Settings directly for the gateway and tag tables. They
 * route selection changes back to TableSelectionChanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using AppKit;
using CoreGraphics;
using Proxy.Mono.Common.Host;
using Proxy.Mono.Host.PhSettings;
using Proxy.Mono.Host.PhServer;
using Proxy.Mono.Host.Gateway;
using Proxy.Mono.Utility.PrxCom;
using Foundation;
using Proxy.Mono.Utility.PrxLog;
using Phs;
using Phd;

namespace Pha_Mac
{
	[Register("HostSettingsController")]
	public class HostSettingsController : NSWindowController
	{
		/// <summary>
		/// The open sheet controllers are kept in fields so Close can end any sheet still attached
		/// to the window before closing it.
		/// </summary>
		private EditGatewayController ctrlEditGateway;
		private ViewGatewayController ctrlViewGateway;
		private EditTagController ctrlEditTag;

		/// <summary>
		/// Every read and write in this window goes through this shared instance, so changes made
		/// here reach other subscribers of Settings.
		/// </summary>
		Settings settings = Settings.Instance;
		/// <summary>
		/// Static, so one slot is shared by all instances. It holds the alert currently shown as a
		/// sheet so Close can end it, and is cleared once the alert is dismissed.
		/// </summary>
		static NSAlert alert;
		/// <summary>
		/// True when the host module runs in root server mode. It decides which controls are
		/// enabled and whether gateway and tag edits are committed.
		/// </summary>
		bool bRoot = true;
		/// <summary>
		/// Set while the code itself selects combo box items, so the combo delegates ignore the
		/// selection notifications this raises instead of writing the values back to settings.
		/// </summary>
		bool internalSelect;
		/// <summary>
		/// Raised by any slider move and cleared by ShowScreenProfile and OnScreenApply. The shown
		/// code sets it but never reads it.
		/// </summary>
		bool customProfileChanged;

		/// <summary>
		/// Parameterless callback that ComboBoxDelegate runs on each combo selection change.
		/// </summary>
		public delegate void ComboSelectionDelegate();

		/// <summary>
		/// Three-value result type declared for modal use; the shown code does not use it.
		/// </summary>
		public enum ModalResult
		{
			Unknown,
			OK,
			Cancel
		}

		#region Outlets

		[Outlet]
		private NSButton btnEnablePopupNotifications { get; set; }

		[Outlet]
		private NSButton btnGatewayResendStatus { get; set; }

		[Outlet]
		private NSButtonCell btnPermitGrant { get; set; }

		[Outlet]
		private NSButtonCell btnPermitNone { get; set; }

		[Outlet]
		private NSButtonCell btnPermitRequest { get; set; }

		[Outlet]
		private NSButton btnScreenApply { get; set; }

		[Outlet]
		private NSComboBox comboPermTimout { get; set; }

		[Outlet]
		private NSComboBox comboScreenProfile { get; set; }

		[Outlet]
		private NSTextField labelBandwidthLimit { get; set; }

		[Outlet]
		private NSTextField labelCaptureRate { get; set; }

		[Outlet]
		private NSTextField labelImageQuality { get; set; }

		[Outlet]
		private NSTextField labelStatReport { get; set; }

		[Outlet]
		private NSSegmentedControl segGateway { get; set; }

		[Outlet]
		private NSSegmentedControl segTags { get; set; }

		[Outlet]
		private NSSlider sliderBandwidthLimit { get; set; }

		[Outlet]
		private NSSlider sliderCaptureRate { get; set; }

		[Outlet]
		private NSSlider sliderImageQuality { get; set; }

		[Outlet]
		private NSTableView tblGateways { get; set; }

		[Outlet]
		private NSTableView tblTags { get; set; }

		[Outlet]
		private NSTextField txtBandwidthLimit { get; set; }

		[Outlet]
		private NSTextField txtCaptureRate { get; set; }

		[Outlet]
		private NSTextFieldExtended txtEvaluatesTo { get; set; }

		[Outlet]
		private NSTextFieldExtended txtHostPin { get; set; }

		[Outlet]
		private NSTextField txtImageQuality { get; set; }

		[Outlet]
		private NSTextFieldExtended txtStationName { get; set; }

		[Outlet]
		private NSTextFieldExtended txtWorkstationID { get; set; }

		#endregion

		#region Constructors

		// Called when created from unmanaged code
		public HostSettingsController(ObjCRuntime.NativeHandle handle)
			: base(handle)
		{
			Initialize();
		}

		// Called when created directly from a XIB file
		[Export("initWithCoder:")]
		public HostSettingsController(NSCoder coder)
			: base(coder)
		{
			Initialize();
		}

		// Call to load from the XIB/NIB file
		public HostSettingsController()
			: base("HostSettings")
		{
			Initialize();
		}

		// Shared initialization code
		void Initialize()
		{
			// Hooking these in every constructor path means each instance reloads when shown and
			// saves when closed, however it was created.
			Window.WillClose += HandleWillClose;
			Window.BeforeOrderFront += HandleBeforeOrderFront;
		}

		#endregion

		/// <summary>
		/// Disposes each outlet that is set and nulls its property, so calling it a second time
		/// does nothing.
		/// </summary>
		private void ReleaseDesignerOutlets()
		{
			if (btnEnablePopupNotifications != null)
			{
				btnEnablePopupNotifications.Dispose ();
				btnEnablePopupNotifications = null;
			}

			if (btnGatewayResendStatus != null)
			{
				btnGatewayResendStatus.Dispose ();
				btnGatewayResendStatus = null;
			}

			if (btnPermitGrant != null)
			{
				btnPermitGrant.Dispose ();
				btnPermitGrant = null;
			}

			if (btnPermitNone != null)
			{
				btnPermitNone.Dispose ();
				btnPermitNone = null;
			}

			if (btnPermitRequest != null)
			{
				btnPermitRequest.Dispose ();
				btnPermitRequest = null;
			}

			if (btnScreenApply != null)
			{
				btnScreenApply.Dispose ();
				btnScreenApply = null;
			}

			if (comboPermTimout != null)
			{
				comboPermTimout.Dispose ();
				comboPermTimout = null;
			}

			if (comboScreenProfile != null)
			{
				comboScreenProfile.Dispose ();
				comboScreenProfile = null;
			}

			if (labelBandwidthLimit != null)
			{
				labelBandwidthLimit.Dispose ();
				labelBandwidthLimit = null;
			}

			if (labelCaptureRate != null)
			{
				labelCaptureRate.Dispose ();
				labelCaptureRate = null;
			}

			if (labelImageQuality != null)
			{
				labelImageQuality.Dispose ();
				labelImageQuality = null;
			}

			if (labelStatReport != null)
			{
				labelStatReport.Dispose ();
				labelStatReport = null;
			}

			if (segGateway != null)
			{
				segGateway.Dispose ();
				segGateway = null;
			}

			if (segTags != null)
			{
				segTags.Dispose ();
				segTags = null;
			}

			if (sliderBandwidthLimit != null)
			{
				sliderBandwidthLimit.Dispose ();
				sliderBandwidthLimit = null;
			}

			if (sliderCaptureRate != null)
			{
				sliderCaptureRate.Dispose ();
				sliderCaptureRate = null;
			}

			if (sliderImageQuality != null)
			{
				sliderImageQuality.Dispose ();
				sliderImageQuality = null;
			}

			if (tblGateways != null)
			{
				tblGateways.Dispose ();
				tblGateways = null;
			}

			if (tblTags != null)
			{
				tblTags.Dispose ();
				tblTags = null;
			}

			if (txtBandwidthLimit != null)
			{
				txtBandwidthLimit.Dispose ();
				txtBandwidthLimit = null;
			}

			if (txtCaptureRate != null)
			{
				txtCaptureRate.Dispose ();
				txtCaptureRate = null;
			}

			if (txtEvaluatesTo != null)
			{
				txtEvaluatesTo.Dispose ();
				txtEvaluatesTo = null;
			}

			if (txtImageQuality != null)
			{
				txtImageQuality.Dispose ();
				txtImageQuality = null;
			}

			if (txtStationName != null)
			{
				txtStationName.Dispose ();
				txtStationName = null;
			}

			if (txtHostPin != null)
			{
				txtHostPin.Dispose ();
				txtHostPin = null;
			}

			if (txtWorkstationID != null)
			{
				txtWorkstationID.Dispose ();
				txtWorkstationID = null;
			}
		}

		#region UI InitializedEvents
		/// <summary>
		/// Runs once after the nib loads. It sets window placement, enables controls by mode,
		/// attaches delegates, data sources and actions, sets the initial toolbar segment states,
		/// then subscribes to settings and status events. HandleWillClose removes those
		/// subscriptions again.
		/// </summary>
		public override void AwakeFromNib()
		{
			// Lets the window appear on every Space rather than only the one it was opened on.
			Window.CollectionBehavior = NSWindowCollectionBehavior.CanJoinAllSpaces;
			// Read once here; bRoot does not change afterwards, so every enable decision below is
			// fixed for the life of the window.
			bRoot = HostModuleState.Instance.ServerMode == HostServerMode.hsrvModeRoot;
			if (bRoot == false)
			{
				Window.Title = "PROXY Pro Host on Demand Settings";
			}
			else
			{
				// In root mode the window is mirrored horizontally, measured from the right edge
				// less the dock width. Example: screen width 1440, visible width 1440 (dock space
				// 0), window 500 wide at X=20 gives X = 1440 - 0 - 500 - 20 = 920. Math.Max clamps
				// a negative result to 0.
				var frameOrigin = Window.Frame.Location;
				double DockSpace = Window.Screen.Frame.Width - Window.Screen.VisibleFrame.Width;
				frameOrigin.X = (NFloat)Math.Max(0, Window.Screen.Frame.Width - DockSpace - Window.Frame.Width - frameOrigin.X);
				Window.SetFrameOrigin(frameOrigin);
			}

			// Station Name
			txtStationName.EditingEnded += OnStationNameEditingEnded;
			// These four fields are editable only in root mode; in other modes they are display
			// only.
			txtStationName.Enabled = bRoot;
			txtEvaluatesTo.Enabled = bRoot;
			txtHostPin.Enabled = bRoot;
			txtWorkstationID.Enabled = bRoot;

			// Popup
			if (Utilities.OSXMajorMinorVersion >= Utilities.OSXMountainLion)
			{
				// Popup notifications supported
				btnEnablePopupNotifications.Activated += delegate
				{
					// Popup toggling updates the EnablePopups bit immediately, leaving the other
					// HostNotifications bits untouched.
					if (btnEnablePopupNotifications.State == NSCellStateValue.On)
						settings.HostNotifications |= (int)HostNotifications.EnablePopups;
					else
						settings.HostNotifications &= ~(int)HostNotifications.EnablePopups;
				};

				btnEnablePopupNotifications.Enabled = bRoot;
			}
			else
			{
				// Popup notifications not supported
				btnEnablePopupNotifications.State = NSCellStateValue.Off;
				// On older systems the checkbox is forced off and disabled. LoadConfigToUI and
				// SaveConfigFromUI skip it there too, so the bit is never touched.
				btnEnablePopupNotifications.Enabled = false;
			}

			// Gateways tables
			tblGateways.Delegate = new TableViewDelegate(this, TableViewDelegate.TableType.Gateways);
			// The data source reads Settings directly, so ReloadData is enough to reflect changes
			// made anywhere.
			tblGateways.DataSource = new GatewaysTableDataSource(this);
			tblGateways.DoubleClick += OnGatewaysDoubleClick;

			// Gateways
			btnGatewayResendStatus.Activated += OnGatewayResendStatus;

			// Permissions
			// screen profile
			comboScreenProfile.WeakDelegate = new ComboBoxDelegate(OnScreenProfileChanged);
			// ComboBoxDelegate is set as the weak delegate and forwards comboBoxSelectionDidChange
			// to the handler. OnScreenProfileChanged and OnPermitTimeChanged both return early
			// while internalSelect is set.
			comboScreenProfile.Enabled = bRoot;

			comboPermTimout.WeakDelegate = new ComboBoxDelegate(OnPermitTimeChanged);
			comboPermTimout.Enabled = bRoot;

			// Permit
			btnPermitNone.Activated += OnPermitChangedNone;
			btnPermitNone.Enabled = bRoot;

			btnPermitGrant.Activated += OnPermitChangedGrant;
			btnPermitGrant.Enabled = bRoot;

			btnPermitRequest.Activated += OnPermitChangedRequest;
			btnPermitRequest.Enabled = bRoot;

			// Tags tables
			tblTags.Delegate = new TableViewDelegate(this, TableViewDelegate.TableType.Tags);
			tblTags.DataSource = new TagsTableDataSource(this);
			tblTags.DoubleClick += OnTagsDoubleClick;

			// Sliders
			sliderImageQuality.Action = new ObjCRuntime.Selector("sliderImageQualityAction:");
			// Slider actions go through exported selectors. Those handlers only update the text
			// beside the slider and enable Apply; the profile changes only in OnScreenApply.
			sliderImageQuality.Enabled = bRoot;
			sliderCaptureRate.Action = new ObjCRuntime.Selector("sliderCaptureRateAction:");
			sliderCaptureRate.Enabled = bRoot;
			sliderBandwidthLimit.Action = new ObjCRuntime.Selector("sliderBandwidthLimitAction:");
			sliderBandwidthLimit.Enabled = bRoot;
			// Custom profile apply button
			btnScreenApply.Activated += OnScreenApply;

			// Load from configuration
			segTags.Action = new ObjCRuntime.Selector("segTagsAction:");
			// Called here with no selection yet, so the toolbar starts with only the add segment
			// usable, and only in root mode.
			TableSelectionChanged(TableViewDelegate.TableType.Gateways);
			TableSelectionChanged(TableViewDelegate.TableType.Tags);

			// Subscribe for settings changing events that may occur at any time
			settings.SettingsChangedOccasionally += OnSettingsChanged;

			// ============== HOD status handling
			AppController.Instance.Services.pha.StatusReportingProgressEvent += OnStatusReportingProgress;
		}
		#endregion

		#region Main Form Events Handling

		/// <summary>
		/// Reloads everything each time the window comes to the front, so values changed while it
		/// was hidden are shown.
		/// </summary>
		public void HandleBeforeOrderFront(object sender, EventArgs e)
		{
			LoadConfigToUI();
			tblGateways.ReloadData();
			tblTags.ReloadData();
		}

		/// <summary>
		/// Unsubscribing first means no callbacks arrive for a closed window. The final save then
		/// flushes the station name and popup flag.
		/// </summary>
		private void HandleWillClose(object sender, EventArgs e)
		{
			// ============== HOD status handling
			AppController.Instance.Services.pha.StatusReportingProgressEvent -= OnStatusReportingProgress;

			settings.SettingsChangedOccasionally -= OnSettingsChanged;
			SaveConfigFromUI();
		}

		/// <summary>
		/// Loads the configuration into the UI.
		/// </summary>
		private async void LoadConfigToUI(int ID = -9999)
		{
			// Context passed to the pha service queries: "Root" in root mode, otherwise the web
			// console URL, or an empty string when that is null.
			string context = (HostModuleState.Instance.ServerMode != HostServerMode.hsrvModeRoot)
				? HostModuleState.Instance.WebConsoleURL ?? "" : "Root";

			// An ID of -9999 (the default) refreshes every section; any other ID refreshes only
			// the section for that SettingsEvents value. The status line at the end is refreshed
			// in either case.
			if (ID == -9999 || ID == (int)SettingsEvents.seStationName || ID == (int)SettingsEvents.seWebSessionKey)
			{
				txtStationName.StringValue = settings.StationName;
				txtEvaluatesTo.StringValue = await AppController.Instance.Services.pha.GetStationNameEvaluated(context);
			}
			if (ID == -9999 || ID == (int)SettingsEvents.seHostNotifications)
			{
				if (Utilities.OSXMajorMinorVersion >= Utilities.OSXMountainLion)
				{
					// Popup notifications supported
					btnEnablePopupNotifications.State = ((settings.HostNotifications & (int)HostNotifications.EnablePopups) != 0)
						? NSCellStateValue.On : NSCellStateValue.Off;
				}

			}
			if (ID == -9999 || ID == (int)SettingsEvents.seHostPIN)
			{
				txtHostPin.StringValue = settings.HostPIN;
			}
			if (ID == -9999 || ID == (int)SettingsEvents.seWorkstationIDString)
			{
				txtWorkstationID.StringValue = "w=" + settings.WorkstationID;
			}
			// Everything from here to the reset selects combo items programmatically, so the
			// selection handlers are suppressed over this whole range.
			internalSelect = true;
			if (ID == -9999 || ID == (int)SettingsEvents.seUserModeProfiles)
			{
				// Selects the combo entry for the current profile key, then fills the sliders and
				// text fields from that profile.
				comboScreenProfile.SelectItem(GetIndexFromProfileKey(settings.CurrentProfileKey));
				ShowScreenProfile(settings.CurrentProfileKey);
			}
			if (ID == -9999 || ID == (int)SettingsEvents.sePermission ||
				ID == (int)SettingsEvents.seGrantTime ||
				ID == (int)SettingsEvents.seRequestTime)
			{
				// The radio buttons are set by hand to mirror the stored permission. The timeout
				// combo shows GrantTime or RequestTime for the active mode and is disabled for
				// ptNone.
				switch (settings.Permission)
				{
					case (int)PermitState.ptNone:
						btnPermitNone.State = NSCellStateValue.On;
						btnPermitGrant.State = NSCellStateValue.Off;
						btnPermitRequest.State = NSCellStateValue.Off;
						comboPermTimout.Enabled = false;
						break;
					case (int)PermitState.ptGranted:
						btnPermitNone.State = NSCellStateValue.Off;
						btnPermitGrant.State = NSCellStateValue.On;
						btnPermitRequest.State = NSCellStateValue.Off;
						comboPermTimout.Enabled = (bRoot);
						comboPermTimout.SelectItem(GetIndexFromNumberOfSeconds(settings.GrantTime));
						break;
					case (int)PermitState.ptRequest:
						btnPermitNone.State = NSCellStateValue.Off;
						btnPermitGrant.State = NSCellStateValue.Off;
						btnPermitRequest.State = NSCellStateValue.On;
						comboPermTimout.Enabled = (bRoot);
						comboPermTimout.SelectItem(GetIndexFromNumberOfSeconds(settings.RequestTime));
						break;
				}
			}
			internalSelect = false;

			// Shows the last known reporting message so the status line is not blank until the
			// next progress event arrives.
			StatusReportingMessage msg = await AppController.Instance.Services.pha.LastStatusReportingProgress(context);
			if (msg != null)
			{
				ShowStatusReport((ReportingModuleEventCode)msg.EventCode, msg.Info);
			}
		}

		/// <summary>
		/// Saves the config from the UI.
		/// </summary>
		private void SaveConfigFromUI()
		{
			// Station name
			settings.StationName = txtStationName.StringValue.Trim();
			// Popup notifications
			if (Utilities.OSXMajorMinorVersion >= Utilities.OSXMountainLion)
			{
				// Popup notifications supported
				if (btnEnablePopupNotifications.State == NSCellStateValue.On)
					settings.HostNotifications |= (int)HostNotifications.EnablePopups;
				else
					settings.HostNotifications &= ~(int)HostNotifications.EnablePopups;
			}
		}

		/// <summary>
		/// Shortcut for accessing our typed Window property
		/// </summary>
		public new HostSettings Window { get { return (HostSettings)base.Window; } }

		/// <summary>
		/// May be raised from any thread, so all UI work is moved to the main thread.
		/// </summary>
		public void OnSettingsChanged(int ID)
		{
			InvokeOnMainThread(() => 
				{
					if (ID == (int)SettingsEvents.seEnabledGateways || ID == (int)SettingsEvents.seGatewayConfigs)
					{
						tblGateways.ReloadData();
					}
					// A tags event only reloads the tags table. Every other ID, including the
					// gateway ones that just reloaded their table, also goes to LoadConfigToUI
					// with that ID.
					if (ID == (int)SettingsEvents.seExtensionTagsAsString)
					{
						tblTags.ReloadData();
					}
					else
					{
						LoadConfigToUI(ID);
					}
				});
		}
		#endregion

		#region Permissions Tab event handlers
		/// <summary>
		/// Called when user changes screen profile.
		/// </summary>
		private void OnScreenProfileChanged()
		{
			// Skips selections made by LoadConfigToUI, so loading the UI does not rewrite
			// CurrentProfileKey.
			if (internalSelect) return;
			int iProfileIndex = (int)comboScreenProfile.SelectedIndex;
			string key = GetProfileKeyFromIndex(iProfileIndex);
			// Writes only on a real change of key and then shows that profile's values.
			if (key != settings.CurrentProfileKey)
			{
				settings.CurrentProfileKey = key;
				ShowScreenProfile(settings.CurrentProfileKey);
			}
		}

		/// <summary>
		/// Fills the screen profile controls from the profile with the given key, and does nothing
		/// if no profile has that key.
		/// </summary>
		private void ShowScreenProfile(string currentProfileKey)
		{
			UserModeProfile currentProfile = settings.UserModeProfiles.ByKey(currentProfileKey);
			if (currentProfile == null) return;

			// Only profile key "0" is the custom profile. Its values can be edited, and only in
			// root mode; the preset profiles are shown read-only.
			bool IsCustomProfile = currentProfileKey == "0";
			bool IsEditable = IsCustomProfile && bRoot;

			// imageQualityEnabled
			labelImageQuality.Enabled = IsEditable;
			labelCaptureRate.Enabled = IsEditable;
			labelBandwidthLimit.Enabled = IsEditable;
			txtImageQuality.Enabled = IsEditable;
			txtCaptureRate.Enabled = IsEditable;
			txtBandwidthLimit.Enabled = IsEditable;
			sliderImageQuality.Enabled = IsEditable;
			sliderCaptureRate.Enabled = IsEditable;
			sliderBandwidthLimit.Enabled = IsEditable;

			// Apply is shown only for the custom profile and starts disabled; a slider move
			// enables it.
			btnScreenApply.Hidden = !IsCustomProfile;
			btnScreenApply.Enabled = false;

			txtImageQuality.StringValue = currentProfile.ImageQuality + "%";
			sliderImageQuality.IntValue = currentProfile.ImageQuality;
			txtCaptureRate.StringValue = currentProfile.CaptureFrequency.ToString();
			sliderCaptureRate.IntValue = currentProfile.CaptureFrequency;
			txtBandwidthLimit.StringValue = GetBandwidthLimitText(currentProfile.BandwidthLimit);
			sliderBandwidthLimit.IntValue = GetBandwidthLimitSliderValue(currentProfile.BandwidthLimit);
			// The controls now match the stored profile, so there are no pending edits.
			customProfileChanged = false;
		}

		/// <summary>
		/// These three handlers only update the text shown beside each slider and enable Apply in
		/// root mode. The profile is not changed until Apply.
		/// </summary>
		[Export("sliderImageQualityAction:")]
		public void sliderImageQualityAction(NSObject sender)
		{
			customProfileChanged = true;
			btnScreenApply.Enabled = bRoot;
			txtImageQuality.StringValue = sliderImageQuality.IntValue + "%";
		}

		[Export("sliderCaptureRateAction:")]
		public void sliderCaptureRateAction(NSObject sender)
		{
			customProfileChanged = true;
			btnScreenApply.Enabled = bRoot;
			txtCaptureRate.StringValue = sliderCaptureRate.IntValue.ToString();
		}

		[Export("sliderBandwidthLimitAction:")]
		public void sliderBandwidthLimitAction(NSObject sender)
		{
			customProfileChanged = true;
			btnScreenApply.Enabled = bRoot;
			txtBandwidthLimit.StringValue = GetBandwidthLimitText(GetBandwidthLimitValue(sliderBandwidthLimit.IntValue));
		}

		/// <summary>
		/// Copies the three slider values into custom profile "0". The bandwidth slider position is
		/// converted back to bytes per second through GetBandwidthLimitValue.
		/// </summary>
		private void OnScreenApply(object sender, EventArgs e)
		{
			settings.UserModeProfiles.ByKey("0").ImageQuality = sliderImageQuality.IntValue;
			settings.UserModeProfiles.ByKey("0").CaptureFrequency = sliderCaptureRate.IntValue;
			settings.UserModeProfiles.ByKey("0").BandwidthLimit = GetBandwidthLimitValue(sliderBandwidthLimit.IntValue);
			customProfileChanged = false;
			btnScreenApply.Enabled = false;
		}

		/// <summary>
		/// Turns a limit in bytes per second into display text. -1 or more than 200 KB gives
		/// "&lt;unlimited&gt;", and 20 KB or less shows as the 20 KB floor. Examples: 51200 gives
		/// 50 → "50 KB/sec"; 10240 gives 10 → "20 KB/sec"; 300000 gives 292 → "&lt;unlimited&gt;".
		/// </summary>
		private string GetBandwidthLimitText(int limit)
		{
			const int MaximalBandwidthLimit = 200;
			const int MinimalBandwidthLimit = 20;
			if (limit == -1) return Extensions.tr("<unlimited>");
			// Integer division truncates, so 52223 bytes still shows as 50 KB.
			limit = limit / 1024; // Bytes -> Kilobytes
			if (limit > MaximalBandwidthLimit) return Extensions.tr("<unlimited>");
			if (limit <= MinimalBandwidthLimit) return MinimalBandwidthLimit + " KB/sec";
			return string.Format("{0} KB/sec", limit);
		}

		/// <summary>
		/// Maps a byte limit onto slider positions 0 to 100, where 100 means unlimited. Example:
		/// 51200 gives 50 KB, then (50 - 20) / 1.81 = 16.57, rounded up to 17. A limit of 20 KB or
		/// less gives 0.
		/// </summary>
		private int GetBandwidthLimitSliderValue(int limit)
		{
			const int MaximalBandwidthLimit = 200;
			const int MinimalBandwidthLimit = 20;
			if (limit == -1) return 100;
			limit = limit / 1024; // Bytes -> Kilobytes
			if (limit > MaximalBandwidthLimit) return 100;
			if (limit <= MinimalBandwidthLimit) return 0;
			return (int)Math.Ceiling((limit - MinimalBandwidthLimit) / 1.81);
		}

		/// <summary>
		/// Inverse of GetBandwidthLimitSliderValue: position 100 gives -1 (unlimited), otherwise
		/// ceil(20 + 1.81 × position) KB in bytes. Examples: 0 gives 20480; 17 gives ceil(50.77) =
		/// 51, which is 52224; 99 gives ceil(199.19) = 200, which is 204800 and shows as "200
		/// KB/sec".
		/// </summary>
		private int GetBandwidthLimitValue(int limit)
		{
			// These values were calculated by the formula like: y = ax + b;
			if (limit == 100) return -1;
			return 1024 * (int)Math.Ceiling(20f + 1.81f * limit);
		}

		/// <summary>
		/// Called when Station name is changed
		/// </summary>
		private void OnStationNameEditingEnded(object sender, EventArgs e)
		{
			// Station names are capped at 80 characters. Alert returns as soon as the sheet is
			// shown, so the text is truncated without waiting for the user to dismiss the warning.
			if (txtStationName.StringValue.Length > 80)
			{
				// Captures the text before the alert so the truncation uses the value that was
				// checked.
				string previous = txtStationName.StringValue;
				Alert(Window, "'Station Name' cannot be longer than 80 characters.", NSAlertStyle.Warning);
				txtStationName.StringValue = previous.Substring(0, 80);
			}
			// Stored trimmed on every edit end, not only when the window closes.
			settings.StationName = txtStationName.StringValue.Trim();
		}

		/// <summary>
		/// Called when the selection in the gateways or the tags table changes.
		/// </summary>
		/// <param name="CurrentTableType">Current table type (Tags, Gateways etc.).</param>
		private void TableSelectionChanged(TableViewDelegate.TableType CurrentTableType)
		{
			// Gateway toolbar segments are 0 add, 1 remove, 2 up, 3 down, 4 edit, 5 view and 6
			// view certificate error, matching segGatewayAction.
			if (CurrentTableType == TableViewDelegate.TableType.Gateways)
			{
				// Add needs only root mode, not a selection.
				segGateway.Cell.SetEnabled(bRoot, 0);
				int row = (int)tblGateways.SelectedRow;
				// SelectedRow is -1 when nothing is selected, and is also checked against the
				// current count in case a reload shrank the list.
				if (row >= 0 && row < settings.GatewayConfigs.Count)
				{
					// Remove, up and down change the list, so they follow root mode.
					for (int i = 1; i < 4; ++i)
					{
						segGateway.Cell.SetEnabled(bRoot, i);
					}
					// Edit and view stay enabled in every mode; outside root mode the edit sheet
					// opens read-only.
					segGateway.Cell.SetEnabled(true, 4);
					segGateway.Cell.SetEnabled(true, 5);
					// The certificate error viewer is offered only when the selected config has a
					// certificate error.
					if (Utilities.GetConfigErrorType(settings.GatewayConfigs[row]) == ConfigErrorType.CertError)
					{
						segGateway.Cell.SetEnabled(true, 6);
					}
					else
					{
						segGateway.Cell.SetEnabled(false, 6);
					}
				}
				else
				{
					// With no valid selection, every segment except add is disabled.
					for (int i = 1; i < 7; ++i)
					{
						segGateway.Cell.SetEnabled(false, i);
					}
				}
			}
			else
			{
				// Tag segments are 0 add, 1 remove and 2 edit. Remove follows root mode, while
				// edit stays enabled and opens read-only outside root mode.
				segTags.Cell.SetEnabled(bRoot, 0);
				int row = (int)tblTags.SelectedRow;
				if (row >= 0 && row < settings.ExtensionTagsAsDictionary.Count)
				{
					segTags.Cell.SetEnabled(bRoot, 1);
					segTags.Cell.SetEnabled(true, 2);
				}
				else
				{
					// With no valid selection, segments 1 up to 3 are disabled.
					for (int i = 1; i < 4; ++i)
					{
						segTags.Cell.SetEnabled(false, i);
					}
				}
			}
		}

		/// <summary>
		/// The three permit handlers make the buttons act as one radio group by switching the other
		/// two off before OnPermitChanged reads which is on.
		/// </summary>
		private void OnPermitChangedNone(object sender, EventArgs e)
		{
			btnPermitNone.State = NSCellStateValue.On;
			btnPermitGrant.State = NSCellStateValue.Off;
			btnPermitRequest.State = NSCellStateValue.Off;
			OnPermitChanged();
		}

		private void OnPermitChangedGrant(object sender, EventArgs e)
		{
			btnPermitNone.State = NSCellStateValue.Off;
			btnPermitGrant.State = NSCellStateValue.On;
			btnPermitRequest.State = NSCellStateValue.Off;
			OnPermitChanged();
		}

		private void OnPermitChangedRequest(object sender, EventArgs e)
		{
			btnPermitNone.State = NSCellStateValue.Off;
			btnPermitGrant.State = NSCellStateValue.Off;
			btnPermitRequest.State = NSCellStateValue.On;
			OnPermitChanged();
		}

		/// <summary>
		/// Stores the permission for whichever button is on and shows that mode's own timeout.
		/// Grant and request keep separate times, so switching modes changes the combo value.
		/// </summary>
		private void OnPermitChanged()
		{
			// AppController.Instance.Updating is set before each settings change made from this
			// window.
			AppController.Instance.Updating = true;
			// Stops OnPermitTimeChanged from reacting to the SelectItem calls below, which would
			// otherwise write the displayed time back to settings.
			internalSelect = true;
			if (btnPermitNone.State == NSCellStateValue.On)
			{
				settings.Permission = (int)PermitState.ptNone;
				comboPermTimout.Enabled = false;
			}
			else if (btnPermitGrant.State == NSCellStateValue.On)
			{
				settings.Permission = (int)PermitState.ptGranted;
				comboPermTimout.SelectItem(GetIndexFromNumberOfSeconds(settings.GrantTime));
				comboPermTimout.Enabled = bRoot;
			}
			else if (btnPermitRequest.State == NSCellStateValue.On)
			{
				settings.Permission = (int)PermitState.ptRequest;
				comboPermTimout.SelectItem(GetIndexFromNumberOfSeconds(settings.RequestTime));
				comboPermTimout.Enabled = bRoot;
			}
			internalSelect = false;
		}

		/// <summary>
		/// Stores the chosen timeout for the active mode only. In ptNone mode the combo is disabled
		/// and nothing is written.
		/// </summary>
		private void OnPermitTimeChanged()
		{
			if (internalSelect) return;
			AppController.Instance.Updating = true;
			if (btnPermitGrant.State == NSCellStateValue.On)
			{
				settings.GrantTime = GetNumberOfSecondsFromIndex((int)comboPermTimout.SelectedIndex);
			}
			else if (btnPermitRequest.State == NSCellStateValue.On)
			{
				settings.RequestTime = GetNumberOfSecondsFromIndex((int)comboPermTimout.SelectedIndex);
			}
		}
		#endregion

		#region Gateways Tab event handlers
		/// <summary>
		/// Adds the gateway.
		/// </summary>
		private void AddGateway()
		{
			// A new controller is created for each sheet and kept in the field so Close can end
			// it.
			ctrlEditGateway = new EditGatewayController();
			Window.BeginSheet(ctrlEditGateway.Window, (nint res) =>
			{
				// Only a confirmed and changed edit creates a config. New gateways always get full
				// control mode and are appended (index -1).
				if (!ctrlEditGateway.IsCanceled && ctrlEditGateway.IsChanged)
				{
					GatewayConfig config = new GatewayConfig();
					config.Port = ctrlEditGateway.Port;
					config.Protocol = ctrlEditGateway.Protocol;
					config.StationSpecifier = ctrlEditGateway.StationSpecifier;
					config.ControlMode = (int)GatewayControlMode.ctrlFullControl;
					config.CertError = ctrlEditGateway.AcceptedCertError;
					AppController.Instance.Updating = true;
					settings.AddGatewayConfig(config, -1);
					tblGateways.ReloadData();
				}
			});
		}

		/// <summary>
		/// Remove the gateway.
		/// </summary>
		private async void RemoveGateway()
		{
			// Picks the config from a copy of the list, so the item named in the prompt is the one
			// deleted even if the list changes while the dialog is open.
			int gatewayIndex = (int)tblGateways.SelectedRow;
			var copy = settings.GatewayConfigs.CopyToArray();
			if (gatewayIndex >= 0 && gatewayIndex < copy.Count())
			{
				var Gateway = copy[gatewayIndex];
				// Deletion waits for the Yes button. Any other answer returns without changes.
				bool approved = await ActionDialog2Btn(Window, "Do you really want to delete Gateway: " + Gateway.StationSpecifier + "?", "Yes", "No", NSAlertStyle.Warning);
				if (!approved) return;
				AppController.Instance.Updating = true;
				settings.DeleteGatewayConfig(Gateway);
				tblGateways.ReloadData();
			}
		}

		/// <summary>
		/// Move the gateway up.
		/// </summary>
		private void UpGateway()
		{
			// Needs at least two gateways, and the selected row cannot be the first.
			if (settings.GatewayConfigs.Count < 2) return;
			int SelectedRow = (int)tblGateways.SelectedRow;
			if (SelectedRow > 0 && SelectedRow < settings.GatewayConfigs.Count)
			{
				AppController.Instance.Updating = true;
				settings.GatewayConfigs.MoveUp(SelectedRow);
				// The selection moves with the item, so repeated clicks keep moving the same
				// gateway. DownGateway mirrors this and excludes the last row instead.
				tblGateways.SelectRow(SelectedRow - 1, false);
				tblGateways.ReloadData();
			}
		}

		/// <summary>
		/// Move the gateway down.
		/// </summary>
		private void DownGateway()
		{
			if (settings.GatewayConfigs.Count < 2) return;
			int SelectedRow = (int)tblGateways.SelectedRow;
			if (SelectedRow >= 0 && SelectedRow < (settings.GatewayConfigs.Count - 1))
			{
				AppController.Instance.Updating = true;
				settings.GatewayConfigs.MoveDown(SelectedRow);
				tblGateways.SelectRow(SelectedRow + 1, false);
				tblGateways.ReloadData();
			}
		}

		/// <summary>
		/// Edits the gateway.
		/// </summary>
		private void EditGateway()
		{
			// Replaces the selected gateway by deleting it and inserting the edited config at the
			// same index, so its position in the list is kept.
			GatewayConfig conf;
			int index = (int)tblGateways.SelectedRow;
			var copy = settings.GatewayConfigs.CopyToArray();
			if (index >= 0 && index < copy.Count())
			{
				conf = copy[index];
				// The last argument opens the sheet read-only outside root mode.
				ctrlEditGateway = new EditGatewayController(conf.Port, conf.Protocol, conf.StationSpecifier, bRoot == false);
				Window.BeginSheet(ctrlEditGateway.Window, (nint res) =>
				{
					// The bRoot check means a read-only sheet never commits, even if the
					// controller reports a change.
					if (!ctrlEditGateway.IsCanceled && ctrlEditGateway.IsChanged && bRoot)
					{
						GatewayConfig config = new GatewayConfig();
						config.Port = ctrlEditGateway.Port;
						config.Protocol = ctrlEditGateway.Protocol;
						config.StationSpecifier = ctrlEditGateway.StationSpecifier;
						config.ControlMode = (int)GatewayControlMode.ctrlFullControl;
						config.CertError = ctrlEditGateway.AcceptedCertError;
						AppController.Instance.Updating = true;
						settings.DeleteGatewayConfig(conf);
						settings.AddGatewayConfig(config, index);
						tblGateways.ReloadData();
					}
				});
			}
		}

		/// <summary>
		/// Views the gateway.
		/// </summary>
		private void ViewGateway()
		{
			int gatewayIndex = (int)tblGateways.SelectedRow;
			if (gatewayIndex >= 0 && gatewayIndex < settings.GatewayConfigs.Count)
			{
				GatewayConfig conf = settings.GatewayConfigs[gatewayIndex];
				ctrlViewGateway = new ViewGatewayController(conf);
				// View-only sheet, so its completion handler does nothing.
				Window.BeginSheet(ctrlViewGateway.Window, (nint _) => { });
			}
		}

		/// <summary>
		/// Views the error.
		/// </summary>
		private void ViewError()
		{
			int gatewayIndex = (int)tblGateways.SelectedRow;
			if (gatewayIndex >= 0 && gatewayIndex < settings.GatewayConfigs.Count)
			{
				GatewayConfig conf = settings.GatewayConfigs[gatewayIndex];
				// The viewer edits a separate copy of the certificate error. It is stored back
				// only if the user changed the action, and then AppController is told about it.
				ProxyCertError ce = new ProxyCertError();
				ce.Action = conf.CertError.Action;
				ce.Cert = conf.CertError.Cert;
				ce.Error = conf.CertError.Error;
				var ctrlViewError = new GatewayCertificateController(conf.StationSpecifier, ce);
				Window.BeginSheet(ctrlViewError.Window, 
					async (nint _) => 
					{
						if (ce.Action != conf.CertError.Action)
						{
							conf.CertError = ce;
							await AppController.Instance.OnCertErrorActionChanged();
						}
					});
			}
		}

		/// <summary>
		/// Handles all actions from toolbar
		/// </summary>
		/// <param name="sender">Sender.</param>
		[Action("segGatewayAction:")]
		void segGatewayAction(NSObject sender)
		{
			// Segment numbers match those enabled in TableSelectionChanged; any other value is
			// ignored.
			switch (segGateway.SelectedSegment)
			{
				case 0:
					AddGateway();
					break;
				case 1:
					RemoveGateway();
					break;
				case 2:
					UpGateway();
					break;
				case 3:
					DownGateway();
					break;
				case 4:
					EditGateway();
					break;
				case 5:
					ViewGateway();
					break;
				case 6:
					ViewError();
					break;
				default:
					break;
			}
		}
		#endregion

		#region Tags Tab event handlers
		/// <summary>
		/// Handles all actions from toolbar
		/// </summary>
		/// <param name="sender">Sender.</param>
		[Export("segTagsAction:")]
		public void segTagsAction(NSObject sender)
		{
			switch (segTags.SelectedSegment)
			{
				case 0:
					AddTag();
					break;
				case 1:
					RemoveTag();
					break;
				case 2:
					DoEditTag();
					break;
				default:
					break;
			}
		}

		/// <summary>
		/// Adds the tag.
		/// </summary>
		private void AddTag()
		{
			// AddTag rejects a name that already exists with a warning instead of overwriting it.
			ctrlEditTag = new EditTagController();
			Window.BeginSheet(ctrlEditTag.Window, (nint res) =>
			{
				if (!ctrlEditTag.IsCanceled && ctrlEditTag.IsChanged)
				{
					var tags = settings.ExtensionTagsAsDictionary;
					if (tags.ContainsKey(ctrlEditTag.Name))
					{
						Alert(Window, String.Format("Tag Name {0} already exists.", ctrlEditTag.Name), NSAlertStyle.Warning);
						return;
					}
					AppController.Instance.Updating = true;
					// Settings takes the whole dictionary back through the setter, so the change
					// is written by reassigning ExtensionTagsAsDictionary, not by mutating the
					// copy alone.
					tags[ctrlEditTag.Name] = ctrlEditTag.Value;
					settings.ExtensionTagsAsDictionary = tags;
					tblTags.ReloadData();
				}
			});
		}

		/// <summary>
		/// Removes the tag.
		/// </summary>
		private void RemoveTag()
		{
			// The key is read from the table's first column for the selected row, not from a
			// position in the dictionary.
			int tagIndex = (int)tblTags.SelectedRow;
			var tags = settings.ExtensionTagsAsDictionary;
			if (tagIndex >= 0 && tagIndex < tags.Count)
			{
				// Settings is written and the table reloaded only if the key was actually present.
				var key = tblTags.GetCell(0, tagIndex);
				if (tags.Remove(key.StringValue))
				{
					AppController.Instance.Updating = true;
					settings.ExtensionTagsAsDictionary = tags;
					tblTags.ReloadData();
				}
			}
		}

		/// <summary>
		/// Edits the tag.
		/// </summary>
		private void DoEditTag()
		{
			// The tag is looked up by the name shown in the table. If that key has gone from
			// settings, no sheet is shown.
			int tagIndex = (int)tblTags.SelectedRow;
			var tags = settings.ExtensionTagsAsDictionary;
			if (tagIndex >= 0 && tagIndex < tags.Count)
			{
				var tagName = tblTags.GetCell(0, tagIndex).StringValue;
				if (!tags.ContainsKey(tagName)) return;
				var tagValue = tags[tagName];
				// The last argument opens the editor read-only outside root mode.
				ctrlEditTag = new EditTagController(tagName, tagValue, !bRoot);
				Window.BeginSheet(ctrlEditTag.Window, (nint res) =>
				{
					if (!ctrlEditTag.IsCanceled && ctrlEditTag.IsChanged)
					{
						// Settings are read again after the sheet closes, so changes made while it
						// was open are not overwritten. The value is then stored under the name
						// the editor returns.
						tags = settings.ExtensionTagsAsDictionary;
						AppController.Instance.Updating = true;
						tags[ctrlEditTag.Name] = ctrlEditTag.Value;
						settings.ExtensionTagsAsDictionary = tags;
						tblTags.ReloadData();
					}
				});
			}
		}

		/// <summary>
		/// Ons the tags double click.
		/// </summary>
		/// <param name="sender">Sender.</param>
		/// <param name="e">E.</param>
		private void OnTagsDoubleClick(object sender, EventArgs e)
		{
			DoEditTag();
		}

		/// <summary>
		/// Ons the gateways double click.
		/// </summary>
		/// <param name="sender">Sender.</param>
		/// <param name="e">E.</param>
		private void OnGatewaysDoubleClick(object sender, EventArgs e)
		{
			EditGateway();
		}

		/// <summary>
		/// Ons the gateway resend status.
		/// </summary>
		/// <param name="sender">Sender.</param>
		/// <param name="e">E.</param>
		private async void OnGatewayResendStatus(object sender, EventArgs e)
		{
			// Host status must be resent to all enabled gateways
			await AppController.Instance.Services.pha.ResendHostStatusToGateways();
		}

		#endregion

		#region Status Reporting Tab event handlers
		/// <summary>
		/// Called when some hosting event occurs.
		/// </summary>
		/// <param name="eventCode">Event code.</param>
		/// <param name="wszInfo">Additional info.</param>
		void OnStatusReportingProgress(ReportingModuleEventCode eventCode, string wszInfo)
		{
			// Events that arrive while the app is closing are dropped, so no UI update is queued
			// on a window being torn down.
			if (AppController.Instance.IsClosing)
			{
				return;
			}
			InvokeOnMainThread(() =>
				{
					ShowStatusReport(eventCode, wszInfo);
				}
			);
		}

		/// <summary>
		/// Turns a reporting event into the status line text. Codes without their own case show the
		/// raw event code and info.
		/// </summary>
		void ShowStatusReport(ReportingModuleEventCode eventCode, string wszInfo)
		{
			switch (eventCode)
			{
				case ReportingModuleEventCode.REPORTING_PROGRESS_STARTED:
					labelStatReport.StringValue = wszInfo;
					break;
				case ReportingModuleEventCode.REPORTING_PROGRESS_COMPLETE:
					labelStatReport.StringValue = Extensions.tr("Status Reporting is idle.");
					break;
				case ReportingModuleEventCode.REPORTING_PROGRESS_RESOLVING_GW:
					labelStatReport.StringValue = string.Format(Extensions.tr("Host is resolving Gateway '{0}'..."), wszInfo);
					break;
				case ReportingModuleEventCode.REPORTING_PROGRESS_RESOLVING_FINISHED:
					labelStatReport.StringValue = string.Format(Extensions.tr("Host name resolution complete: {0}"), wszInfo);
					break;
				case ReportingModuleEventCode.REPORTING_PROGRESS_CONNECTING_GW:
					labelStatReport.StringValue = string.Format(Extensions.tr("Host is connecting to '{0}'..."), wszInfo);
					break;
				case ReportingModuleEventCode.REPORTING_PROGRESS_CONNECTING_FINISHED:
					labelStatReport.StringValue = string.Format(Extensions.tr("Host connection complete: {0}"), wszInfo);
					break;
				case ReportingModuleEventCode.REPORTING_PROGRESS_UPDATING_GW:
					labelStatReport.StringValue = string.Format(Extensions.tr("Host is updating Gateway '{0}'..."), wszInfo);
					break;
				default:
					labelStatReport.StringValue = string.Format(Extensions.tr("Action # {0} : {1}"), eventCode, wszInfo);
					break;
			}
		}
		#endregion

		#region Helpers

		/// <summary>
		/// Maps profile keys to combo positions. Custom "0" is last at index 4, presets "1" to "4"
		/// take indexes 0 to 3, and an unknown key selects index 0.
		/// </summary>
		private int GetIndexFromProfileKey(string key)
		{
			switch (key)
			{
				case "0":
					// Custom
					return 4;
				case "1":
					// Screen Only
					return 0;
				case "2":
					// Screen and Voice
					return 1;
				case "3":
					// Screen, Voice, Video
					return 2;
				case "4":
					// Full multimedia
					return 3;
			}
			return 0;
		}

		/// <summary>
		/// Inverse of GetIndexFromProfileKey. Any other index, such as -1 when nothing is selected,
		/// gives "1".
		/// </summary>
		private string GetProfileKeyFromIndex(int index)
		{
			switch (index)
			{
				case 0:
					// Screen Only
					return "1";
				case 1:
					// Screen and Voice
					return "2";
				case 2:
					// Screen, Voice, Video
					return "3";
				case 3:
					// Full multimedia
					return "4";
				case 4:
					// Custom
					return "0";
			}
			return "1";
		}

		/// <summary>
		/// Rounds a stored time up to the next combo entry. For example 45 seconds selects index 2
		/// (60). Zero maps to index 6, and anything above 300 or below zero maps to index 5.
		/// </summary>
		private int GetIndexFromNumberOfSeconds(int seconds)
		{
			if (seconds == 0) return 6; // ("Forever", 0)
			if (seconds > 0 && seconds <= 10) return 0; // ("10 seconds", 10)
			if (seconds > 10 && seconds <= 30) return 1; // ("30 seconds", 30)
			if (seconds > 30 && seconds <= 60) return 2; // ("one minute", 60)
			if (seconds > 60 && seconds <= 120) return 3; // ("two minutes", 120)
			if (seconds > 120 && seconds <= 300) return 4; // ("five minutes", 300)
			return 5; // ("fifteen minutes", 900)
		}

		/// <summary>
		/// Returns the seconds for a combo index. Index 6 gives 0, and any other index, such as -1,
		/// gives 30.
		/// </summary>
		private int GetNumberOfSecondsFromIndex(int index)
		{
			switch (index)
			{
				case 0:// ("10 seconds", 10)
					return 10;
				case 1:// ("30 seconds", 30)
					return 30;
				case 2:// ("one minute", 60)
					return 60;
				case 3:// ("two minutes", 120)
					return 120;
				case 4:// ("five minutes", 300)
					return 300;
				case 5:// ("fifteen minutes", 900)
					return 900;
				case 6:// ("Forever", 0)
					return 0;
			}
			return 30;
		}

		#region Alerts
		/// <summary>
		/// Shows a one-button warning sheet. Because the method is async void, callers continue as
		/// soon as the sheet is displayed.
		/// </summary>
		public static async void Alert(NSWindow window, string alertStr, NSAlertStyle style = NSAlertStyle.Warning)
		{
			alert = new NSAlert()
			{
				MessageText = Extensions.tr(alertStr),
				AlertStyle = style
			};
			alert.AddButton(Extensions.tr("Ok"));
			// Clearing the key equivalent removes the Return key binding that the first added
			// button gets, so the alert needs a click to dismiss.
			alert.Buttons[0].KeyEquivalent = "";
			await alert.BeginSheetAsync(window);
			alert = null;
		}

		/// <summary>
		/// Shorthand for an Ok/Cancel dialog that yields true only for Ok.
		/// </summary>
		static public Task<bool> ActionAlert(NSWindow window, string alertStr)
		{
			return ActionDialog2Btn(window, alertStr, "Ok", "Cancel", NSAlertStyle.Warning);
		}

		/// <summary>
		/// Shows a two-button sheet and returns true only when the first button was pressed.
		/// Neither button answers to Return.
		/// </summary>
		public static async Task<bool> ActionDialog2Btn(NSWindow window, string alertStr, string firstButton, string secondButton, NSAlertStyle style = NSAlertStyle.Warning)
		{
			alert = new NSAlert()
			{
				MessageText = Extensions.tr(alertStr),
				AlertStyle = style
			};
			alert.AddButton(Extensions.tr(firstButton));
			alert.AddButton(Extensions.tr(secondButton));
			alert.Buttons[0].KeyEquivalent = "";
			alert.Buttons[1].KeyEquivalent = "";
			var result = await alert.BeginSheetAsync(window);
			alert = null;
			// 1000 is the AppKit return code for the first button added to an alert.
			return result == 1000; // first button
		}

		/// <summary>
		/// Ends any sheet still attached to the window first, so none is left orphaned when the
		/// window closes.
		/// </summary>
		public override void Close()
		{
			if(alert != null)
				Window.EndSheet(alert.Window);
			if (ctrlEditGateway != null)
				Window.EndSheet(ctrlEditGateway.Window);
			if (ctrlViewGateway != null)
				Window.EndSheet(ctrlViewGateway.Window);
			if (ctrlEditTag != null)
				Window.EndSheet(ctrlEditTag.Window);
			base.Close();
		}

		#endregion
		#endregion

		#region TableViewDelegate class
		/// <summary>
		/// Forwards selection changes to TableSelectionChanged, tagged with the table it serves, so
		/// one class handles both tables.
		/// </summary>
		class TableViewDelegate : NSTableViewDelegate
		{
			public enum TableType
			{
				Gateways,
				Tags
			}

			HostSettingsController Controller { get; set; }
			public TableType CurrentTableType { get; private set;}

			public TableViewDelegate(HostSettingsController controller, TableType type)
			{
				Controller = controller;
				CurrentTableType = type;
			}

			public override void SelectionDidChange(Foundation.NSNotification notification)
			{
				Controller.TableSelectionChanged(CurrentTableType);
			}
		}
		#endregion

		#region ComboBoxDelegate class
		/// <summary>
		/// Bridges the combo box delegate selector to a C# callback, since the combo boxes get this
		/// object as their weak delegate.
		/// </summary>
		class ComboBoxDelegate : NSObject
		{
			ComboSelectionDelegate SelectionDelegate { get; set; }

			public ComboBoxDelegate(ComboSelectionDelegate selDelegate)
			{
				SelectionDelegate = selDelegate;
			}

			[Export("comboBoxSelectionDidChange:")]
			public void SelectionDidChange(NSNotification notification)
			{
				SelectionDelegate();
			}
		}
		#endregion

		#region TagsTableDataSource class
		/// <summary>
		/// Supplies NAME and VALUE cells for the tags table straight from the settings dictionary.
		/// </summary>
		class TagsTableDataSource : NSTableViewDataSource
		{
			HostSettingsController Controller { get; set; }
			Settings settings = Settings.Instance;
			string[] keys;

			public TagsTableDataSource(HostSettingsController controller)
			{
				Controller = controller;
			}

			public override nint GetRowCount(NSTableView tableView)
			{
				// A snapshot of the keys is taken on each row-count request and used by
				// GetObjectValue until the next reload.
				keys = settings.ExtensionTagsAsDictionary.Keys.ToArray();
				return keys.Length;
			}

			public override NSObject GetObjectValue(NSTableView tableView, NSTableColumn tableColumn, nint row)
			{
				// Guards against rows requested before a count was taken or past the snapshot.
				if (keys == null || row >= keys.Length)
				{
					return (NSString)"";
				}

				// Values are read by key from the current settings, so a tag removed since the
				// snapshot throws KeyNotFoundException, which is caught and gives an empty cell.
				try
				{
					var key = keys[row];
					var val = settings.ExtensionTagsAsDictionary[key];

					switch (tableColumn.Identifier)
					{
						case "NAME":
							return (NSString)key;
						case "VALUE":
							return (NSString)val;
						default:
							break;
					}
				}
				catch (KeyNotFoundException)
				{
				}
				return (NSString)"";
			}
		}
		#endregion

		#region GatewaysTableDataSource class
		/// <summary>
		/// Supplies the gateway table cells from Settings.GatewayConfigs, including a status icon
		/// chosen by connection state.
		/// </summary>
		class GatewaysTableDataSource : NSTableViewDataSource
		{
			HostSettingsController Controller { get; set; }
			Settings settings = Settings.Instance;
			/// <summary>
			/// Loaded once per data source and reused for every row.
			/// </summary>
			NSImage redStatusImg, yellowStatusImg, greenStatusImg;

			public GatewaysTableDataSource(HostSettingsController controller)
			{
				Controller = controller;
				// forbidden
				redStatusImg = NSImage.ImageNamed("GatewayDisconnected.png");
				// needs action
				yellowStatusImg = NSImage.ImageNamed("GatewayUnsecured.png");
				// connected
				greenStatusImg = NSImage.ImageNamed("GatewayConnected.png");
			}

			public override nint GetRowCount(NSTableView tableView)
			{
				return settings.GatewayConfigs.Count;
			}

			public override NSObject GetObjectValue(NSTableView tableView, NSTableColumn tableColumn, nint row)
			{
				if (row >= settings.GatewayConfigs.Count)
				{
					return null;
				}

				GatewayConfig config = settings.GatewayConfigs[(int)row];

				switch (tableColumn.Identifier)
				{
					case "STATION_SPEC":
						return (NSString)config.StationSpecifier;
					case "PROTOCOL":
						// A port of 0 shows the protocol alone; any other port is appended after "
						// on ".
						return (NSString)(config.Protocol + ((config.Port != 0) ? " on " + config.Port : ""));
					case "ADDRESS":
						return (NSString)config.Address;
					case "LAST_STATUS":
						// Ok and pending both show "0x0". Other statuses show as eight hex digits;
						// for example 5 shows "Error: 0x00000005".
						if (config.LastStatus == (int)ConnectionStatus.ptStsOk || config.LastStatus == (int)ConnectionStatus.ptStsPending)
						{
							return (NSString)"0x0";
						}
						else
						{
							return (NSString)("Error: 0x" + config.LastStatus.ToString("X8"));
						}
					case "LAST_STATUS_MSG":
						// Ok and pending have fixed messages. Any other status is turned into text
						// by HRESULT.GetProxyErrorString.
						switch (config.LastStatus)
						{
							case (int)ConnectionStatus.ptStsOk:
								return (NSString)"Ok";
							case (int)ConnectionStatus.ptStsPending:
								return (NSString)"Connection attempt is pending";
							default:
								return (NSString)HRESULT.GetProxyErrorString(config.LastStatus);
						}
					case "GWS_NAME":
						return (NSString)config.Name;
					// Green needs an Ok status and an active connection. Ok without one is yellow,
					// and every other status, including pending, is red.
					case "STATUS_ICON":
						switch (config.LastStatus)
						{
							case (int)ConnectionStatus.ptStsOk:
								if (config.IsConnectionActive)
								{
									return greenStatusImg;
								}
								else
								{
									return yellowStatusImg;
								}
							default:
								return redStatusImg;
						}
				}
				return (NSString)"";
			}
		}
		#endregion

	}
}
