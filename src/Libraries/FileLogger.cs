using System;
using System.IO;

namespace Libraries
{
    /// <summary>
    /// Appends time-stamped lines to Logs/log.txt under the persistent data folder; when that
    /// cannot be written the line goes to stderr.
    /// </summary>
    public static class FileLogger
    {
        private static readonly object Sync = new();

        public static void Log(string message)
        {
            string line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {message}";
            lock (Sync)
            {
                try
                {
                    string folder = Path.Combine(UnityEngine.Application.persistentDataPath, "Logs");
                    Directory.CreateDirectory(folder);
                    File.AppendAllText(Path.Combine(folder, "log.txt"), line + Environment.NewLine);
                }
                catch (Exception)
                {
                    Console.Error.WriteLine(line);
                }
            }
        }
    }
}
