using System;
using System.Globalization;
using System.IO;
using System.Text;

namespace DralaVik
{
    /// <summary>Appends timestamped lines to AppPaths.LogFile. Never throws.</summary>
    static class Log
    {
        private static readonly object Gate = new object();

        public static void Write(string message)
        {
            try
            {
                var line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture) + " " + message + Environment.NewLine;
                lock (Gate) File.AppendAllText(AppPaths.LogFile, line, new UTF8Encoding(false));
            }
            catch { }
        }

        public static void Error(string context, Exception ex)
        {
            Write("ERROR " + context + ": " + (ex == null ? "(null)" : ex.ToString()));
        }
    }
}
