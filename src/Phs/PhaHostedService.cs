using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Authentication;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Phd;
using Proxy.Debug;
using Proxy.Mono.Host.Gateway;
using Proxy.Mono.Host.PhSettings;
using Proxy.Mono.Utility.PrxCom;

namespace Phs
{
	/// <summary>
	/// The host service under the windows: keeps a control connection to every gateway of
	/// Settings.GatewayConfigs (root and contexts), tests a gateway for the Edit Gateway dialog,
	/// reports the host's status to the gateways and hands their connect requests on.
	/// Started from the main thread, its work continues there, so the settings it writes are
	/// written on the main thread.
	/// </summary>
	public class PhaHostedService
	{
		/// <summary>The port a TCP gateway listens on when its Port is 0.</summary>
		public const int StandardTcpPort = 2303;
		/// <summary>The port a WSS gateway listens on when its Port is 0.</summary>
		public const int StandardWssPort = 443;

		public delegate void OnTestGatewayConnectionReport(string protocol, int port, string station, int hResult, string message, ProxyCertError ce);

		public event OnTestGatewayConnectionReport TestGatewayConnectionReport;
		public event Action<ReportingModuleEventCode, string> StatusReportingProgressEvent;

		/// <summary>
		/// A gateway asks to let a user in (gateway, user, address, control); the answer is whether
		/// the user is let in.
		/// </summary>
		public event Func<GatewayConfig, string, string, bool, Task<bool>> ConnectRequested;
		/// <summary>A gateway ended a user's session (gateway, user).</summary>
		public event Action<GatewayConfig, string> DisconnectReceived;

		public TimeSpan RetryInterval { get; set; } = TimeSpan.FromSeconds(5);
		public TimeSpan ReplyTimeout { get; set; } = TimeSpan.FromSeconds(10);

		class Connection
		{
			public GatewayConfig Config;
			public CancellationTokenSource Cts = new CancellationTokenSource();
			public GatewayLink Link;
			/// <summary>The close handshake that the cancellation started, null before.</summary>
			public Task Closing;
			public readonly List<string> Users = new List<string>();
		}

		class Attempt
		{
			public int HResult;
			public GatewayLink Link;
			public string Address;
			public JsonObject Welcome;
			public ProxyCertificate Cert;
			public int CertErrors;
		}

		readonly Dictionary<GatewayConfig, Connection> connections = new Dictionary<GatewayConfig, Connection>();
		readonly Dictionary<string, StatusReportingMessage> lastProgress = new Dictionary<string, StatusReportingMessage>();
		CancellationTokenSource testCts;
		bool started;
		bool suspended;

		#region Start and stop

		/// <summary>
		/// Opens a connection to every gateway of the settings and follows changes of the list.
		/// </summary>
		public Task StartAsync()
		{
			if (!started)
			{
				Settings.Instance.SettingsChangedOccasionally += OnSettingsChanged;
			}
			started = true;
			SyncConnections();
			return Task.CompletedTask;
		}

		/// <summary>
		/// Closes every connection; done when their close handshakes are.
		/// </summary>
		public Task StopAsync()
		{
			Settings.Instance.SettingsChangedOccasionally -= OnSettingsChanged;
			started = false;
			return SyncConnections();
		}

		/// <summary>
		/// Closes and reopens every connection (a certificate action or the active agent changed).
		/// </summary>
		public Task Reconnect()
		{
			CloseAll();
			SyncConnections();
			return Task.CompletedTask;
		}

		public Task SystemSuspend()
		{
			suspended = true;
			SyncConnections();
			return Task.CompletedTask;
		}

		public Task SystemResume()
		{
			suspended = false;
			return Reconnect();
		}

		public Task SetActiveAgent()
		{
			return Reconnect();
		}

		void OnSettingsChanged(int id)
		{
			if (id == (int)SettingsEvents.seGatewayConfigs || id == (int)SettingsEvents.seEnabledGateways)
			{
				SyncConnections();
			}
		}

