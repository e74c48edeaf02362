/*
 * Tests PhaHostedService, the host side of the gateway link, against GatewayServer instances on
 * loopback ports, along with its static rules for certificates, host state and error codes. Each
 * test runs with an unlaunched AppFixture and an empty gateway list in Settings.Instance. It adds
 * GatewayConfig entries and polls their LastStatus and IsConnectionActive while the service
 * connects in the background. Every line a GatewayServer outputs is collected in gatewaySaid under
 * a lock, because server threads write it while the test thread reads it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using GatewayStandIn;
using Pha_Mac;
using Phd;
using Phs;
using Proxy.Mono.Host.PhSettings;
using Proxy.Mono.Utility.PrxCom;
using Xunit;

namespace Pha_Mac.Tests
{
	/// <summary>
	/// PhaHostedService against the gateway stand-in on loopback ports, and the rules of the link.
	/// </summary>
	public class GatewayLinkTests : IDisposable
	{
		/// <summary>
		/// Disposed in reverse order, so servers and listeners added later go before the AppFixture
		/// added first.
		/// </summary>
		readonly List<IDisposable> cleanup = new List<IDisposable>();
		/// <summary>
		/// The short retry interval lets reconnect tests finish within WaitFor's ten-second
		/// default. The reply timeout bounds a test connection to a server that never answers.
		/// </summary>
		readonly PhaHostedService pha = new PhaHostedService { RetryInterval = TimeSpan.FromMilliseconds(200), ReplyTimeout = TimeSpan.FromSeconds(5) };
		readonly List<string> gatewaySaid = new List<string>();

		public GatewayLinkTests()
		{
			cleanup.Add(AppFixture.Unlaunched());
			ClearGateways();
		}

		public void Dispose()
		{
			// The service is stopped before the servers are disposed, so it does not keep retrying
			// against closed ports.
			pha.StopAsync().Wait();
			ClearGateways();
			cleanup.Reverse();
			cleanup.ForEach(d => d.Dispose());
		}

		static void ClearGateways()
		{
			// The list is copied to an array first because DeleteGatewayConfig changes the
			// collection being enumerated.
			foreach (var g in Settings.Instance.GatewayConfigs.CopyToArray())
				Settings.Instance.DeleteGatewayConfig(g);
		}

		/// <summary>
		/// Tests pass 0 to get an OS-chosen port and -1 for the protocol they do not use; the
		/// server is added to cleanup and its output goes into gatewaySaid.
		/// </summary>
		GatewayServer StartGateway(int tcp, int wss)
		{
			var gw = new GatewayServer();
			gw.Output += line => { lock (gatewaySaid) gatewaySaid.Add(line); };
			gw.Start(tcp, wss);
			cleanup.Add(gw);
			return gw;
		}

		/// <summary>
		/// Binding port 0 makes the OS pick a free loopback port. The listener stops at once, so
		/// the port is free when returned but nothing holds it.
		/// </summary>
		internal static int FreePort()
		{
			var l = new TcpListener(IPAddress.Loopback, 0);
			l.Start();
			int port = ((IPEndPoint)l.LocalEndpoint).Port;
			l.Stop();
			return port;
		}

		/// <summary>
		/// Polls every 20 ms and fails the test once ms milliseconds have passed, 10000 by default.
		/// </summary>
		static void WaitFor(Func<bool> cond, int ms = 10000)
		{
			var until = DateTime.Now.AddMilliseconds(ms);
			while (!cond())
			{
				Assert.True(DateTime.Now < until, "condition not met in time");
				Thread.Sleep(20);
			}
		}

		GatewayConfig AddGateway(string protocol, int port)
		{
			var gc = new GatewayConfig { Protocol = protocol, Port = port, StationSpecifier = "localhost" };
			Settings.Instance.AddGatewayConfig(gc, -1);
			return gc;
		}

		/// <summary>
		/// Cases: a TCP server answers with 0 and no certificate error; a WSS server answers with 0
		/// but reports a certificate error for CN=localhost; no server gives 0x8007274D and the
		/// refused-connection message.
		/// </summary>
		[Theory]
		[InlineData("TCP", true, 0, false)]
		[InlineData("WSS", true, 0, true)]
		[InlineData("TCP", false, unchecked((int)0x8007274D), false)]
		public async Task TestGateway_ReportsTheOutcome(string protocol, bool listening, int expected, bool certError)
		{
			// When no server is started, this free port is the one tested and the connection is
			// refused.
			int port = FreePort();
			if (listening)
			{
				var gw = StartGateway(protocol == "TCP" ? 0 : -1, protocol == "WSS" ? 0 : -1);
				port = protocol == "TCP" ? gw.TcpPort : gw.WssPort;
			}
			var reports = new List<(int hr, string msg, ProxyCertError ce)>();
			pha.TestGatewayConnectionReport += (p, po, st, hr, msg, ce) => reports.Add((hr, msg, ce));

			await pha.TestGateway(protocol, port, "localhost");

			// One TestGateway call must raise exactly one report.
			var r = Assert.Single(reports);
			Assert.Equal(expected, r.hr);
			Assert.Equal(expected == 0 ? "" : "No connection could be made because the target machine actively refused it", r.msg);
			Assert.Equal(certError, r.ce != null && r.ce.Error != 0);
			if (certError)
				Assert.Equal("CN=localhost", r.ce.Cert.Name);
			// The server must have received a hello with control false, so a test connection never
			// counts as the control connection.
			if (listening)
				WaitFor(() => { lock (gatewaySaid) return gatewaySaid.Any(l => l.Contains("\"control\":false")); });
		}

		[Fact]
		public async Task CancelTestGateway_StopsTheTestWithoutReport()
		{
			// Accepts the connection but never answers the hello.
			var silent = new TcpListener(IPAddress.Loopback, 0);
			silent.Start();
			cleanup.Add(silent.Server);
			int reports = 0;
			pha.TestGatewayConnectionReport += (p, po, st, hr, msg, ce) => reports++;

			// Connects by IP and waits 300 ms so the hello is sent and pending before the cancel.
			var test = pha.TestGateway("TCP", ((IPEndPoint)silent.LocalEndpoint).Port, "127.0.0.1");
			await Task.Delay(300);
			await pha.CancelTestGateway();

			// The test task must end within 3 s of cancelling, sooner than the 5 s reply timeout
			// would, and no report may be raised.
			Assert.True(test.Wait(3000));
			Assert.Equal(0, reports);
		}

		[Fact]
		public async Task ControlConnection_ConnectsReportsLossAndReconnects()
		{
			var gw = StartGateway(0, -1);
			int port = gw.TcpPort;
			var gc = AddGateway("TCP", port);
			int changes = 0;
			// Counts only gateway-config notifications; Interlocked because they can arrive on
			// another thread.
			Action<int> counter = id => { if (id == (int)SettingsEvents.seGatewayConfigs) Interlocked.Increment(ref changes); };
			Settings.Instance.SettingsChangedOccasionally += counter;
			try
			{
				await pha.StartAsync();
				WaitFor(() => gc.LastStatus == 0 && gc.IsConnectionActive);
				// Name, GUID and reporting protocol come from the server's reply, the address
				// resolves to loopback, and the link is the control connection.
				Assert.Equal((gw.Name, gw.GatewayGuid, gw.StatusReportingProtocol, "127.0.0.1", true), (gc.Name, gc.GatewayGUID, gc.StatusReportingProtocol, gc.Address, gc.IsControlConnection));
				Assert.NotEqual(DateTime.FromFileTime(0), gc.LastConnect);
				Assert.True(changes > 0);
				var hello = gw.Hosts.Single().Hello;
				Assert.Equal(Settings.Instance.WorkstationID, (string)hello["workstationId"]);
				Assert.True((bool)hello["control"]);

				// After the server closes, the status must leave both 0 and 1, and the app state
				// must turn to Error.
				gw.Dispose();
				WaitFor(() => gc.LastStatus != 0 && gc.LastStatus != 1 && !gc.IsConnectionActive);
				Assert.Equal(HostState.Error, AppController.Instance.State);

				// The same port is reused so the service's retries reach the new server; the new
				// GUID shows the config was refreshed from it.
				var again = StartGateway(port, -1);
				WaitFor(() => gc.LastStatus == 0 && gc.IsConnectionActive);
				Assert.Equal(again.GatewayGuid, gc.GatewayGUID);
			}
			finally
			{
				// Unsubscribed in finally because Settings.Instance is shared by all tests.
				Settings.Instance.SettingsChangedOccasionally -= counter;
			}
		}

		[Fact]
		public async Task WssControlConnection_RefusesAnUntrustedCertificateUntilTrusted()
		{
			var gw = StartGateway(-1, 0);
			var gc = AddGateway("WSS", gw.WssPort);
			await pha.StartAsync();
			// The default rejectErrors action refuses the untrusted certificate, and the server
			// receives no hello on that link.
			WaitFor(() => gc.LastStatus == HRESULT.CERT_E_UNTRUSTEDROOT);
			Assert.Equal(CertErrorAction.rejectErrors, gc.CertError.Action);
			Assert.NotEqual(0, gc.CertError.Error);
			Assert.Equal("CN=localhost", gc.CertError.Cert.Name);
			Assert.Null(gw.Hosts.FirstOrDefault(h => h.Hello != null));

			// Changing the action in memory and reconnecting is enough for the same certificate to
			// be accepted.
			gc.CertError.Action = CertErrorAction.trustPinned;
			await pha.Reconnect();
			WaitFor(() => gc.LastStatus == 0 && gc.IsConnectionActive);

			int host = gw.Hosts.Single(h => h.Hello != null).Number;
			await pha.StopAsync();
			// After StopAsync the server must log this host's disconnect and no handshake failure.
			WaitFor(() => { lock (gatewaySaid) return gatewaySaid.Contains("host " + host + " disconnected"); });
			lock (gatewaySaid)
				Assert.DoesNotContain(gatewaySaid, l => l.Contains("handshake"));
		}

		[Fact]
		public async Task ResendHostStatus_SaysHelloAgainAndReportsStepsInOrder()
		{
			var gw = StartGateway(0, -1);
			var gc = AddGateway("TCP", gw.TcpPort);
			await pha.StartAsync();
			WaitFor(() => gc.IsConnectionActive);
			var steps = new List<ReportingModuleEventCode>();
			// Subscribed after the link is up, so only the steps of the resend are captured.
			pha.StatusReportingProgressEvent += (code, info) => steps.Add(code);

			await pha.ResendHostStatusToGateways();

			Assert.Equal(new[] {
				ReportingModuleEventCode.REPORTING_PROGRESS_STARTED,
				ReportingModuleEventCode.REPORTING_PROGRESS_RESOLVING_GW,
				ReportingModuleEventCode.REPORTING_PROGRESS_RESOLVING_FINISHED,
				ReportingModuleEventCode.REPORTING_PROGRESS_CONNECTING_GW,
				ReportingModuleEventCode.REPORTING_PROGRESS_CONNECTING_FINISHED,
				ReportingModuleEventCode.REPORTING_PROGRESS_UPDATING_GW,
				ReportingModuleEventCode.REPORTING_PROGRESS_COMPLETE }, steps);
			Assert.Equal((int)ReportingModuleEventCode.REPORTING_PROGRESS_COMPLETE, (await pha.LastStatusReportingProgress("Root")).EventCode);
			// Two hellos in all: one from the control connection and one from the resend.
			WaitFor(() => { lock (gatewaySaid) return gatewaySaid.Count(l => l.Contains("\"type\":\"hello\"")) == 2; });
		}

		/// <summary>
		/// With zero errors a certificate is accepted even when nothing is stored. With errors:
		/// refused when nothing is stored, accepted by alwaysTrust, accepted by trustPinned only
		/// when the thumbprint matches without regard to case ("AA11" against "aa11"), and refused
		/// by rejectErrors even on a match.
		/// </summary>
		[Theory]
		[InlineData(0, null, false, true)]
		[InlineData(4, null, false, false)]
		[InlineData(4, CertErrorAction.alwaysTrust, false, true)]
		[InlineData(4, CertErrorAction.trustPinned, true, true)]
		[InlineData(4, CertErrorAction.trustPinned, false, false)]
		[InlineData(4, CertErrorAction.rejectErrors, true, false)]
		public void CertificateRule(int errors, CertErrorAction? action, bool samePinned, bool accepted)
		{
			var presented = new ProxyCertificate { Name = "CN=localhost", Thumbprint = "AA11" };
			var stored = action == null ? null : new ProxyCertError
			{
				Action = action.Value,
				Cert = new ProxyCertificate { Name = "CN=localhost", Thumbprint = samePinned ? "aa11" : "BB22" },
				Error = errors
			};
			Assert.Equal(accepted, PhaHostedService.IsCertificateAccepted(errors, stored, presented));
		}

		[Theory]
		[InlineData(new int[0], HostState.NotConfigured)]
		[InlineData(new[] { 0, 1 }, HostState.Initializing)]
		[InlineData(new[] { 0, 0 }, HostState.Connected)]
		[InlineData(new[] { 1, unchecked((int)0x8007274D) }, HostState.Error)]
		public void State_FollowsGatewayStatuses(int[] statuses, HostState expected)
		{
			// Port 1 is never dialled here, and only the LastStatus values set directly decide the
			// state: none gives NotConfigured, 0 with 1 gives Initializing, all 0 gives Connected,
			// and 1 with a failure code gives Error.
			foreach (int s in statuses)
				AddGateway("TCP", 1).LastStatus = s;
			Assert.Equal(expected, AppController.Instance.State);
		}

		[Theory]
		[InlineData("timeout", 0x800705B4, "timeout period expired")]
		[InlineData("json", 0x8007000D, "The data is invalid")]
		[InlineData("closed", 0x80072746, "forcibly closed by the remote host")]
		public void StatusCodes_OfLinkFailures_HaveMessages(string failure, uint code, string message)
		{
			// Each exception type must map to a fixed HRESULT whose text from GetProxyErrorString
			// contains the expected words.
			Exception e = failure == "timeout" ? new TimeoutException()
				: failure == "json" ? new System.Text.Json.JsonException()
				: new System.IO.IOException();
			int hr = PhaHostedService.HResultOf(e);
			Assert.Equal(unchecked((int)code), hr);
			Assert.Contains(message, HRESULT.GetProxyErrorString(hr));
		}
	}
}
