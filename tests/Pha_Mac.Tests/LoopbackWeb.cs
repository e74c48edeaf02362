/*
 * Runs a minimal HTTP/1.1 server on a loopback port chosen by the OS, optionally inside TLS. The
 * constructor starts Serve, which accepts connections in a loop and hands each one to Answer on
 * its own task. Answer reads only the path from the request line, skips the headers, writes the
 * matching entry from Files or a 404, and closes the connection. Files and SlowMs are read by the
 * answering tasks, so set them before the request arrives.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Pha_Mac.Tests
{
    /// <summary>
    /// A loopback web server for the tests: serves Files by path over HTTP, or over HTTPS with a
    /// self-signed certificate for 127.0.0.1; SlowMs delays each 4 KB of an answer.
    /// </summary>
    sealed class LoopbackWeb : IDisposable
    {
        readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        readonly X509Certificate2 cert;
        public readonly Dictionary<string, byte[]> Files = new Dictionary<string, byte[]>();
        public int SlowMs;

        public LoopbackWeb(bool https = false)
        {
            if (https)
            {
                // The certificate is valid from a day before now to a day after, and its IP
                // address entry lets clients match it against 127.0.0.1.
                using var key = RSA.Create(2048);
                var req = new CertificateRequest("CN=127.0.0.1", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                var san = new SubjectAlternativeNameBuilder();
                san.AddIpAddress(IPAddress.Loopback);
                req.CertificateExtensions.Add(san.Build());
                using var c = req.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1));
                // Exported to PFX and loaded back, so cert is a separate object that outlives the
                // disposed c and key.
                cert = X509CertificateLoader.LoadPkcs12(c.Export(X509ContentType.Pfx), null);
            }
            listener.Start();
            _ = Task.Run(Serve);
        }

        public string Url(string path)
        {
            // The port is read from the listener, which has already started in the constructor.
            return (cert != null ? "https" : "http") + "://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port + "/" + path;
        }

        /// <summary>Serves a settings document naming the station; answers its URL.</summary>
        public string Doc(string path, string stationName)
        {
            // stationName is inserted without escaping, so it must not contain quotes or
            // backslashes.
            Files[path] = Encoding.UTF8.GetBytes("{ \"StationName\": \"" + stationName + "\" }");
            return Url(path);
        }

        async Task Serve()
        {
            while (true)
            {
                TcpClient client;
                // Accept throws once Dispose stops the listener, and that ends the loop.
                try { client = await listener.AcceptTcpClientAsync(); } catch { return; }
                _ = Task.Run(() => Answer(client));
            }
        }

        async Task Answer(TcpClient client)
        {
            using (client)
            try
            {
                Stream s = client.GetStream();
                if (cert != null)
                {
                    var ssl = new SslStream(s);
                    await ssl.AuthenticateAsServerAsync(cert);
                    s = ssl;
                }
                var reader = new StreamReader(s, Encoding.ASCII);
                // The request line "GET /a/b HTTP/1.1" gives the path "a/b"; a query string stays
                // part of the path.
                string path = (await reader.ReadLineAsync()).Split(' ')[1].TrimStart('/');
                // Reads up to the blank line that ends the headers; end of stream also stops the
                // loop.
                while (!string.IsNullOrEmpty(await reader.ReadLineAsync())) { }
                byte[] body;
                bool found = Files.TryGetValue(path, out body);
                // A missing path gets a 404 with an empty body and Content-Length 0.
                body ??= new byte[0];
                var head = Encoding.ASCII.GetBytes((found ? "HTTP/1.1 200 OK" : "HTTP/1.1 404 Not Found") +
                    "\r\nContent-Length: " + body.Length + "\r\nConnection: close\r\n\r\n");
                await s.WriteAsync(head);
                // A 10000-byte body goes out as 4096, 4096 and 1808 bytes, each preceded by a
                // SlowMs delay.
                for (int i = 0; i < body.Length; i += 4096)
                {
                    await Task.Delay(SlowMs);
                    await s.WriteAsync(body, i, Math.Min(4096, body.Length - i));
                }
            }
            catch (Exception) { }
        }

        public void Dispose()
        {
            // Stopping the listener ends Serve, but answers already in progress keep running.
            listener.Stop();
            cert?.Dispose();
        }
    }
}
