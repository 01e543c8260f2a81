/*
 * Starts the service in-process through a subclass that exposes OnStart and OnStop, and sends it a
 * call as a client would. It then checks the log and that stopping frees the name.
 */
using System.Collections;
using System.Threading;
using WipService;
using Xunit;

public class ServiceTests
{
	class StartedService : Service
	{
		public void RunOnStart() {
			OnStart(new string[0]);
		}
		public void RunOnStop() {
			OnStop();
		}
	}

	[Fact]
	public void ServiceLogsACallAndLeavesOnStop() {
		string id = System.Guid.NewGuid().ToString();
		StartedService service = new StartedService();
		service.RunOnStart();
		using (LC flash = new LC()) {
			flash.send("localhost:wipservice", "sayHello", new ArrayList { "hello", id });
			flash.PollChannel();
			// Waits up to 50 × 100 ms, since the service polls on its own thread.
			for (int i = 0; i < 50 && !LoggerTests.ReadLog().Contains("sayHello ( hello " + id + " )"); i++)
				Thread.Sleep(100);
			service.RunOnStop();
			Assert.Contains("Received sayHello ( hello " + id + " )", LoggerTests.ReadLog());
			Assert.True(flash.connectTo("wipservice"));
		}
	}
}
