/*
 * Open writes the given document into a fresh home, or keeps the existing file when passed null,
 * then launches the app and clicks the status panel's Settings button. Tests act through Driver's
 * clicks, typing and picks, then check Settings, the rendered windows and the saved file. The
 * document's %Site% tag drives the evaluated station name, and its two gateways feed the ordering
 * and deletion checks. Dispose removes the whole home.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using AppKit;
using MacPlatform;
using Proxy.Mono.Host.PhSettings;
using Xunit;

namespace Pha_Mac.Tests
{
	// The jobs of the Host Settings window, run as a user runs them: a saved settings file with two
	// gateways and two tags, the status panel's Settings button, then the window's controls.
	public class SettingsWindowTests : IDisposable
	{
		/// <summary>
		/// The second gateway gives no Protocol. Its RequestTime of 60 is what the permission test
		/// expects to be left unchanged.
		/// </summary>
		const string Doc = @"{""StationName"":""%Site% host"",""HostPIN"":""4321"",""WorkstationID"":""WS-1"",""Permission"":1,""RequestTime"":60,
			""ExtensionTags"":{""Site"":""Lab"",""Room"":""12""},
			""Gateways"":[{""StationSpecifier"":""127.0.0.1"",""Protocol"":""TCP"",""Port"":9},{""StationSpecifier"":""localhost"",""Port"":9}]}";

		readonly string home = AppFixture.NewHome();
		static Settings S => Settings.Instance;
		static string Saved => File.ReadAllText(Settings.SettingsFilePath);

		AppFixture Open(string doc = Doc, params string[] args)
		{
			string file = Path.Combine(home, "Library/Preferences/com.brisarix/hostagent.settings.json");
			Directory.CreateDirectory(Path.GetDirectoryName(file));
			// With null the file from an earlier launch in the same home is read again, which the
			// close-and-reopen test needs.
			if (doc != null)
				File.WriteAllText(file, doc);
			var app = AppFixture.Launch(home, args);
			Driver.Click("btnSettings");
			return app;
		}

		public void Dispose()
		{
			Directory.Delete(home, true);
		}

		static string Text(string id) => Driver.OnMain(() => ((NSControl)Driver.Find(id)).StringValue);
		/// <summary>
		/// Single fails the test if more than one settings window is open.
		/// </summary>
		static string Window => Driver.Render(Driver.Windows.OfType<HostSettings>().Single());
		/// <summary>
		/// The last window is the top one, where alerts and detail sheets appear.
		/// </summary>
		static string Top => Driver.Render(Driver.Windows.Last());
		static string Names => string.Join(",", S.GatewayConfigs.Select(g => g.StationSpecifier));

		[Fact]
		public void StationNameIsEvaluatedAndCutAt80Characters()
		{
			using (Open())
			{
				// %Site% evaluates to Lab from the document's tags.
				Driver.WaitFor(() => Text("txtEvaluatesTo") == "Lab host");
				// Typing 97 characters, 7 plus 90, brings up the 80-character alert. After Ok the
				// value is cut to 80: "%Room% " is 7 characters plus 73 x.
				Driver.Type("txtStationName", "%Room% " + new string('x', 90));
				Assert.Contains("cannot be longer than 80", Top);
				Driver.Click("Ok");
				Assert.Equal("%Room% " + new string('x', 73), S.StationName);
				Driver.WaitFor(() => Text("txtEvaluatesTo") == "12 " + new string('x', 73));
				Driver.WaitFor(() => Saved.Contains(new string('x', 73) + "\""));
				string pushed = Convert.ToBase64String(Encoding.UTF8.GetBytes(@"{""StationName"":""Pushed-%Desk%"",""ExtensionTags"":{""Desk"":""D7""}}"));
				// Settings pushed through a proxyremotehost URL with context=persist must update
				// the open window's evaluated name.
				Driver.Url("proxyremotehost://?hodsettings=" + Uri.EscapeDataString(pushed) + "&context=persist");
				Driver.WaitFor(() => Text("txtEvaluatesTo") == "Pushed-D7");
			}
		}

		[Fact]
		public void PopupsPinAndWorkstationShowAndReloadOnChange()
		{
			using (Open())
			{
				// The workstation field shows the ID with a "w=" prefix.
				Assert.Equal(("4321", "w=WS-1"), (Text("txtHostPin"), Text("txtWorkstationID")));
				// Clicking the checkbox must set HostNotifications to 0 and save it at once.
				Driver.Click("btnEnablePopupNotifications");
				Assert.Equal(0, S.HostNotifications);
				Assert.Contains("\"HostNotifications\": 0", Saved);
				// A change made outside the window, on the main thread, must show up in its field
				// without reopening it.
				Driver.OnMain(() => S.HostPIN = "999");
				Assert.Equal("999", Text("txtHostPin"));
			}
		}

		[Fact]
		public void CustomProfileSlidersApplyToProfileZero()
		{
			using (Open())
			{
				// Combo item 4 is the custom profile, whose key is "0".
				Driver.Pick("comboScreenProfile", 4);
				Assert.Equal("0", S.CurrentProfileKey);
				Driver.Slide("sliderImageQuality", 40);
				Driver.Slide("sliderBandwidthLimit", 10);
				// Slider position 10 shows 39 KB/sec, and Apply stores 39 × 1024 = 39936 bytes.
				Assert.Equal(("40%", "39 KB/sec"), (Text("txtImageQuality"), Text("txtBandwidthLimit")));
				Driver.Click("btnScreenApply");
				var p = S.UserModeProfiles.ByKey("0");
				Assert.Equal((40, 39936), (p.ImageQuality, p.BandwidthLimit));
				Assert.Contains("39936", Saved);
				// Picking item 1 selects key "2", a preset profile: its sliders are disabled and
				// Apply is hidden.
				Driver.Pick("comboScreenProfile", 1);
				Assert.Equal("2", S.CurrentProfileKey);
				Assert.Contains("sliderImageQuality slider 60 (0..100) disabled", Window);
				Assert.Contains("btnScreenApply button \"Apply\" disabled hidden", Window);
			}
		}

		[Theory]
		[InlineData(-1, 100, "<unlimited>")]
		[InlineData(20479, 0, "20 KB/sec")]
		[InlineData(111 * 1024, 51, "111 KB/sec")]
		[InlineData(300 * 1024, 100, "<unlimited>")]
		public void BandwidthLimitMapsToSliderAndText(int bytes, int slider, string text)
		{
			using (Open(@"{""CurrentProfileKey"":""0"",""UserModeProfiles"":{""0"":{""BandwidthLimit"":" + bytes + "}}}"))
			{
				Assert.Equal((slider, text), Driver.OnMain(() => ((int)((NSControl)Driver.Find("sliderBandwidthLimit")).IntValue, Text("txtBandwidthLimit"))));
			}
		}

		[Fact]
		public void PermissionRadiosAndTimeout()
		{
			using (Open())
			{
				// The Grant radio with item 6 sets GrantTime to 0 and leaves RequestTime at the
				// document's 60. Switching to None disables the timeout combo and saves Permission
				// 0.
				Driver.Click("btnPermitGrant");
				Driver.Pick("comboPermTimout", 6);
				Assert.Equal((2, 0, 60), (S.Permission, S.GrantTime, S.RequestTime));
				Driver.Click("btnPermitNone");
				Assert.Equal(0, S.Permission);
				Assert.Matches("comboPermTimout combo .* disabled", Window);
				Assert.Contains("\"Permission\": 0", Saved);
			}
		}

		[Theory]
		[InlineData(0, 6, 0)]
		[InlineData(10, 0, 10)]
		[InlineData(45, 2, 60)]
		[InlineData(301, 5, 900)]
		public void TimeoutsRoundUpToTheComboItems(int stored, int index, int seconds)
		{
			using (Open(@"{""Permission"":1,""RequestTime"":" + stored + "}"))
			{
				Assert.Equal(index, Driver.OnMain(() => (int)((NSComboBox)Driver.Find("comboPermTimout")).SelectedIndex));
				Driver.Pick("comboPermTimout", index);
				Assert.Equal(seconds, S.RequestTime);
			}
		}

		[Fact]
		public void TagsAreAddedEditedRemovedAndDuplicatesRefused()
		{
			using (Open())
			{
				int reports = 0;
				// Counts only REPORTING_PROGRESS_STARTED reports, subscribed on the main thread
				// where the services run.
				Driver.OnMain(() => AppController.Instance.Services.pha.StatusReportingProgressEvent += (code, info) =>
					reports += code == Phd.ReportingModuleEventCode.REPORTING_PROGRESS_STARTED ? 1 : 0);
				// Segment 0 adds a tag; the document already has Site, so the name is refused with
				// an alert.
				Driver.Pick("segTags", 0);
				Driver.Type("txtName", "Site");
				Driver.Click("btnOk");
				Assert.Contains("Tag Name Site already exists.", Top);
				Driver.Click("Ok");
				Driver.Pick("segTags", 0);
				Driver.Type("txtName", "Floor");
				Driver.Type("txtValue", "3");
				Driver.Click("btnOk");
				// The change goes to the running services: the host status is sent again.
				Driver.WaitFor(() => reports == 1);
				// Row 1 is Room. Segment 2 edits it with the name field disabled, and segment 1
				// then removes row 0, Site. That leaves Room=14,Floor=3, and Site is gone from the
				// saved file too.
				Driver.Pick("tblTags", 1);
				Driver.Pick("segTags", 2);
				Assert.Contains("txtName NSTextFieldExtended \"Room\" disabled", Top);
				Driver.Type("txtValue", "14");
				Driver.Click("btnOk");
				Driver.Pick("tblTags", 0);
				Driver.Pick("segTags", 1);
				Assert.Equal("Room=14,Floor=3", string.Join(",", S.ExtensionTagsAsDictionary.Select(t => t.Key + "=" + t.Value)));
				Assert.Contains("1: Floor | 3", Window);
				Assert.DoesNotContain("\"Site\"", Saved);
			}
		}

		[Fact]
		public void GatewaysMoveShowEditAndRemoveWithConfirmation()
		{
			using (Open())
			{
				// Segment 2 moves the selected gateway up and 3 moves it down. Segment 5 shows its
				// details, a double click opens the editor, and segment 1 deletes after a Yes
				// confirmation.
				Driver.Pick("tblGateways", 1);
				Driver.Pick("segGateway", 2);
				Assert.Equal("localhost,127.0.0.1", Names);
				Driver.Pick("segGateway", 3);
				Assert.Equal("127.0.0.1,localhost", Names);
				Driver.Pick("segGateway", 5);
				Assert.Contains("Station Specifier | localhost", Top);
				Driver.Click("btnOk");
				Driver.DoubleClick("tblGateways", 0);
				Assert.Equal("127.0.0.1", Text("txtStationSpecifier"));
				Driver.Click("btnCancel");
				Driver.Pick("segGateway", 1);
				Assert.Contains("Do you really want to delete Gateway: 127.0.0.1?", Top);
				Driver.Click("Yes");
				Assert.Equal("localhost", Names);
				Assert.DoesNotContain("127.0.0.1", Saved);
			}
		}

		[Fact]
		public void OneWindowSavesOnCloseAndTheChangesAreKept()
		{
			using (Open())
			{
				// A second ShowPreferences must reuse the open window. Closing that window saves
				// the field, trimmed from "kept " to "kept".
				Driver.OnMain(() => AppController.Instance.ShowPreferences());
				Assert.Single(Driver.Windows.OfType<HostSettings>());
				Driver.OnMain(() => ((NSControl)Driver.Find("txtStationName")).StringValue = "kept ");
				Driver.Close(Driver.Windows.OfType<HostSettings>().Single());
				Assert.Equal("kept", S.StationName);
			}
			// Opening the same home with null proves the change reached the file and is read back
			// on launch.
			using (Open(null))
			{
				Assert.Equal("kept", Text("txtStationName"));
				Driver.OnMain(() => S.HostPIN = "1");
				Assert.Equal("1", Text("txtHostPin"));
			}
		}

		[Fact]
		public void OnDemandHostShowsItsContextReadOnly()
		{
			string blob = Convert.ToBase64String(Encoding.UTF8.GetBytes(
				@"{""StationName"":""hod-%Site%"",""ExtensionTags"":{""Site"":""Web""},""Gateways"":[{""StationSpecifier"":""127.0.0.2"",""Protocol"":""TCP"",""Port"":9}]}"));
			// The on-demand context's values are shown with the editing controls disabled,
			// including the add segment. Its gateway appears in the list but is never written to
			// the saved file.
			using (Open(Doc, "-hodsettings", blob, "-wc", "https://127.0.0.1/wc", "-context", "ondemand"))
			{
				Driver.WaitFor(() => Text("txtEvaluatesTo") == "hod-Web");
				string w = Window;
				foreach (var id in new[] { "txtStationName", "txtHostPin", "btnPermitNone", "comboScreenProfile", "sliderImageQuality" })
					Assert.Matches(id + " .* disabled", w);
				Assert.Contains("segGateway segments 0:+(disabled)", w);
				Assert.Contains("| 127.0.0.2 | TCP on 9 |", w);
				Assert.DoesNotContain("127.0.0.2", Saved);
			}
		}
	}
}
