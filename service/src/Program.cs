/*
 * Reads the first argument as a command, defaulting to help: version prints the module version,
 * start with three paths runs a Service, help or a short start prints usage, and any other command
 * prints nothing.
 */
using System;
using System.Net.Sockets;
using splg;

public class Program
{
	private static void Main(string[] args)
	{
		string cmd = args.Length == 0 ? "help" : args[0];
		if (cmd == "version")
		{
			Console.Out.WriteLine(splg.Version.Get());
		}
		else if (cmd == "start" && args.Length >= 4)
		{
			Service service = new Service(args[1], args[2], args[3]);
			// Host, port and backlog are applied only when all three are given, so five or six
			// arguments leave the service defaults in place.
			if (args.Length >= 7)
			{
				service.SetHostname(args[4]);
				service.SetPort(int.Parse(args[5]));
				service.SetBacklog(int.Parse(args[6]));
			}
			service.Run();
		}
		else if (cmd == "help" || cmd == "start")
		{
			Console.Out.WriteLine("service <cmd> [<arg> ...]");
			Console.Out.WriteLine("  version");
			Console.Out.WriteLine("    - Displays the version of the module");
			Console.Out.WriteLine(
				"  start <licfile> <defdir> <sldir> "
				+ "[<hostname> <port> <backlog>]");
			Console.Out.WriteLine("    - Starts the REST interface of the grouper");
		}
	}
}
