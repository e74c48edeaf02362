/*
 * Drives the gateway settings dialogs and the main status panel through Driver, clicking and
 * typing as a user would, against a GatewayServer listening on loopback ports for each test. Every
 * test gets its own home folder, and Open writes the gateway list into the settings JSON there
 * before it launches the app, so the app starts with that list. Assertions read Settings.Instance
 * and the rendered text of windows. Most of them poll with Driver.WaitFor because connecting and
 * status updates finish in the background.
 */
using System;
using System.IO;
using System.Linq;
using AppKit;
using GatewayStandIn;
using MacPlatform;
using Phs;
using Proxy.Mono.Host.PhSettings;
using Proxy.Mono.Utility.PrxCom;
using Xunit;

namespace Pha_Mac.Tests
{
	// The gateway dialogs and the status panel, run as a user runs them against the gateway
	// stand-in on loopback ports.
	public class GatewayDialogTests : IDisposable
	{
		/// <summary>
		/// A fresh home folder for each test instance; Dispose deletes it recursively, so nothing
		/// the app writes carries over to the next test.
		/// </summary>
		readonly string home = AppFixture.NewHome();
		readonly GatewayServer gateway = new GatewayServer();

		public GatewayDialogTests()
		{
			// Port 0 for both lets the OS choose free TCP and WSS ports; the tests read them back
			// from TcpPort and WssPort.
			gateway.Start(0, 0);
		}

		public void Dispose()
		{
			gateway.Dispose();
			Directory.Delete(home, true);
		}

		/// <summary>
		/// gateways is spliced raw into the JSON array, so it must be zero or more comma-separated
		/// JSON objects; the default empty string gives an empty Gateways list. The file is written
		/// before Launch so the app reads it at start, and then the settings window is opened.
		/// </summary>
		AppFixture Open(string gateways = "")
		{
			string file = Path.Combine(home, "Library/Preferences/com.brisarix/hostagent.settings.json");
			Directory.CreateDirectory(Path.GetDirectoryName(file));
			File.WriteAllText(file, @"{""Gateways"":[" + gateways + "]}");
			var app = AppFixture.Launch(home);
			Driver.Click("btnSettings");
			return app;
		}

		/// <summary>
		/// Throws unless exactly one gateway is configured, which every test here keeps true.
		/// </summary>
		static GatewayConfig Only => Settings.Instance.GatewayConfigs.Single();
		static string Render<T>() where T : NSWindow => Driver.Render(Driver.Windows.OfType<T>().Single());
		static string Panel => Render<MainWindow>();

		/// <summary>
		/// Fills the add-gateway form; any protocol other than "TCP" picks the second protocol
		/// entry.
		/// </summary>
		void AddGateway(string protocol, int port)
		{
			Driver.Pick("segGateway", 0);
			Driver.Type("txtStationSpecifier", "localhost");
			Driver.Pick("comboProtocol", protocol == "TCP" ? 0 : 1);
			Driver.Type("comboPort", port.ToString());
			Driver.Click("btnOk");
		}

		[Fact]
		public void AddingAWssGateway_AsksAboutTheCertificate_ThenConnects()
		{
			using (Open())
			{
				AddGateway("WSS", gateway.WssPort);
				// The WSS server's certificate is not trusted, so the certificate dialog must
				// appear before the edit dialog can close.
				Driver.WaitFor(() => Driver.Windows.OfType<GatewayCertificate>().Any());
				Assert.Contains("Certificate: CN=localhost", Render<GatewayCertificate>());
				Driver.Click("btnTrustPinned");
				Driver.Click("btnOk");
				Driver.WaitFor(() => !Driver.Windows.OfType<EditGateway>().Any());
				Assert.Equal(CertErrorAction.trustPinned, Only.CertError.Action);
				// The trustPinned choice is stored first; only after that does the connection come
				// up with status 0.
				Driver.WaitFor(() => Only.LastStatus == 0 && Only.IsConnectionActive);
				Driver.WaitFor(() => Render<HostSettings>().Contains("| 127.0.0.1 | 0x0 | Ok | Gateway stand-in"));
				Driver.WaitFor(() => Panel.Contains("Connected.png"));

				// Resending status must run to its end, and the settings window must then show the
				// idle text.
				Driver.Click("btnGatewayResendStatus");
				Driver.WaitFor(() => Render<HostSettings>().Contains("Status Reporting is idle."));
			}
		}

		[Fact]
		public void AnEmptyPort_IsRefusedWithAnAlert()
		{
			using (Open())
			{
				Driver.Pick("segGateway", 0);
				Driver.Type("txtStationSpecifier", "localhost");
				// An empty port must be refused by the form itself with an alert, and the alert is
				// expected in the last window opened.
				Driver.Type("comboPort", "");
				Driver.Click("btnOk");
				Driver.WaitFor(() => Driver.Render(Driver.Windows.Last()).Contains("Port should be a number from 1 to 65535."));
			}
		}

		[Fact]
		public void AFailedTest_OffersToAddAnyway_AndTheErrorLightsAlert()
		{
			using (Open())
			{
				// FreePort returns a port that nothing listens on, so the connection test is
				// refused.
				AddGateway("TCP", GatewayLinkTests.FreePort());
				Driver.WaitFor(() => Driver.Render(Driver.Windows.Last()).Contains("0x8007274d - No connection could be made because the target machine actively refused it. Do you want"));
				Driver.Click("Yes");
				Driver.WaitFor(() => Only.LastStatus == HRESULT.WSAECONNREFUSED);
				Driver.WaitFor(() => Panel.Contains("Error.png") && Panel.Contains("Alert-Up.png"));
				// Closing settings leaves the main panel in front so its alert button can be
				// clicked.
				Driver.Close(Driver.Windows.OfType<HostSettings>().Single());

				Driver.Click("btnAlert");
				Assert.Contains("localhost (TCP on ", Render<GatewayError>());
				Assert.Contains("| 0x8007274D | No connection could be made", Render<GatewayError>());
				// Clicking settings from the error window must open settings and close the error
				// window.
				Driver.Click("btnSettings");
				Driver.WaitFor(() => Driver.Windows.OfType<HostSettings>().Any() && !Driver.Windows.OfType<GatewayError>().Any());
			}
		}

		[Fact]
		public void TheCertificateSegment_ChangesTheAction_AndReconnects()
		{
			using (Open(@"{""StationSpecifier"":""localhost"",""Protocol"":""WSS"",""Port"":" + gateway.WssPort + "}"))
			{
				// The configured gateway has no stored trust, so it fails with the untrusted-root
				// status before the user changes anything.
				Driver.WaitFor(() => Only.LastStatus == HRESULT.CERT_E_UNTRUSTEDROOT);
				Driver.Pick("tblGateways", 0);
				// Segment index 6 opens the certificate dialog for the selected row, where
				// rejectErrors is expected as the current action.
				Driver.Pick("segGateway", 6);
				Assert.Contains("btnRejectErrors radio \"Reject connections while there are any errors\" on", Render<GatewayCertificate>());
				Driver.Click("btnAlwaysTrust");
				Driver.Click("btnOk");
				Driver.WaitFor(() => Only.LastStatus == 0 && Only.IsConnectionActive);
				Assert.Equal(CertErrorAction.alwaysTrust, Only.CertError.Action);
				// Checks that the choice is written to the settings file and not only held in
				// memory.
				Assert.Contains("\"Action\": \"alwaysTrust\"", File.ReadAllText(Settings.SettingsFilePath));
			}
		}
	}
}