		/// <summary>
		/// Opens a connection for each gateway in the list that has none and closes those of
		/// gateways no longer in it; answers when those are closed.
		/// </summary>
		Task SyncConnections()
		{
			var wanted = (started && !suspended) ? Settings.Instance.GatewayConfigs.CopyToArray() : new GatewayConfig[0];
			var opened = new List<Connection>();
			var closed = new List<Connection>();
			lock (connections)
			{
				foreach (var gc in connections.Keys.Except(wanted).ToList())
				{
					connections[gc].Cts.Cancel();
					closed.Add(connections[gc]);
					connections.Remove(gc);
				}
				foreach (var gc in wanted)
				{
					if (!connections.ContainsKey(gc))
					{
						var c = new Connection { Config = gc };
						connections[gc] = c;
						opened.Add(c);
					}
				}
			}
			foreach (var c in opened)
			{
				c.Config.LastStatus = (int)ConnectionStatus.ptStsPending;
				c.Config.IsConnectionActive = false;
				GatewayChanged();
				RunAsync(c);
			}
			return Task.WhenAll(closed.Select(c => c.Closing ?? Task.CompletedTask));
		}

		void CloseAll()
		{
			lock (connections)
			{
				foreach (var c in connections.Values)
				{
					c.Cts.Cancel();
				}
				connections.Clear();
			}
		}

		#endregion

		#region Control connections

		async void RunAsync(Connection c)
		{
			var ct = c.Cts.Token;
			while (!ct.IsCancellationRequested)
			{
				try
				{
					await AttemptAsync(c, ct);
				}
				catch (Exception e)
				{
					Log.WriteException(e);
				}
				try
				{
					await Task.Delay(RetryInterval, ct);
				}
				catch (OperationCanceledException)
				{
				}
			}
		}

		async Task AttemptAsync(Connection c, CancellationToken ct)
		{
			GatewayConfig gc = c.Config;
			string context = ContextOf(gc);
			var a = await ConnectAsync(gc.Protocol, gc.Port, gc.StationSpecifier, context, true, gc.CertError, ct);
			if (ct.IsCancellationRequested)
			{
				if (a.Link != null)
				{
					await a.Link.CloseAsync();
				}
				return;
			}
			gc.LastUpdate = DateTime.Now;
			if (a.Address != null)
			{
				gc.Address = a.Address;
			}
			Log.WriteInfo("Gateway {0} {1}:{2}: status 0x{3:x8}", gc.Protocol, gc.StationSpecifier, gc.Port, a.HResult);
			if (a.HResult != 0)
			{
				if (a.HResult == HRESULT.CERT_E_UNTRUSTEDROOT || a.HResult == HRESULT.CERT_E_CN_NO_MATCH)
				{
					gc.CertError = new ProxyCertError { Action = CertErrorAction.rejectErrors, Cert = a.Cert, Error = a.CertErrors };
				}
				gc.LastStatus = a.HResult;
				gc.IsConnectionActive = false;
				GatewayChanged();
				return;
			}
			if (gc.CertError != null)
			{
				gc.CertError.Error = a.CertErrors;
			}
			TakeWelcome(gc, a.Welcome);
			gc.LastStatus = 0;
			gc.LastConnect = gc.LastUpdate;
			gc.IsConnectionActive = true;
			gc.IsControlConnection = true;
			c.Link = a.Link;
			GatewayChanged();

			// A cancelled connection ends with the close handshake, not by aborting the read.
			int hr;
			using (ct.Register(() => c.Closing = a.Link.CloseAsync()))
			{
				hr = await ServeAsync(c);
			}
			c.Link = null;
			await (c.Closing ?? a.Link.CloseAsync());
			EndSessions(c);
			gc.IsConnectionActive = false;
			if (!ct.IsCancellationRequested)
			{
				gc.LastStatus = hr;
			}
			GatewayChanged();
		}

		/// <summary>
		/// Reads the gateway's messages until the connection ends (a cancellation closes it); answers
		/// the status it ended with.
		/// </summary>
		async Task<int> ServeAsync(Connection c)
		{
			try
			{
				while (true)
				{
					JsonObject m = await c.Link.ReceiveAsync(CancellationToken.None);
					if (m == null)
					{
						return HRESULT.WSAECONNRESET;
					}
					string user = (string)m["user"];
					switch ((string)m["type"])
					{
						case "welcome":
							TakeWelcome(c.Config, m);
							GatewayChanged();
							break;
						case "connect":
							OnConnectRequest(c, user, (string)m["address"], m["control"] != null && (bool)m["control"]);
							break;
						case "disconnect":
							lock (c.Users)
							{
								c.Users.Remove(user);
							}
							DisconnectReceived?.Invoke(c.Config, user);
							break;
					}
				}
			}
			catch (Exception e)
			{
				return HResultOf(e);
			}
		}

