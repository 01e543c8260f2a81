/*
 * Runs as a Windows service that registers its name on the LocalConnection channel in OnStart and
 * polls that channel from a background thread until OnStop. LC raises received calls and statuses
 * through static events, which the service writes to the log. OnStop stops the poller before it
 * disposes the connection.
 */
using System;
using System.Collections;
using System.ServiceProcess;
using System.Threading;
namespace WipService
{
	/// <summary>
	/// The WipService service: listens on the LocalConnection localhost:wipservice and logs the calls it receives
	/// </summary>
	public class Service : ServiceBase
	{
		LC lc;
		Thread poller;
		/// <summary>
		/// Volatile so that the poller thread sees OnStop clearing it.
		/// </summary>
		volatile bool polling;

		public Service() {
			ServiceName = "WipService";
		}

		public static void Main() {
			ServiceBase.Run(new Service());
		}

		protected override void OnStart(string[] args) {
			Logger.startdebugger();
			LC.LCFunctionEvent += new LCFunctionHandler(FunctionReceived);
			LC.LCStatusEvent += new LCStatusHandler(StatusReceived);
			lc = new LC();
			lc.connectTo(ServiceName);
			polling = true;
			poller = new Thread(new ThreadStart(Poll));
			poller.Start();
		}

		/// <summary>
		/// Polls the channel, one poll at a time, about every 100 ms
		/// </summary>
		void Poll() {
			while (polling) {
				lc.PollChannel();
				Thread.Sleep(100);
			}
		}

		protected override void OnStop() {
			polling = false;
			// Joining before Dispose means no PollChannel runs on a disposed connection; the loop
			// checks the flag only after its sleep, so stopping can take one poll plus 100 ms.
			poller.Join();
			lc.Dispose();
			// A new delegate for the same method and target compares equal, so this removes the
			// handler added in OnStart.
			LC.LCFunctionEvent -= new LCFunctionHandler(FunctionReceived);
			LC.LCStatusEvent -= new LCStatusHandler(StatusReceived);
			Logger.stopdebugger();
		}

		void FunctionReceived(string function, ArrayList parameters) {
			string s = "Received "+function+" (";
			foreach (object o in parameters) {
				s += " "+o;
			}
			Logger.log(s+" )");
		}

		void StatusReceived(string status, string connection, string function, ArrayList parameters) {
			Logger.log("Status "+status+" : "+connection+" "+function);
		}
	}
}
