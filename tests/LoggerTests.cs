/*
 * Tests Logger's file output, the verbose switch for debug lines and the debugger window, reading
 * the log file back after each call. Verbose is a shared setting, so tests that change it restore
 * it in finally.
 */
using System;
using System.IO;
using System.Windows.Forms;
using WipService;
using Xunit;

public class LoggerTests
{
	internal static string ReadLog() {
		// Sharing read and write lets the file be read while the logger still has it open;
		// OpenOrCreate makes a missing log read as empty.
		using (FileStream f = new FileStream(AppDomain.CurrentDomain.BaseDirectory + "\\wipservice.log", FileMode.OpenOrCreate, FileAccess.Read, FileShare.ReadWrite))
		using (StreamReader r = new StreamReader(f))
			return r.ReadToEnd();
	}

	[Fact]
	public void LogWritesATimestampedLine() {
		string s = "line " + Guid.NewGuid();
		Logger.log(s);
		string line = Array.Find(ReadLog().Split('\n'), l => l.Contains(s)).TrimEnd('\r');
		// Each line is a timestamp and the text, separated by a tab.
		Assert.Equal(s, line.Split('\t')[1]);
		Assert.InRange(DateTime.Parse(line.Split('\t')[0]), DateTime.Now.AddMinutes(-1), DateTime.Now.AddMinutes(1));
	}

	[Fact]
	public void DebugLinesAreWrittenOnlyWhileVerbose() {
		string quiet = "quiet " + Guid.NewGuid(), loud = "loud " + Guid.NewGuid();
		Logger.log(quiet, true);
		Logger.readlog(quiet, true);
		Assert.DoesNotContain(quiet, ReadLog());
		Logger.setVerbose(true);
		try {
			Logger.log(loud, true);
			Logger.readlog("raw " + loud, true);
			Assert.Contains("\t" + loud, ReadLog());
			Assert.Contains("\traw " + loud, ReadLog());
		} finally {
			Logger.setVerbose(false);
		}
	}

	[Fact]
	public void DebuggerWindowShowsLinesTurnsOnVerboseAndCloses() {
		bool done = false;
		LoggerDone onDone = () => done = true;
		Logger.LoggerDoneEvent += onDone;
		try {
			Logger.startdebugger();
			Logger.startdebugger();
			// Starting a second time doesn't open a second window.
			Assert.Single(Application.OpenForms);
			Form form = Application.OpenForms["Debugger"];

			string s = "shown " + Guid.NewGuid();
			Logger.log(s);
			Logger.readlog("raw " + s, false);
			// The window runs on its own thread, so its controls are read through Invoke.
			string text = (string)form.Invoke(new Func<string>(() => form.Controls["debugtext"].Text));
			Assert.Contains(s, text);
			// A readlog line passed with false doesn't appear in the window.
			Assert.DoesNotContain("raw ", text);

			form.Invoke(new MethodInvoker(((Button)form.Controls["button1"]).PerformClick));
			string debug = "debug " + Guid.NewGuid();
			Logger.log(debug, true);
			Assert.Contains("\t" + debug, ReadLog());

			Logger.stopdebugger();
			Assert.True(done);
			Assert.Empty(Application.OpenForms);
		} finally {
			Logger.LoggerDoneEvent -= onDone;
			Logger.setVerbose(false);
		}
	}
}
