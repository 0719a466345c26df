// Stand-in of P2MQRouter, the exchange's router program, which can't be had here. It takes
// "/INI:path" and "/DIR:folder", listens on 127.0.0.1 at the ini's [P2MQRouter] port and accepts
// connections until it is killed; the CGate stand-in's connections only need it to answer.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;

static class Router
{
	static void Main(string[] args)
	{
		string Arg(string name) { return args.Select(a => a.Trim('"')).FirstOrDefault(a => a.StartsWith(name))?.Substring(name.Length); }
		var dir = Arg("/DIR:");
		if (dir != null)
			Directory.SetCurrentDirectory(dir);
		string section = null;
		int port = 0;
		foreach (var line in File.ReadAllLines(Arg("/INI:")).Select(l => l.Trim()))
			if (line.StartsWith("["))
				section = line;
			else if (section == "[P2MQRouter]" && line.StartsWith("port="))
				port = int.Parse(line.Substring(5));
		var listener = new TcpListener(IPAddress.Loopback, port);
		listener.Start();
		var clients = new List<TcpClient>();
		while (true)
			clients.Add(listener.AcceptTcpClient());
	}
}
