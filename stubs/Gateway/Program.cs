// Stands in for a gateway server's console: `--tcp PORT`, `--wss PORT` (loopback only), then
// the commands hosts, connect N USER [view], disconnect N USER, quit.
using System;
using System.Linq;

namespace GatewayStandIn
{
	/// <summary>
	/// Reads --tcp and --wss port pairs, starts a GatewayServer and echoes its Output. It then runs
	/// console commands until quit or end of input, and a failing command prints its base
	/// exception's message.
	/// </summary>
	static class Program
	{
		static int Main(string[] args)
		{
			int tcp = -1, wss = -1;
			for (int i = 0; i + 1 < args.Length; i += 2)
			{
				if (args[i] == "--tcp") tcp = int.Parse(args[i + 1]);
				else if (args[i] == "--wss") wss = int.Parse(args[i + 1]);
			}
			if (tcp < 0 && wss < 0)
			{
				Console.WriteLine("usage: Gateway [--tcp PORT] [--wss PORT]");
				return 1;
			}
			using (var server = new GatewayServer())
			{
				server.Output += line => Console.WriteLine(line);
				server.Start(tcp, wss);
				Console.WriteLine("Gateway stand-in '{0}' {1}", server.Name, server.GatewayGuid);
				if (tcp >= 0) Console.WriteLine("TCP on 127.0.0.1:{0}", server.TcpPort);
				if (wss >= 0) Console.WriteLine("WSS on 127.0.0.1:{0} (self-signed certificate)", server.WssPort);
				Console.WriteLine("commands: hosts | connect N USER [view] | disconnect N USER | quit");
				string line;
				while ((line = Console.ReadLine()) != null)
				{
					var w = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
					try
					{
						if (w.Length == 0) continue;
						if (w[0] == "quit") break;
						if (w[0] == "hosts")
						{
							foreach (var h in server.Hosts)
							{
								Console.WriteLine("{0}: {1} {2} {3}", h.Number, h.Protocol, h.Remote, h.Hello != null ? h.Hello.ToJsonString() : "(no hello yet)");
							}
						}
						else if (w[0] == "connect" && w.Length >= 3)
							server.Connect(int.Parse(w[1]), w[2], !(w.Length > 3 && w[3] == "view")).Wait();
						else if (w[0] == "disconnect" && w.Length == 3)
							server.Disconnect(int.Parse(w[1]), w[2]).Wait();
						else
							Console.WriteLine("unknown command: " + line);
					}
					catch (Exception e)
					{
						Console.WriteLine("error: " + e.GetBaseException().Message);
					}
				}
			}
			return 0;
		}
	}
}
