/*
 * Appends timestamped lines to a log file in the application's base directory and, while a
 * Debugger window is open, echoes them to that window. Debug messages are dropped unless verbose
 * has been set. The window runs on its own background STA thread. When it closes, the shared
 * reference is cleared and LoggerDoneEvent is raised.
 */
using System;
using System.ServiceProcess;
using System.Configuration.Install;
using System.IO;
using System.Management;
using System.Threading;
using System.Windows.Forms;


namespace WipService
{
    public delegate void LoggerDone();

    public class Logger
    {
        /// <summary>
        /// Raised from debuggerClosed after the window reference has been cleared.
        /// </summary>
        public static event LoggerDone LoggerDoneEvent;

        static bool verbose = false;

        // The open Debugger window, null while none is open.
        static Debugger debugger;

        static Logger()
        {
            // Subscribed once in the static constructor, so every Debugger close reaches
            // debuggerClosed.
            Debugger.DebuggerCloseEvent += new DebuggerFunctionHandler(debuggerClosed);
        }

        public Logger()
        {
        }

        public static void setVerbose(bool b)
        {
            verbose = b;
        }

        public static void log(string s)
        {
            log(s, false);
        }

        public static void log(string s, bool debug)
        {
            if (debug && !verbose)
                return;
            readlog(s, debug);
            // The local copy keeps the null check and the call on the same instance even if
            // debuggerClosed clears the field in between.
            Debugger d = debugger;
            if (d != null)
                d.addText(s);
        }

        // Writes to the log file only, not to the window.
        public static void readlog(string s, bool debug)
        {
            if (debug && !verbose)
                return;
            // The file is opened and closed for each message, and FileShare.Read lets other
            // readers view the log meanwhile.
            FileStream fileStream = new FileStream(AppDomain.CurrentDomain.BaseDirectory + "\\wipservice.log", FileMode.Append, FileAccess.Write, FileShare.Read);
            StreamWriter streamWriter = new StreamWriter(fileStream, System.Text.Encoding.ASCII);
            streamWriter.WriteLine(DateTime.Now + "\t" + s);
            streamWriter.Flush();
            streamWriter.Close();
            fileStream.Close();
        }

        // Opens the Debugger window on a thread of its own, with its own message loop.
        public static void startdebugger()
        {
            if (debugger != null)
                return;
            ManualResetEvent shown = new ManualResetEvent(false);
            Thread thread = new Thread(delegate()
            {
                Debugger d = new Debugger();
                d.Show();
                // The field is set before shown is signalled, so startdebugger returns with
                // debugger non-null.
                debugger = d;
                shown.Set();
                // Application.Run blocks this thread until the form closes.
                Application.Run(d);
            });
            thread.IsBackground = true;
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            shown.WaitOne();
        }

        public static void stopdebugger()
        {
            Debugger d = debugger;
            if (d != null)
                d.Invoke(new MethodInvoker(d.Close));
        }

        static void debuggerClosed()
        {
            debugger = null;
            if (LoggerDoneEvent != null)
                LoggerDoneEvent();
        }
    }
}
