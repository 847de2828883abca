/*
 * Singleton logger that writes to a file and the console. The static constructor builds the one
 * instance, which picks a file named for the current hour under a Logs folder of the current
 * directory. Each level method checks its bit in LogLevel, then appends a timestamped line to that
 * file and echoes it to the console.
 */
using System;
using System.IO;

namespace TorvoRix
{
    public sealed class Logger
    {
        static readonly Logger _instance;
        public static Logger Instance => _instance;
        /// <summary>
        /// Set once in Create, so every entry of the process goes to the file named for the hour
        /// the logger was built.
        /// </summary>
        private string LogFile;

        static Logger()
        {
            _instance = new Logger();
        }

        /// <summary>
        /// Bit mask: 1 Debug, 2 Info, 4 Warn, 8 Error. 15 turns on all four; SetLogLevel(12) would
        /// keep only Warn and Error.
        /// </summary>
        private int LogLevel = 15;

        private Logger()
        {
            this.Create();
        }

        private bool Create()
        {
            string CurrentPath = Environment.CurrentDirectory + @"\Logs";
            // File name = date
            LogFile = CurrentPath + @"\" + DateTime.Now.ToString("yyyyMMdd-HH") + ".log";

            DirectoryInfo Directory = new DirectoryInfo(CurrentPath);
            // Hidden is applied only when the folder is created here; an existing folder keeps its
            // attributes.
            if (!Directory.Exists)
            {
                Directory.Create();
                // Hidden Attribute
                if ((Directory.Attributes & FileAttributes.Hidden) != FileAttributes.Hidden)
                {
                    Directory.Attributes |= FileAttributes.Hidden;
                }
            }

            return true;
        }

        public void SetLogLevel(int level)
        {
            this.LogLevel = level;
        }

        public void Debug(string log)
        {
            if ((LogLevel & 1) == 1)
                this.Log("[Debug] " + log);
        }

        public void Info(string log)
        {
            if ((LogLevel & 2) == 2)
                this.Log("[Info] " + log);
        }

        public void Warn(string log)
        {
            if ((LogLevel & 4) == 4)
                this.Log("[Warn] " + log);
        }

        public void Error(string log)
        {
            if ((LogLevel & 8) == 8)
                this.Log("[Error] " + log);
        }

        private void Log(string log)
        {
            try
            {
                // Opens in append mode for each message and disposes after it. Any exception is
                // swallowed below, so if the write fails the line is not echoed to the console
                // either.
                using (StreamWriter sw = new StreamWriter(this.LogFile, true))
                {
                    string msg = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss ") + log;
                    sw.WriteLine(msg);
                    Console.WriteLine(msg);
                }
            }
            catch (Exception)
            {
            }
        }
    }
}
