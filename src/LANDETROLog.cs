/*
 * Passes format strings and their arguments to Trace at information, warning or error level, so
 * what appears depends on the listeners and filters that the host registers.
 */
using System.Diagnostics;

namespace CheckAdmin
{
    public static class LANDETROLog
    {
        public static void LogInfo(string _format, params object[] _args)
        {
            Trace.TraceInformation(_format, _args);
        }
        public static void LogWarning(string _format, params object[] _args)
        {
            Trace.TraceWarning(_format, _args);
        }
        public static void LogError(string _format, params object[] _args)
        {
            Trace.TraceError(_format, _args);
        }
    }
}
