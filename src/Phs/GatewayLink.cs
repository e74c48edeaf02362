/*
 * OpenAsync picks the link type from the protocol string, connects it, and returns only a
 * connected link, disposing it if connecting throws. Writes from any number of callers go through
 * SendAsync, whose sendLock keeps each line or WebSocket message whole, while ReceiveAsync takes
 * no lock. After the WSS handshake, Certificate and CertificateErrors describe what the gateway
 * presented, and the TCP link never sets them. CloseAsync or Dispose ends the link.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Proxy.Mono.Utility.PrxCom;

namespace Phs
{
	/// <summary>
	/// One connection to a gateway server carrying JSON objects: TCP (one object a line) or WSS
	/// (a WebSocket over TLS, one object a text message). The certificate the gateway presents
	/// is accepted here and kept with its errors, so that the caller decides about it.
	/// </summary>
	public abstract class GatewayLink : IDisposable
	{
		protected readonly SemaphoreSlim sendLock = new SemaphoreSlim(1, 1);

		public ProxyCertificate Certificate { get; protected set; }
		public SslPolicyErrors CertificateErrors { get; protected set; }

		public static async Task<GatewayLink> OpenAsync(string protocol, string host, IPAddress address, int port, CancellationToken ct)
		{
			// Only "TCP", in any letter case, gives a TCP link, and every other value, null
			// included, gives WSS.
			GatewayLink link = string.Equals(protocol, "TCP", StringComparison.OrdinalIgnoreCase) ? new TcpGatewayLink() : new WssGatewayLink();
			try
			{
				await link.ConnectAsync(host, address, port, ct);
			}
			catch
			{
				// The link is disposed before rethrowing so a half-open socket is not left behind,
				// and the bare throw keeps the original stack.
				link.Dispose();
				throw;
			}
			return link;
		}

		protected abstract Task ConnectAsync(string host, IPAddress address, int port, CancellationToken ct);

		protected abstract Task WriteAsync(string text, CancellationToken ct);

		/// <summary>
		/// The next object, or null when the gateway closed the connection.
		/// </summary>
		public abstract Task<JsonObject> ReceiveAsync(CancellationToken ct);

		public async Task SendAsync(JsonObject message, CancellationToken ct)
		{
			// If ct is canceled while waiting, the wait throws and nothing is written.
			await sendLock.WaitAsync(ct);
			try
			{
				await WriteAsync(message.ToJsonString(), ct);
			}
			finally
			{
				sendLock.Release();
			}
		}

		/// <summary>
		/// Ends the connection politely (a WebSocket close handshake), then disposes it.
		/// </summary>
		public virtual Task CloseAsync()
		{
			Dispose();
			return Task.CompletedTask;
		}

		public abstract void Dispose();
	}

	class TcpGatewayLink : GatewayLink
	{
		TcpClient client;
		StreamReader reader;
		StreamWriter writer;

		protected override async Task ConnectAsync(string host, IPAddress address, int port, CancellationToken ct)
		{
			// The socket takes its address family from address, so IPv4 and IPv6 addresses both
			// work.
			client = new TcpClient(address.AddressFamily);
			await client.ConnectAsync(address, port, ct);
			var stream = client.GetStream();
			// No byte-order mark is sent, lines end with a bare "\n", and AutoFlush puts each
			// object on the wire as soon as its line is written.
			reader = new StreamReader(stream, new UTF8Encoding(false));
			writer = new StreamWriter(stream, new UTF8Encoding(false)) { NewLine = "\n", AutoFlush = true };
		}

		protected override Task WriteAsync(string text, CancellationToken ct)
		{
			return writer.WriteLineAsync(text.AsMemory(), ct);
		}

		public override async Task<JsonObject> ReceiveAsync(CancellationToken ct)
		{
			string line;
			do
			{
				line = await reader.ReadLineAsync(ct);
			} while (line != null && line.Trim().Length == 0);
			return line == null ? null : JsonNode.Parse(line).AsObject();
		}

		public override void Dispose()
		{
			// Disposing the client also closes the stream under the reader and writer.
			client?.Dispose();
		}
	}

	class WssGatewayLink : GatewayLink
	{
		readonly ClientWebSocket socket = new ClientWebSocket();

		protected override async Task ConnectAsync(string host, IPAddress address, int port, CancellationToken ct)
		{
			// A null proxy makes the socket connect directly, ignoring any system proxy.
			socket.Options.Proxy = null;
			socket.Options.RemoteCertificateValidationCallback = (sender, cert, chain, errors) =>
			{
				// Returning true for every certificate means the handshake never fails on it, and
				// the subject, thumbprint and policy errors are kept for the caller to judge.
				// Certificate stays null if the gateway sent none.
				Certificate = cert == null ? null : new ProxyCertificate { Name = cert.Subject, Thumbprint = cert.GetCertHashString() };
				CertificateErrors = errors;
				return true;
			};
			await socket.ConnectAsync(new UriBuilder("wss", host, port, "/").Uri, ct);
		}

		protected override Task WriteAsync(string text, CancellationToken ct)
		{
			// Each object goes out as a single, complete text message.
			return socket.SendAsync(Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text, true, ct);
		}

		public override async Task<JsonObject> ReceiveAsync(CancellationToken ct)
		{
			var buffer = new byte[8192];
			var message = new MemoryStream();
			while (true)
			{
				// Fragments of up to 8192 bytes are gathered until EndOfMessage. A Close frame
				// returns null and drops any partial message.
				var result = await socket.ReceiveAsync(buffer, ct);
				if (result.MessageType == WebSocketMessageType.Close)
				{
					return null;
				}
				message.Write(buffer, 0, result.Count);
				if (result.EndOfMessage)
				{
					return JsonNode.Parse(message.ToArray()).AsObject();
				}
			}
		}

		public override async Task CloseAsync()
		{
			try
			{
				using (var cts = new CancellationTokenSource(TimeSpan.FromSeconds(2)))
				{
					// The close handshake gets at most two seconds. A timeout or any other failure
					// is ignored, and the socket is disposed regardless.
					await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "", cts.Token);
				}
			}
			catch (Exception)
			{
				// The connection is gone either way.
			}
			Dispose();
		}

		public override void Dispose()
		{
			socket.Dispose();
		}
	}
}
