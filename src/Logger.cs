using System;
using System.ServiceProcess;
using System.Configuration.Install;
using System.IO;
using System.Management;


namespace WipService
{
    public class Logger
    {
        public static event LoggerDone LoggerDoneEvent;

        public Logger()
        {
        }

        public static void setVerbose(bool b)
        {
        }

        public static void log(string s)
        {
            log(s, false);
        }

        public static void log(string s, bool debug)
        {
            // Opens the file anew on every call, creating it beside the program if absent;
            // FileShare.Read lets readers view it meanwhile, but a second concurrent writer fails.
            FileStream fileStream = new FileStream(AppDomain.CurrentDomain.BaseDirectory + "\\wipservice.log", FileMode.Append, FileAccess.Write, FileShare.Read);
            // ASCII turns any non-ASCII character into '?'.
            StreamWriter streamWriter = new StreamWriter((System.IO.Stream)fileStream, System.Text.Encoding.ASCII);
            // The timestamp is local time, formatted by the current culture.
            streamWriter.WriteLine(DateTime.Now + "\t" + s);
            streamWriter.Flush();
            streamWriter.Close();
            fileStream.Close();
        }

        public static void readlog(string s, bool debug)
        {
        }

        public static void startdebugger()
        {
        }

        public static void stopdebugger()
        {
        }
    }
}