		async void OnConnectRequest(Connection c, string user, string address, bool control)
		{
			bool granted = false;
			try
			{
				granted = await ConnectRequested(c.Config, user, address, control);
			}
			catch (Exception e)
			{
				Log.WriteException(e);
			}
			Log.WriteInfo("Gateway {0} asks to let {1} ({2}) in: {3}", c.Config.StationSpecifier, user, address, granted);
			if (granted)
			{
				lock (c.Users)
				{
					c.Users.Add(user);
				}
			}
			await SendNoThrow(c, new JsonObject { ["type"] = "connect-result", ["user"] = user, ["granted"] = granted });
		}

		/// <summary>
		/// Tells every gateway where the user is let in that the user's session ends.
		/// </summary>
		public async Task SendDisconnect(string user)
		{
			foreach (var c in Connections())
			{
				bool had;
				lock (c.Users)
				{
					had = c.Users.Remove(user);
				}
				if (had)
				{
					await SendNoThrow(c, new JsonObject { ["type"] = "disconnect", ["user"] = user });
				}
			}
		}

		void EndSessions(Connection c)
		{
			List<string> users;
			lock (c.Users)
			{
				users = c.Users.ToList();
				c.Users.Clear();
			}
			foreach (var user in users)
			{
				DisconnectReceived?.Invoke(c.Config, user);
			}
		}

		static async Task SendNoThrow(Connection c, JsonObject message)
		{
			var link = c.Link;
			if (link == null)
			{
				return;
			}
			try
			{
				await link.SendAsync(message, c.Cts.Token);
			}
			catch (Exception)
			{
				// The read loop notices the lost connection.
			}
		}

		List<Connection> Connections()
		{
			lock (connections)
			{
				return connections.Values.ToList();
			}
		}

		static void TakeWelcome(GatewayConfig gc, JsonObject welcome)
		{
			gc.Name = (string)welcome["name"];
			gc.StatusReportingProtocol = (string)welcome["statusReportingProtocol"] ?? "";
			Guid guid;
			if (Guid.TryParse((string)welcome["gatewayGuid"], out guid))
			{
				gc.GatewayGUID = guid;
			}
		}

		void GatewayChanged()
		{
			Settings.Instance.NotifySettingsChanged(SettingsEvents.seGatewayConfigs);
		}

		#endregion

		#region One attempt

		public static int StandardPort(string protocol)
		{
			return string.Equals(protocol, "TCP", StringComparison.OrdinalIgnoreCase) ? StandardTcpPort : StandardWssPort;
		}

		/// <summary>
		/// The certificate rule of a control connection: no errors; or errors with the action
		/// alwaysTrust; or trustPinned with the very certificate that was stored.
		/// </summary>
		public static bool IsCertificateAccepted(int errors, ProxyCertError stored, ProxyCertificate presented)
		{
			if (errors == 0)
			{
				return true;
			}
			if (stored == null)
			{
				return false;
			}
			switch (stored.Action)
			{
				case CertErrorAction.alwaysTrust:
					return true;
				case CertErrorAction.trustPinned:
					return stored.Cert != null && stored.Cert.SameAs(presented);
				default:
					return false;
			}
		}

