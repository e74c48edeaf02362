using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using AppKit;
using GatewayStandIn;
using MacPlatform;
using Phs;
using Proxy.Mono.Host.PhServer;
using Proxy.Mono.Host.PhSettings;
using Xunit;

namespace Pha_Mac.Tests
{
	/// <summary>
	/// Remote sessions: the host on the platform stand-in, connected to the gateway stand-in on
	/// loopback, lets users in by its permission settings and ends their sessions.
	/// </summary>
	public class SessionTests : IDisposable
	{
		readonly GatewayServer gw = new GatewayServer();
		readonly List<string> said = new List<string>();
		/// <summary>
		/// Kept at construction so Dispose can restore the writer after a test swaps in its own.
		/// </summary>
		readonly System.IO.TextWriter output = Driver.Output;
		/// <summary>
		/// Stays null until Launch runs, which is why Dispose uses ?. on it.
		/// </summary>
		AppFixture app;

		public SessionTests()
		{
			gw.Output += line => { lock (said) said.Add(line); };
			// No port is fixed here: Gateways reads the listening port back from gw.TcpPort when
			// the settings are written.
			gw.Start(0, -1);
		}

		public void Dispose()
		{
			app?.Dispose();
			gw.Dispose();
			Driver.Output = output;
		}

		/// <summary>Starts the host with the root settings' permission and time and, unless the
		/// arguments load a context with it, the gateway stand-in in the root settings.</summary>
		void Launch(int permission, int time, params string[] args)
		{
			// The settings file goes under the fresh home's Library/Preferences folder, so no test
			// sees another test's saved state.
			string home = AppFixture.NewHome(), dir = Path.Combine(home, "Library/Preferences/com.brisarix");
			Directory.CreateDirectory(dir);
			// {1} fills both RequestTime and GrantTime, and {2} adds the Gateways member, with its
			// leading comma, only when no arguments are passed. For example, Launch(0, 10) writes
			// {"Permission":0,"RequestTime":10,"GrantTime":10,"Gateways":[...]}. The doubled
			// braces are literal braces in string.Format.
			File.WriteAllText(Path.Combine(dir, "hostagent.settings.json"), string.Format(
				"{{\"Permission\":{0},\"RequestTime\":{1},\"GrantTime\":{1}{2}}}", permission, time, args.Length == 0 ? "," + Gateways : ""));
			app = AppFixture.Launch(home, args);
			// Connect and Disconnect address gw.Hosts[0], so they need the host registered and
			// linked first. This wait allows up to 10000 for that.
			Driver.WaitFor(() => gw.Hosts.Count == 1 && Settings.Instance.GatewayConfigs.Any(g => g.IsConnectionActive), 10000);
		}

		string Gateways => "\"Gateways\":[{\"StationSpecifier\":\"127.0.0.1\",\"Protocol\":\"TCP\",\"Port\":" + gw.TcpPort + "}]";

		void Connect(string user, bool control = true) => gw.Connect(gw.Hosts[0].Number, user, control).Wait();

		void Disconnect(string user) => gw.Disconnect(gw.Hosts[0].Number, user).Wait();

		/// <summary>Waits for what the gateway sees, also after the host quit.</summary>
		static void Until(Func<bool> cond)
		{
			for (int i = 0; i < 200 && !cond(); i++)
				System.Threading.Thread.Sleep(50);
			Assert.True(cond());
		}

		/// <summary>
		/// A substring match, so the expected text may sit inside a longer line.
		/// </summary>
		void WaitSaid(string text) => Until(() => { lock (said) return said.Any(l => l.Contains(text)); });

		static string Answer(string user, bool granted) => "{\"type\":\"connect-result\",\"user\":\"" + user + "\",\"granted\":" + (granted ? "true" : "false") + "}";

