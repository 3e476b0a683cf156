using System;
using System.IO;

namespace Bridedex.obroMex.Common
{
    /// <summary>
    /// Writes timestamped lines to a daily log file under logs/ beside the program.
    /// </summary>
    public static class CMMLog
    {
        private static readonly object locker = new object();

        public static void Info(string message)
        {
            Write("INFO", message, null);
        }

        public static void Debug(string message)
        {
            Write("DEBUG", message, null);
        }

        public static void Error(string message, Exception ex = null)
        {
            Write("ERROR", message, ex);
        }

        private static void Write(string level, string message, Exception ex)
        {
            string folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "logs");
            string line = string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} [{1}] {2}{3}{4}", DateTime.Now, level, message, ex == null ? "" : Environment.NewLine, ex);
            lock (locker)
            {
                Directory.CreateDirectory(folder);
                File.AppendAllText(Path.Combine(folder, DateTime.Now.ToString("yyyyMMdd") + ".log"), line + Environment.NewLine);
            }
        }
    }

    /// <summary>
    /// A logger object a component may hold; it has no members, the program logs through CMMLog.
    /// </summary>
    public class Logger
    {
    }
}
