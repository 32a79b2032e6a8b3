using System;
using System.IO;

namespace LomoType
{
    /// <summary>
    /// Appends timestamped lines to lomotype.log beside config.json. Logging never throws: a log
    /// that cannot be written is skipped.
    /// </summary>
    public static class Logger
    {
        private static readonly object _lock = new object();

        internal static string LogPath =>
            Path.Combine(Path.GetDirectoryName(AppConfig.DefaultConfigPath), "lomotype.log");

        public static void Error(string message, Exception ex = null)
        {
            try
            {
                string line = string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} [{1}] {2}{3}{4}",
                    DateTime.Now, LogLevel.Error, message, ex == null ? "" : " | " + ex, Environment.NewLine);
                lock (_lock)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(LogPath));
                    File.AppendAllText(LogPath, line);
                }
            }
            catch
            {
            }
        }
    }
}