		/// <summary>
		/// Takes the last window whose rendering contains the title, so the newest window of that
		/// kind is the one checked.
		/// </summary>
		static string Shown(string title) => Driver.Render(Driver.Windows.Last(w => Driver.Render(w).Contains(title)));

		/// <summary>
		/// The text field is read on the main thread through Driver.OnMain, as with the other
		/// AppKit controls here.
		/// </summary>
		static string Message => Driver.OnMain(() => ((NSTextField)Driver.Find("txtUserMessage")).StringValue);

		[Fact]
		public void ConnectWithoutPermissionShowsActiveUsersAndTerminateEndsEverySession()
		{
			// With ptNone the host grants without a prompt, so both users are admitted at once.
			Launch((int)PermitState.ptNone, 10);
			Connect("alice");
			Connect("bob", false);
			WaitSaid(Answer("alice", true));
			WaitSaid(Answer("bob", true));
			// Waits for the second user to appear before reading the list, because the two answers
			// can arrive before the window updates.
			Driver.WaitFor(() => Shown("Active Users").Contains("bob"));
			string users = Shown("Active Users");
			Assert.Contains("alice | image remote_control.png | 127.0.0.1 | Gateway stand-in", users);
			Assert.Contains("bob | image view_only.png | 127.0.0.1 | Gateway stand-in", users);
			Driver.WaitFor(() => Shown("MainWindow").Contains("Sharing.png"));

			// Terminate must send a disconnect for every user, empty ActiveUsers and switch the
			// button to its disabled image.
			Driver.Click("btnTerminate");
			WaitSaid("{\"type\":\"disconnect\",\"user\":\"alice\"}");
			WaitSaid("{\"type\":\"disconnect\",\"user\":\"bob\"}");
			Assert.Empty(ActiveUsers.Instance.Records);
			Driver.WaitFor(() => Shown("MainWindow").Contains("Terminate-Disabled.png"));
			Driver.WaitFor(() => !Shown("Active Users").Contains("alice"));
		}

