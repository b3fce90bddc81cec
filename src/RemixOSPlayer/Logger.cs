/*
 * Writes timestamped, flagged lines to System.Diagnostics.Trace, gated by one static TraceSwitch.
 * The static constructor sets the switch to Verbose and turns on AutoFlush. SetPath swaps every
 * listener for a single file listener, and Close flushes, disposes and removes them, so logging
 * after Close writes nowhere until SetPath is called again.
 */
using System;
using System.Diagnostics;

namespace RemixOSPlayer
{
    class Logger
    {
        static TraceSwitch traceSwitch;

        // Note:
        // 0 (TraceLevel.Off): No output
        // 1 (TraceLevel.Error): Only error messages
        // 2 (TraceLevel.Warning): Error and Warning messages
        // 3 (TraceLevel.Info): Informational, Warning, and Error messages
        // 4 (TraceLevel.Verbose): All messages

        private static string ErrorFlag = "[E]";
        private static string DebugFlag = "[D]";
        private static string VerboseFlag = "[V]";

        static Logger()
        {
            traceSwitch = new TraceSwitch("traceSwitch", "Trace Switch Global");
            // At Verbose, Error, Debug and Verbose messages are all written.
            traceSwitch.Level = TraceLevel.Verbose;
            Trace.AutoFlush = true;
        }

        public static void SetPath(string path)
        {
            // Clearing first drops the default listener, so output then goes only to the file at
            // path.
            System.Diagnostics.Trace.Listeners.Clear();
            System.Diagnostics.Trace.Listeners.Add(new TextWriterTraceListener(path));
        }


        public static void Error(string logStr)
        {
            if (traceSwitch.Level >= TraceLevel.Error)
                System.Diagnostics.Trace.WriteLine(System.DateTime.Now + " " + ErrorFlag + " " + logStr);
        }

        public static void Debug(string logStr)
        {
            // Debug output is gated at Warning, so lowering the switch to Warning keeps [E] and
            // [D] lines but drops [V] lines.
            if (traceSwitch.Level >= TraceLevel.Warning)
                System.Diagnostics.Trace.WriteLine(System.DateTime.Now + " " + DebugFlag + " " + logStr);
        }

        public static void Verbose(string logStr)
        {
            if (traceSwitch.Level >= TraceLevel.Info)
                System.Diagnostics.Trace.WriteLine(System.DateTime.Now + " " + VerboseFlag + " " + logStr);
        }

        public static void Close()
        {
            System.Diagnostics.Trace.Flush();
            // Each listener is disposed before the collection is cleared, which releases the file
            // it holds.
            foreach (var listener in System.Diagnostics.Trace.Listeners)
                ((System.Diagnostics.TraceListener)listener).Dispose();
            System.Diagnostics.Trace.Listeners.Clear();
            System.Diagnostics.Trace.Close();
        }
    }
}
