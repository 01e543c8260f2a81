// Stand-in for a Flash movie (Flash Player can't run here): plays the movie's end of the
// LocalConnection through the project's own LC.
// Usage: FlashStandIn.exe <own name> <target connection> <function> [arguments...]
// It registers its own name, sends one call to the target, prints each call it receives,
// polls until the status ("status" or "error") comes back, prints it and disconnects.
using System;
using System.Collections;
using System.Threading;
using WipService;

class FlashStandIn
{
	static string status;

	static int Main(string[] args) {
		LC.LCFunctionEvent += delegate(string function, ArrayList parameters) {
			Console.WriteLine("received "+function+" "+string.Join(" ", parameters.ToArray()));
		};
		LC.LCStatusEvent += delegate(string s, string connection, string function, ArrayList parameters) {
			status = s;
		};
		LC lc = new LC();
		lc.connectTo(args[0]);
		ArrayList al = new ArrayList();
		for (int i=3;i<args.Length;i++) {
			al.Add(args[i]);
		}
		lc.send(args[1], args[2], al);
		while (status == null) {
			lc.PollChannel();
			Thread.Sleep(100);
		}
		Console.WriteLine(status);
		lc.Dispose();
		return status == "status" ? 0 : 1;
	}
}