		/// <summary>
		/// Resolves, connects, applies the certificate rule (control connections only; a test
		/// takes any certificate and leaves the decision to the user), says hello and waits for
		/// the welcome. The link stays open on success.
		/// </summary>
		async Task<Attempt> ConnectAsync(string protocol, int port, string station, string context, bool control, ProxyCertError stored, CancellationToken ct)
		{
			var a = new Attempt();
			using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct))
			{
				timeout.CancelAfter(ReplyTimeout);
				try
				{
					IPAddress address = await ResolveAsync(station, timeout.Token);
					a.Address = address.ToString();
					a.Link = await GatewayLink.OpenAsync(protocol, station, address, port != 0 ? port : StandardPort(protocol), timeout.Token);
					a.Cert = a.Link.Certificate;
					a.CertErrors = (int)a.Link.CertificateErrors;
					if (control && !IsCertificateAccepted(a.CertErrors, stored, a.Cert))
					{
						a.HResult = (a.Link.CertificateErrors & SslPolicyErrors.RemoteCertificateChainErrors) != 0 ? HRESULT.CERT_E_UNTRUSTEDROOT : HRESULT.CERT_E_CN_NO_MATCH;
					}
					else
					{
						await a.Link.SendAsync(await HelloAsync(context, control), timeout.Token);
						JsonObject m;
						do
						{
							m = await a.Link.ReceiveAsync(timeout.Token);
						} while (m != null && (string)m["type"] != "welcome");
						a.Welcome = m;
						a.HResult = m == null ? HRESULT.WSAECONNRESET : 0;
					}
				}
				catch (Exception e)
				{
					a.HResult = ct.IsCancellationRequested ? HRESULT.E_ABORT : timeout.IsCancellationRequested ? HRESULT.ERROR_TIMEOUT : HResultOf(e);
				}
			}
			if (a.HResult != 0 && a.Link != null)
			{
				await a.Link.CloseAsync();
				a.Link = null;
			}
			return a;
		}

		static async Task<IPAddress> ResolveAsync(string station, CancellationToken ct)
		{
			IPAddress address;
			if (IPAddress.TryParse(station, out address))
			{
				return address;
			}
			var all = await Dns.GetHostAddressesAsync(station, ct);
			return all.FirstOrDefault(x => x.AddressFamily == AddressFamily.InterNetwork) ?? all.First();
		}

		async Task<JsonObject> HelloAsync(string context, bool control)
		{
			var ctx = SettingsContextManager.IsRoot(context) ? null : SettingsContextManager.Instance.GetContext(context);
			var tags = new JsonObject();
			foreach (var tag in ctx != null ? ctx.ExtensionTags : Settings.Instance.ExtensionTagsAsDictionary)
			{
				tags[tag.Key] = tag.Value;
			}
			return new JsonObject
			{
				["type"] = "hello",
				["workstationId"] = ctx != null ? ctx.WorkstationID : Settings.Instance.WorkstationID,
				["stationName"] = await GetStationNameEvaluated(context),
				["context"] = context,
				["tags"] = tags,
				["control"] = control
			};
		}

		static string ContextOf(GatewayConfig gc)
		{
			return SettingsContextManager.IsRoot(gc.SettingsContext) ? Settings.RootContext : gc.SettingsContext;
		}

		/// <summary>
		/// The status code of a failed attempt: a socket error as HRESULT_FROM_WIN32, else the
		/// link's own codes.
		/// </summary>
		public static int HResultOf(Exception e)
		{
			for (var x = e; x != null; x = x.InnerException)
			{
				if (x is SocketException se)
				{
					return unchecked((int)0x80070000) | ((int)se.SocketErrorCode & 0xFFFF);
				}
				if (x is TimeoutException)
				{
					return HRESULT.ERROR_TIMEOUT;
				}
			}
			if (e is System.Text.Json.JsonException || e is InvalidOperationException || e is AuthenticationException)
			{
				return HRESULT.ERROR_INVALID_DATA;
			}
			if (e is WebSocketException || e is System.IO.IOException)
			{
				return HRESULT.WSAECONNRESET;
			}
			return HRESULT.E_FAIL;
		}

		#endregion

		#region Gateway test

		/// <summary>
		/// Connects once as a test (hello with control false), then raises
		/// TestGatewayConnectionReport unless CancelTestGateway stopped it.
		/// </summary>
		public async Task TestGateway(string protocol, int port, string station)
		{
			var cts = new CancellationTokenSource();
			Interlocked.Exchange(ref testCts, cts)?.Cancel();
			var a = await ConnectAsync(protocol, port, station, Settings.RootContext, false, null, cts.Token);
			if (a.Link != null)
			{
				await a.Link.CloseAsync();
			}
			Interlocked.CompareExchange(ref testCts, null, cts);
			if (cts.IsCancellationRequested)
			{
				return;
			}
			ProxyCertError ce = null;
			if (a.Cert != null)
			{
				ce = new ProxyCertError { Action = CertErrorAction.rejectErrors, Cert = a.Cert, Error = a.CertErrors };
			}
			TestGatewayConnectionReport?.Invoke(protocol, port, station, a.HResult, a.HResult == 0 ? "" : HRESULT.GetProxyErrorString(a.HResult).TrimEnd('.'), ce);
		}

		public Task CancelTestGateway()
		{
			Interlocked.Exchange(ref testCts, null)?.Cancel();
			return Task.CompletedTask;
		}

		#endregion

		#region Status reporting

		/// <summary>
		/// Says hello again on every open connection, raising the progress events on the way.
		/// </summary>
		public async Task ResendHostStatusToGateways()
		{
			Progress(ReportingModuleEventCode.REPORTING_PROGRESS_STARTED, "Host is reporting its status to the Gateways...", null);
			foreach (var gc in Settings.Instance.GatewayConfigs.CopyToArray())
			{
				string context = ContextOf(gc);
				Progress(ReportingModuleEventCode.REPORTING_PROGRESS_RESOLVING_GW, gc.StationSpecifier, context);
				string resolved;
				try
				{
					resolved = (await ResolveAsync(gc.StationSpecifier, CancellationToken.None)).ToString();
				}
				catch (Exception e)
				{
					resolved = HRESULT.GetProxyErrorString(HResultOf(e));
				}
				Progress(ReportingModuleEventCode.REPORTING_PROGRESS_RESOLVING_FINISHED, resolved, context);
				Progress(ReportingModuleEventCode.REPORTING_PROGRESS_CONNECTING_GW, gc.StationSpecifier, context);
				Connection c;
				lock (connections)
				{
					connections.TryGetValue(gc, out c);
				}
				if (c == null || c.Link == null)
				{
					Progress(ReportingModuleEventCode.REPORTING_PROGRESS_CONNECTING_FINISHED, HRESULT.GetProxyErrorString(gc.LastStatus), context);
					continue;
				}
				Progress(ReportingModuleEventCode.REPORTING_PROGRESS_CONNECTING_FINISHED, gc.Address, context);
				Progress(ReportingModuleEventCode.REPORTING_PROGRESS_UPDATING_GW, gc.Name, context);
				await SendNoThrow(c, await HelloAsync(context, true));
				gc.LastUpdate = DateTime.Now;
				GatewayChanged();
			}
			Progress(ReportingModuleEventCode.REPORTING_PROGRESS_COMPLETE, "", null);
		}

		/// <summary>
		/// Keeps the step as the last one of its context (of every context when null) and raises
		/// StatusReportingProgressEvent.
		/// </summary>
		void Progress(ReportingModuleEventCode code, string info, string context)
		{
			var msg = new StatusReportingMessage { EventCode = (int)code, Info = info };
			lock (lastProgress)
			{
				var keys = context != null ? new List<string> { context }
					: Settings.Instance.GatewayConfigs.CopyToArray().Select(ContextOf).Concat(lastProgress.Keys).Append(Settings.RootContext).Distinct().ToList();
				foreach (var key in keys)
				{
					lastProgress[key] = msg;
				}
			}
			StatusReportingProgressEvent?.Invoke(code, info);
		}

		public Task<StatusReportingMessage> LastStatusReportingProgress(string context)
		{
			StatusReportingMessage msg;
			lock (lastProgress)
			{
				lastProgress.TryGetValue(SettingsContextManager.IsRoot(context) ? Settings.RootContext : context, out msg);
			}
			return Task.FromResult(msg);
		}

		#endregion

		#region Settings contexts

		public Task<bool> LoadSettingsContext(string context, string json, bool fromMdm)
		{
			return Task.FromResult(SettingsContextManager.Instance.LoadSettingsContext(context, json, fromMdm));
		}

		public Task<string> GetStationNameEvaluated(string context)
		{
			return Task.FromResult(SettingsContextManager.Instance.GetStationNameEvaluated(context));
		}

		#endregion
	}
}
