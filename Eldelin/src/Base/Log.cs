using System;

namespace Base
{
    /// <summary>
    /// Writes one line per call on standard error, with its level. A call with no args writes its
    /// text as it is, so a text may hold braces.
    /// </summary>
    public static class Log
    {
        public static void WriteTrace(string format, params object[] args)
        {
            _Write("TRACE", format, args);
        }

        public static void WriteDebug(string format, params object[] args)
        {
            _Write("DEBUG", format, args);
        }

        public static void WriteInfo(string format, params object[] args)
        {
            _Write("INFO", format, args);
        }

        public static void WriteWarning(string format, params object[] args)
        {
            _Write("WARNING", format, args);
        }

        public static void WriteError(string format, params object[] args)
        {
            _Write("ERROR", format, args);
        }

        public static void WriteException(string text, Exception e)
        {
            _Write("ERROR", text + " " + e, null);
        }

        static void _Write(string level, string format, object[] args)
        {
            var text = (args == null || args.Length == 0) ? format : string.Format(format, args);
            Console.Error.WriteLine("[" + level + "] " + text);
        }
    }
}
