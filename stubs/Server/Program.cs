// A small working replacement of the Jalvotec chat backend for local runs and tests: the command line entry.
namespace Jalvotec.Server;

public static class Program
{
	const string Usage = "usage: dotnet run --project stubs/Server -- [--data FILE.json] [--urls http://127.0.0.1:PORT]\n" +
		"  --data  the JSON data file (default: sample-data.json next to the program)\n" +
		"  --urls  loopback address to listen on (default: http://127.0.0.1:5080; port 0 picks a free one)";

	public static int Main(string[] args)
	{
		string data = null, url = "http://127.0.0.1:5080";
		for (int i = 0; i < args.Length; i++)
		{
			string a = args[i], v = i + 1 < args.Length ? args[i + 1] : null;
			if (a == "--help" || a == "-h") { Console.WriteLine(Usage); return 0; }
			if ((a == "--data" || a == "--urls") && v == null) { Console.Error.WriteLine(Usage); return 2; }
			if (a == "--data") { data = v; i++; }
			else if (a == "--urls") { url = v.Split(';')[0]; i++; }
			else { Console.Error.WriteLine("unknown argument: " + a + "\n" + Usage); return 2; }
		}
		data ??= Path.Combine(AppContext.BaseDirectory, "sample-data.json");
		if (!File.Exists(data)) { Console.Error.WriteLine("data file not found: " + data); return 2; }

		using var server = JalvotecServer.Start(File.ReadAllText(data), url, console: true);
		Console.WriteLine($"Jalvotec server listening on {server.BaseUrl} (WebSocket {server.WebSocketUrl}), data {data}");
		Console.WriteLine("Press Ctrl+C to stop.");
		server.Stopping.WaitHandle.WaitOne(); // the host stops itself on Ctrl+C and SIGTERM
		return 0;
	}
}
