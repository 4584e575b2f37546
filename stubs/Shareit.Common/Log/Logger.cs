// Stand-in for the maker's Shareit.Common logging library, which can't be had. It keeps only the
// members the updater calls; each call writes one line (time, severity, calling method, text)
// through System.Diagnostics.Trace, so the listeners in App.config decide where it lands.
using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;

namespace Shareit.Common.Log
{
    public enum LOGSEVERITY
    {
        DEBUG,
        INFO,
        WARN,
        ERROR,
        Warning = WARN,
        Error = ERROR
    }

    public static class Logger
    {
        public static void Log(string message, LOGSEVERITY severity = LOGSEVERITY.INFO, [CallerMemberName] string caller = "")
        {
            Trace.WriteLine(string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} {1} {2}: {3}", DateTime.Now, severity, caller, message));
        }

        public static void LogMethodEntry(LOGSEVERITY severity = LOGSEVERITY.DEBUG, [CallerMemberName] string caller = "")
        {
            Log("enter", severity, caller);
        }

        public static void LogMethodExit(LOGSEVERITY severity = LOGSEVERITY.DEBUG, [CallerMemberName] string caller = "")
        {
            Log("exit", severity, caller);
        }

        public static void LogMethodException(string message, LOGSEVERITY severity, [CallerMemberName] string caller = "")
        {
            Log("exception: " + message, severity, caller);
        }
    }
}
