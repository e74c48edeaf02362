/*
 * Each test runs on an app fixture that is not launched. It loads the Settings singleton and
 * records every SettingsChangedOccasionally id in a list, then drives Settings and
 * SettingsContextManager directly. Checks cover their state, the ids raised and the text of the
 * saved file. Contexts other than "Root" add their own gateways and values but are kept out of
 * that file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Proxy.Mono.Host.PhSettings;
using Xunit;

namespace Pha_Mac.Tests
{
	// The rules the settings window and the gateway link rest on: documents, contexts, events,
	// station names, gateway order.
	public class SettingsRuleTests : IDisposable
	{
		/// <summary>
		/// Built without launching the app and disposed in Dispose.
		/// </summary>
		readonly AppFixture app = AppFixture.Unlaunched();
		/// <summary>
		/// Event ids in the order they were raised; several tests compare the whole list.
		/// </summary>
		readonly List<int> events = new List<int>();
		Settings S => Settings.Instance;

		public SettingsRuleTests()
		{
			Settings.Load();
			S.SettingsChangedOccasionally += events.Add;
		}

		public void Dispose()
		{
			app.Dispose();
		}

		/// <summary>
		/// Reads the file again on every use, so it always shows the last write.
		/// </summary>
		static string Saved => File.ReadAllText(Settings.SettingsFilePath);

		[Fact]
		public void DocumentFillsTheSettingsAndMissingMembersKeepDefaults()
		{
			string id = S.WorkstationID;
			Assert.False(string.IsNullOrEmpty(id));
			// The lowercase "stationName" still fills StationName, as the next assertion shows.
			// Members the document leaves out keep their defaults: RequestTime 30,
			// CurrentProfileKey "1" and the existing WorkstationID.
			Assert.True(SettingsContextManager.Instance.LoadSettingsContext("Root", @"{""stationName"":""S"",""Permission"":2,
				""UserModeProfiles"":{""0"":{""ImageQuality"":33}},""ExtensionTags"":{""a"":""b""},
				""Gateways"":[{""StationSpecifier"":""gw"",""Protocol"":""TCP"",""Port"":2303,""CertError"":{""Action"":""trustPinned"",""Error"":5}}]}", false));
			Assert.Equal(("S", 2, 30, "1", id, "b"), (S.StationName, S.Permission, S.RequestTime, S.CurrentProfileKey, S.WorkstationID, S.ExtensionTagsAsDictionary["a"]));
			// Profile "0" takes ImageQuality 33 from the document but keeps CaptureFrequency 10
			// and BandwidthLimit -1.
			Assert.Equal((33, 10, -1), (S.UserModeProfiles.ByKey("0").ImageQuality, S.UserModeProfiles.ByKey("0").CaptureFrequency, S.UserModeProfiles.ByKey("0").BandwidthLimit));
			// All five profiles "0" to "4" exist, although the document names only "0".
			Assert.Equal(new[] { "0", "1", "2", "3", "4" }.Select(k => true), new[] { "0", "1", "2", "3", "4" }.Select(k => S.UserModeProfiles.ByKey(k) != null));
			var g = S.GatewayConfigs[0];
			// LastStatus 1 and LastConnect of file time 0 are the defaults for gateway members the
			// document omits.
			Assert.Equal(("gw", "TCP", 2303, 5, 1, DateTime.FromFileTime(0)), (g.StationSpecifier, g.Protocol, g.Port, g.CertError.Error, g.LastStatus, g.LastConnect));
			// Loading again from disk proves the Root document was saved. The CertError action is
			// written by name, not by number.
			Settings.Load();
			Assert.Equal(("S", "trustPinned"), (S.StationName, S.GatewayConfigs[0].CertError.Action.ToString()));
			Assert.Contains("\"trustPinned\"", Saved);
		}

		[Theory]
		[InlineData("")]
		[InlineData("not json")]
		[InlineData("[1,2]")]
		public void AnUnreadableDocumentIsRefusedAndChangesNothing(string json)
		{
			S.StationName = "kept";
			Assert.False(SettingsContextManager.Instance.LoadSettingsContext("Root", json, false));
			Assert.False(SettingsContextManager.Instance.LoadSettingsContext("https://wc", json, false));
			Assert.Equal("kept", S.StationName);
			Assert.Empty(SettingsContextManager.Instance.GetAllContexts());
		}

		[Fact]
		public void OtherContextsAddTheirGatewaysAndAreNotSaved()
		{
			// Index -1 appends the gateway at the end of the list.
			S.AddGatewayConfig(new GatewayConfig { StationSpecifier = "root" }, -1);
			// This context's %t% is evaluated with the context's own tags. It gets its own HostPIN
			// and a WorkstationID that differs from the root's, and its gateway is listed after
			// the root's and tagged with the context.
			Assert.True(SettingsContextManager.Instance.LoadSettingsContext("https://wc", @"{""StationName"":""%t%"",""HostPIN"":""9"",""ExtensionTags"":{""t"":""ctx""},""Gateways"":[{""StationSpecifier"":""hod""}]}", false));
			var ctx = SettingsContextManager.Instance.GetContext("https://wc");
			Assert.Equal(("9", false, "https://wc"), (ctx.HostPIN, ctx.WorkstationID == S.WorkstationID, S.GatewayConfigs[1].SettingsContext));
			Assert.Equal(new[] { "root", "hod" }, S.GatewayConfigs.Select(g => g.StationSpecifier));
			Assert.Equal("ctx", SettingsContextManager.Instance.GetStationNameEvaluated("https://wc"));
			Assert.DoesNotContain("hod", Saved);
			// Reloading Root with {} replaces only the root's gateways; the context's gateway
			// stays.
			Assert.True(SettingsContextManager.Instance.LoadSettingsContext("Root", "{}", false));
			Assert.Equal(new[] { "hod" }, S.GatewayConfigs.Select(g => g.StationSpecifier));
			// Removing the context takes its gateways and its entry with it.
			SettingsContextManager.Instance.RemoveContext("https://wc");
			Assert.Equal((0, 0), (S.GatewayConfigs.Count, SettingsContextManager.Instance.GetAllContexts().Count));
			Assert.Null(SettingsContextManager.Instance.GetContext("https://wc"));
		}

		[Theory]
		[InlineData("CurrentProfileKey", "0", SettingsEvents.seUserModeProfiles)]
		public void EachChangeRaisesItsEventAndIsSaved(string member, object value, SettingsEvents id)
		{
			// The same value is set twice, and exactly one id is expected, so repeating a value
			// raises nothing. Changing CurrentProfileKey raises seUserModeProfiles.
			typeof(Settings).GetProperty(member).SetValue(S, value);
			typeof(Settings).GetProperty(member).SetValue(S, value);
			Assert.Equal(new[] { (int)id }, events);
			// The saved file is expected to hold "member": value, with quotes only around a string
			// value.
			Assert.Contains($"\"{member}\": " + (value is string ? $"\"{value}\"" : value), Saved);
		}

		[Fact]
		public void TagsAreHandedOutAsACopyAndGatewayChangesRaiseTheirEvent()
		{
			// The getter hands out a copy, so adding "n" leaves the settings empty until the
			// setter is called, and the setter raises seExtensionTagsAsString.
			var tags = S.ExtensionTagsAsDictionary;
			tags["n"] = "v";
			Assert.Empty(S.ExtensionTagsAsDictionary);
			S.ExtensionTagsAsDictionary = tags;
			var g = new GatewayConfig();
			S.AddGatewayConfig(g, -1);
			// Inserting at 0 puts the new config before g. IsDuplicate then marks the second of
			// the two identical entries, g, not the first. The two adds, the move and the delete
			// raise four seGatewayConfigs.
			S.AddGatewayConfig(new GatewayConfig(), 0);
			Assert.Equal(new[] { false, true }, S.GatewayConfigs.Select(c => c.IsDuplicate));
			S.GatewayConfigs.MoveDown(0);
			S.DeleteGatewayConfig(g);
			Assert.Equal(new[] { SettingsEvents.seExtensionTagsAsString }.Concat(Enumerable.Repeat(SettingsEvents.seGatewayConfigs, 4)).Select(e => (int)e), events);
		}

		[Theory]
		[InlineData(1, true, "a,b,c")]
		[InlineData(0, true, "b,a,c")]
		[InlineData(1, false, "b,c,a")]
		public void GatewaysMoveWithinTheList(int index, bool up, string order)
		{
			// Appended in the order b,a,c. MoveUp(1) gives a,b,c; MoveUp(0) leaves the first entry
			// where it is; MoveDown(1) gives b,c,a. Ordinal is renumbered 0 to 2 after every move.
			foreach (var n in new[] { "b", "a", "c" })
				S.AddGatewayConfig(new GatewayConfig { StationSpecifier = n }, -1);
			if (up) S.GatewayConfigs.MoveUp(index); else S.GatewayConfigs.MoveDown(index);
			Assert.Equal(order, string.Join(",", S.GatewayConfigs.Select(g => g.StationSpecifier)));
			Assert.Equal(new[] { 0, 1, 2 }, S.GatewayConfigs.Select(g => g.Ordinal));
		}

		[Theory]
		[InlineData("", null)]
		[InlineData("%COMPUTERNAME%-%site%", "{m}-lab")]
		[InlineData("%USERNAME%@%PHA_TEST_VAR%", "{u}@env")]
		[InlineData("%nope% 50%", "%nope% 50%")]
		public void StationNamesEvaluateTagsMachineUserAndEnvironment(string name, string expected)
		{
			Environment.SetEnvironmentVariable("PHA_TEST_VAR", "env");
			S.ExtensionTagsAsDictionary = new Dictionary<string, string> { { "site", "lab" } };
			S.StationName = name;
			expected = (expected ?? "{m}").Replace("{m}", Environment.MachineName).Replace("{u}", Environment.UserName);
			Assert.Equal(expected, SettingsContextManager.Instance.GetStationNameEvaluated("Root"));
			Assert.Equal(expected, SettingsContextManager.Instance.GetStationNameEvaluated(""));
		}
	}
}
