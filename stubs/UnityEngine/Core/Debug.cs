// Stand-in for the Unity engine: UnityEngine.Debug (log lines to standard output).
using System;

namespace UnityEngine
{
    public static class Debug
    {
        private static readonly object s_Lock = new object();

        /// <summary>
        /// One stdout line here; Unity also records log type and stack trace.
        /// </summary>
        private static void Write(string line)
        {
            lock (s_Lock)
                Console.Out.WriteLine(line);
        }

        public static void Log(object message) => Write(message?.ToString() ?? "Null");

        public static void LogWarning(object message) => Write("Warning: " + (message?.ToString() ?? "Null"));

        public static void LogError(object message) => Write("Error: " + (message?.ToString() ?? "Null"));

        public static void LogException(Exception exception)
        {
            string text = exception == null ? "Null" : exception.ToString().Replace("\r", "").Replace("\n", " | ");
            Write("Error: " + text);
        }
    }
}
