// Stands in for a gateway server: the outside server that hosts keep control connections to.
// It accepts hosts on loopback over TCP (one JSON object a line) and WSS (a WebSocket over TLS
// with a self-signed certificate made at start, one JSON object a text message), answers hello
// with welcome, and sends connect and disconnect when told to.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace GatewayStandIn
{
	/// <summary>A host connected to the stand-in.</summary>
	public class HostConnection
	{
		public int Number { get; internal set; }
		public string Protocol { get; internal set; }
		public string Remote { get; internal set; }
		/// <summary>The host's last hello, null until it said one.</summary>
		public JsonObject Hello { get; internal set; }
		internal Func<string, Task> Send;
		internal Action Close;
	}

	public class GatewayServer : IDisposable
	{
		public Guid GatewayGuid { get; } = Guid.NewGuid();
		public string Name { get; }
		/// <summary>The status-reporting protocol that the welcome names.</summary>
		public string StatusReportingProtocol { get; } = "JSON/1";
		public int TcpPort { get; private set; }
		public int WssPort { get; private set; }
		/// <summary>Every line the stand-in reports: hosts coming and going and what they say.</summary>
		public event Action<string> Output;

		readonly CancellationTokenSource cts = new CancellationTokenSource();
		readonly List<TcpListener> listeners = new List<TcpListener>();
		readonly List<HostConnection> hosts = new List<HostConnection>();
		X509Certificate2 certificate;
		int lastNumber;

		public GatewayServer(string name = "Gateway stand-in")
		{
			Name = name;
		}

		/// <summary>
		/// Listens on 127.0.0.1; a port of 0 takes a free one, a negative port opens no listener.
		/// </summary>
		public void Start(int tcpPort, int wssPort)
		{
			if (tcpPort >= 0)
			{
				TcpPort = Listen(tcpPort, false);
			}
			if (wssPort >= 0)
			{
				certificate = MakeCertificate();
				WssPort = Listen(wssPort, true);
			}
		}

		public List<HostConnection> Hosts
		{
			get { lock (hosts) { return hosts.ToList(); } }
		}

		public Task Connect(int number, string user, bool control)
		{
			return SendTo(number, new JsonObject { ["type"] = "connect", ["user"] = user, ["address"] = "127.0.0.1", ["control"] = control });
		}

		public Task Disconnect(int number, string user)
		{
			return SendTo(number, new JsonObject { ["type"] = "disconnect", ["user"] = user });
		}

		Task SendTo(int number, JsonObject message)
		{
			var host = Hosts.FirstOrDefault(h => h.Number == number);
			if (host == null)
			{
				throw new ArgumentException("No host " + number);
			}
			return host.Send(message.ToJsonString());
		}

		public void Dispose()
		{
			cts.Cancel();
			foreach (var l in listeners)
			{
				l.Stop();
			}
			foreach (var h in Hosts)
			{
				h.Close();
			}
		}

		static X509Certificate2 MakeCertificate()
		{
			using (var rsa = RSA.Create(2048))
			{
				var request = new CertificateRequest("CN=localhost", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
				var san = new SubjectAlternativeNameBuilder();
				san.AddDnsName("localhost");
				san.AddIpAddress(IPAddress.Loopback);
				request.CertificateExtensions.Add(san.Build());
				using (var cert = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(1)))
				{
					return X509CertificateLoader.LoadPkcs12(cert.Export(X509ContentType.Pfx), null);
				}
			}
		}

		int Listen(int port, bool wss)
		{
			var listener = new TcpListener(IPAddress.Loopback, port);
			listener.Start();
			listeners.Add(listener);
			AcceptLoop(listener, wss);
			return ((IPEndPoint)listener.LocalEndpoint).Port;
		}

		async void AcceptLoop(TcpListener listener, bool wss)
		{
			while (!cts.IsCancellationRequested)
			{
				TcpClient client;
				try
				{
					client = await listener.AcceptTcpClientAsync(cts.Token);
				}
				catch (Exception)
				{
					return;
				}
				Serve(client, wss);
			}
		}

		async void Serve(TcpClient client, bool wss)
		{
			var host = new HostConnection { Protocol = wss ? "WSS" : "TCP", Remote = client.Client.RemoteEndPoint.ToString() };
			try
			{
				using (client)
				{
					Func<Task<string>> receive;
					if (wss)
					{
						var ssl = new SslStream(client.GetStream());
						await ssl.AuthenticateAsServerAsync(certificate);
						var socket = await AcceptWebSocket(ssl);
						var sendLock = new SemaphoreSlim(1, 1);
						host.Send = async text =>
						{
							await sendLock.WaitAsync();
							try { await socket.SendAsync(Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text, true, cts.Token); }
							finally { sendLock.Release(); }
						};
						host.Close = () => socket.Abort();
						receive = () => ReceiveText(socket);
					}
					else
					{
						var stream = client.GetStream();
						var reader = new StreamReader(stream, new UTF8Encoding(false));
						var writer = new StreamWriter(stream, new UTF8Encoding(false)) { NewLine = "\n", AutoFlush = true };
						var sendLock = new SemaphoreSlim(1, 1);
						host.Send = async text =>
						{
							await sendLock.WaitAsync();
							try { await writer.WriteLineAsync(text); }
							finally { sendLock.Release(); }
						};
						host.Close = () => client.Close();
						receive = () => reader.ReadLineAsync(cts.Token).AsTask();
					}
					lock (hosts)
					{
						host.Number = ++lastNumber;
						hosts.Add(host);
					}
					Say(string.Format("host {0} connected over {1} from {2}", host.Number, host.Protocol, host.Remote));
					string text;
					while ((text = await receive()) != null)
					{
						Say(string.Format("host {0} says {1}", host.Number, text));
						var message = JsonNode.Parse(text).AsObject();
						if ((string)message["type"] == "hello")
						{
							host.Hello = message;
							await host.Send(new JsonObject { ["type"] = "welcome", ["gatewayGuid"] = GatewayGuid.ToString(), ["name"] = Name, ["statusReportingProtocol"] = StatusReportingProtocol }.ToJsonString());
						}
					}
				}
			}
			catch (Exception e)
			{
				Say(string.Format("host {0} ({1}): {2}", host.Number, host.Remote, e.Message));
			}
			bool known;
			lock (hosts)
			{
				known = hosts.Remove(host);
			}
			if (known)
			{
				Say(string.Format("host {0} disconnected", host.Number));
			}
		}

		/// <summary>
		/// Reads the HTTP upgrade request and answers it (RFC 6455), then speaks WebSocket.
		/// </summary>
		static async Task<WebSocket> AcceptWebSocket(Stream stream)
		{
			var request = new StringBuilder();
			var one = new byte[1];
			while (!request.ToString().EndsWith("\r\n\r\n"))
			{
				if (await stream.ReadAsync(one, 0, 1) == 0 || request.Length > 16384)
				{
					throw new IOException("Incomplete WebSocket request");
				}
				request.Append((char)one[0]);
			}
			string key = request.ToString().Split("\r\n")
				.Where(l => l.StartsWith("Sec-WebSocket-Key:", StringComparison.OrdinalIgnoreCase))
				.Select(l => l.Substring(l.IndexOf(':') + 1).Trim()).FirstOrDefault();
			if (key == null)
			{
				throw new IOException("Not a WebSocket request");
			}
			string accept = Convert.ToBase64String(SHA1.HashData(Encoding.ASCII.GetBytes(key + "258EAFA5-E914-47DA-95CA-C5AB0DC85B11")));
			var response = "HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Accept: " + accept + "\r\n\r\n";
			await stream.WriteAsync(Encoding.ASCII.GetBytes(response));
			return WebSocket.CreateFromStream(stream, new WebSocketCreationOptions { IsServer = true });
		}

		async Task<string> ReceiveText(WebSocket socket)
		{
			var buffer = new byte[8192];
			var message = new MemoryStream();
			while (true)
			{
				var result = await socket.ReceiveAsync(buffer, cts.Token);
				if (result.MessageType == WebSocketMessageType.Close)
				{
					await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", cts.Token);
					return null;
				}
				message.Write(buffer, 0, result.Count);
				if (result.EndOfMessage)
				{
					return Encoding.UTF8.GetString(message.ToArray());
				}
			}
		}

		void Say(string line)
		{
			Output?.Invoke(line);
		}
	}
}
