/*
 * A process-wide singleton that appends timestamped lines to one text file per local day, in a Log
 * folder beside the executable unless SetLogPath changes it. One lock guards both the creation of
 * the instance and each write. Any failure goes to the console rather than being thrown to the
 * caller.
 */
using System;
using System.IO;

namespace Telsavex.Core.Utils
{
    public class LogManager
    {
        private static readonly object lockObject = new object();
        private static LogManager _instance;


        public static LogManager Instance
        {
            get
            {
                // The lock ensures that only one instance is created when threads race on first
                // access.
                lock (lockObject)
                {
                    if (_instance == null)
                        _instance = new LogManager();
                    return _instance;
                }
            }
        }

        private string logPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Log");

        private LogManager()
        {
        }

        public void Log(string message)
        {
            try
            {
                // The date is read on every call, so entries written after midnight go to the next
                // day's file.
                var fileName = DateTime.Today.ToString("yyyy-MM-dd");
                var logFile = Path.Combine(logPath, fileName) + ".txt";

                var dir = Path.GetDirectoryName(logFile);
                // The folder is created on demand, so SetLogPath may point to a folder that does
                // not exist yet.
                if (!Directory.Exists(dir))
                    Directory.CreateDirectory(dir);

                // One writer at a time, so a second thread does not find the file in use.
                lock (lockObject)
                using (var sw = new StreamWriter(logFile, true))
                {
                    sw.WriteLine($"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] {message}");
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Log Error: " + ex.Message);
            }
        }


        public void SetLogPath(string path)
        {
            // Takes effect on the next Log call. The path is not checked, and a null path makes
            // every later Log call fail to the console.
            logPath = path;
        }
    }
}
