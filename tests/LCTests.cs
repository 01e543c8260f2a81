/*
 * Tests LC end to end over the shared block: registering names, delivering a call and its status,
 * and what happens when a call goes unread. LC's events are static, so each test adds its own
 * handlers and removes them in finally, and tests run one at a time.
 */
using System.Collections;
using WipService;
using Xunit;

public class LCTests
{
	ArrayList events = new ArrayList();

	void OnFunction(string function, ArrayList parameters) {
		events.Add(function + "(" + string.Join(",", parameters.ToArray()) + ")");
	}

	void OnStatus(string status, string connection, string function, ArrayList parameters) {
		events.Add(status + " " + connection + " " + function);
	}

	void Listen(bool on) {
		if (on) {
			LC.LCFunctionEvent += OnFunction;
			LC.LCStatusEvent += OnStatus;
		} else {
			LC.LCFunctionEvent -= OnFunction;
			LC.LCStatusEvent -= OnStatus;
		}
	}

	// the shared table of listeners, up to its end mark
	static string Listeners() {
		MemoryMappedFile mmf = MemoryMappedFile.OpenFile("MacromediaFMOmega", false);
		MemoryMappedFileView view = mmf.CreateView(0, 0);
		byte[] b = new byte[view.Size];
		view.ReadBytes(b);
		view.Close();
		mmf.Close();
		// Decodes from byte 40976 to the end of the block, then cuts at the first double NUL.
		string s = System.Text.Encoding.ASCII.GetString(b, 40976, b.Length - 40976);
		return s.Substring(0, s.IndexOf("\0\0"));
	}

	[Fact]
	public void ConnectRegistersTheFullNameOnce() {
		using (LC a = new LC())
		using (LC b = new LC()) {
			Assert.True(a.connectTo("Alpha"));
			// Names are lowercased and prefixed with localhost:, so this is the same name as Alpha
			// and stays refused until a disconnects.
			Assert.False(b.connectTo("localhost:alpha"));
			Assert.True(a.disconnect());
			Assert.True(b.connectTo("localhost:alpha"));
		}
	}

	[Fact]
	public void CallIsDeliveredThenStatusReturns() {
		Listen(true);
		try {
			using (LC a = new LC())
			using (LC b = new LC()) {
				a.connectTo("sender");
				b.connectTo("receiver");
				a.send("localhost:receiver", "sayHello", new ArrayList { "hello", 2.0 });
				a.PollChannel();
				// Polling the sender before the receiver raises nothing; the status comes back
				// only on the sender's poll after the receiver has read the call.
				Assert.Empty(events);
				b.PollChannel();
				Assert.Equal(new object[] { "sayHello(hello,2)" }, events.ToArray());
				a.PollChannel();
				Assert.Equal("status localhost:receiver sayHello", events[1]);
			}
		} finally {
			Listen(false);
		}
	}

	[Fact]
	public void CallToNobodyRaisesError() {
		Listen(true);
		try {
			using (LC a = new LC()) {
				a.send("localhost:nobody", "sayHello", new ArrayList());
				a.PollChannel();
				Assert.Equal(new object[] { "error localhost:nobody sayHello" }, events.ToArray());
			}
		} finally {
			Listen(false);
		}
	}

	[Fact]
	public void UnreadCallRaisesErrorAndDropsItsListener() {
		Listen(true);
		try {
			using (LC a = new LC())
			using (LC b = new LC())
			using (LC c = new LC())
			using (LC d = new LC()) {
				b.connectTo("sleeper");
				d.connectTo("bystander");
				a.send("localhost:sleeper", "sayHello", new ArrayList());
				// While nobody reads the call, 21 polls by the sender pass without an event, and
				// the 22nd raises error.
				for (int i = 0; i < 21; i++)
					a.PollChannel();
				Assert.Empty(events);
				a.PollChannel();
				Assert.Equal(new object[] { "error localhost:sleeper sayHello" }, events.ToArray());
				// The name is free again, and the other listener is still in the table.
				Assert.True(c.connectTo("sleeper"));
				Assert.Contains("localhost:bystander\0::3\0::1\0", Listeners());
			}
		} finally {
			Listen(false);
		}
	}
}
