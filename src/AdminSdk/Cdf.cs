using System;

namespace Cdf
{
    /// <summary>
    /// The provider's tracing, written through System.Diagnostics.Trace.
    /// </summary>
    public static class Trace
    {
        /// <summary>Trace entry to, or exit from, a method.</summary>
        public static void TraceEntryExit(string format, params object[] args)
        {
            // The category prefixes each line, as "EntryExit: message"; more placeholders than
            // args throw FormatException.
            System.Diagnostics.Trace.WriteLine(String.Format(format, args), "EntryExit");
        }

        /// <summary>Trace a message.</summary>
        public static void TraceMsg(string format, params object[] args)
        {
            System.Diagnostics.Trace.WriteLine(String.Format(format, args), "Msg");
        }
    }
}