		/// <summary>
		/// A time of 1 leaves no click: the countdown ends and the permission's default applies, so
		/// ptRequest refuses and ptGranted grants. A time of 0 waits indefinitely, so the clicked
		/// button decides, even against the default.
		/// </summary>
		[Theory]
		[InlineData(PermitState.ptRequest, 1, null, false)]
		[InlineData(PermitState.ptGranted, 1, null, true)]
		[InlineData(PermitState.ptRequest, 0, "btnYes", true)]
		[InlineData(PermitState.ptGranted, 0, "btnNo", false)]
		public void PromptDecidesByAnswerOrCountdownEnd(PermitState permission, int time, string click, bool granted)
		{
			Launch((int)permission, time);
			Connect("alice");
			Driver.WaitFor(() => Driver.Windows.Any(w => w is PermissionToConnect));
			if (click != null)
			{
				Assert.Contains("Waiting indefinitely", Shown("PermissionToConnect"));
				Driver.Click(click);
			}
			WaitSaid(Answer("alice", granted));
			Assert.Equal(granted ? 1 : 0, ActiveUsers.Instance.Records.Count);
			// Reads the private ActiveUserAdded delegate by reflection. It asserts that no handler
			// still targets a PermissionToConnectController once the prompt has been answered. ??
			// supplies an empty list when no handler is attached.
			var added = (Delegate)typeof(ActiveUsers).GetField("ActiveUserAdded", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(ActiveUsers.Instance);
			Assert.DoesNotContain(added?.GetInvocationList() ?? new Delegate[0], d => d.Target is PermissionToConnectController);
		}

		[Fact]
		public void PromptMessageFollowsUsersAskingAndWithdrawing()
		{
			// A time of 0 keeps the prompt open, so its message can be checked after each user
			// arrives or leaves.
			Launch((int)PermitState.ptRequest, 0);
			Connect("alice");
			Driver.WaitFor(() => Driver.Windows.Any(w => w is PermissionToConnect));
			const string ask = "Gateway Gateway stand-in wants to connect for remote control";
			Assert.Equal(ask + " on behalf of alice.", Message);
			Connect("bob");
			// Users who are asking are listed in arrival order, joined by "and".
			Driver.WaitFor(() => Message == ask + " on behalf of alice and bob.");
			Disconnect("alice");
			Driver.WaitFor(() => Message == ask + " on behalf of bob.");
			Disconnect("bob");
			// Once every user has withdrawn, the message ends right after the request. The Yes
			// click that follows admits nobody: both withdrawn users get a refused answer and
			// ActiveUsers stays empty.
			Driver.WaitFor(() => Message == ask + ".");

			Driver.Click("btnYes");
			WaitSaid(Answer("alice", false));
			WaitSaid(Answer("bob", false));
			Assert.Empty(ActiveUsers.Instance.Records);
		}

		[Theory]
		[InlineData(false)]
		[InlineData(true)]
		public void ExitStopsTheFirstContextAndAHostOnDemandWithNoneLeftQuits(bool otherContext)
		{
			// The on-demand context carries only the gateway, base64-encoded in -hodsettings.
			// Because arguments are passed, Launch leaves the gateways out of the root settings.
			string doc = "{" + Gateways + "}";
			Launch((int)PermitState.ptNone, 0, "-hodsettings", Convert.ToBase64String(Encoding.UTF8.GetBytes(doc)), "-wc", "http://127.0.0.1/wc", "-context", "ondemand");
			// A second context is loaded on the main thread, so Exit has something left to keep
			// running.
			if (otherContext)
				Assert.True(Driver.OnMain(() => SettingsContextManager.Instance.LoadSettingsContext("http://127.0.0.1/other", "{}", false)));
			Connect("alice");
			WaitSaid(Answer("alice", true));

			// Exit must disconnect the user in the first context. With another context left, the
			// host stays running with only that context; with none left, the on-demand host quits.
			// Until is used because it still works after the process has stopped.
			Driver.Click("btnExit");
			WaitSaid("{\"type\":\"disconnect\",\"user\":\"alice\"}");
			if (otherContext)
			{
				Until(() => gw.Hosts.Count == 0);
				Assert.True(Driver.Running);
				Assert.Equal("http://127.0.0.1/other", Driver.OnMain(() => SettingsContextManager.Instance.GetAllContexts().Single().Context));
			}
			else
				Until(() => !Driver.Running);
		}

		[Fact]
		public void SleepClosesConnectionsWakeAndActivationReopenThemResignationStopsCapture()
		{
			// Console output is captured so the test can see the "display capture stopped" line
			// after resignation.
			var console = new StringWriter();
			Driver.Output = console;
			Launch((int)PermitState.ptNone, 0);
			Connect("alice");
			WaitSaid(Answer("alice", true));

			Driver.Notify("NSWorkspaceWillSleepNotification");
			// Sleep must close the gateway link and drop every active user.
			Driver.WaitFor(() => gw.Hosts.Count == 0 && ActiveUsers.Instance.Records.Count == 0);
			Driver.Notify("NSWorkspaceDidWakeNotification");
			// Number 2, and later 3, tell each fresh registration apart from the one before the
			// notification.
			Driver.WaitFor(() => gw.Hosts.Count == 1 && gw.Hosts[0].Number == 2, 10000);

			Driver.Notify("NSWorkspaceSessionDidResignActiveNotification");
			Driver.WaitFor(() => console.ToString().Contains("display capture stopped"));
			// Resignation must also clear AppController.Active, and becoming active again must set
			// it and register anew.
			Assert.False(AppController.Instance.Active);
			Driver.Notify("NSWorkspaceSessionDidBecomeActiveNotification");
			Driver.WaitFor(() => gw.Hosts.Count == 1 && gw.Hosts[0].Number == 3, 10000);
			Assert.True(AppController.Instance.Active);
		}
	}
}
