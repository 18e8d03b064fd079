/*
 * Buffers log lines in memory and lets a background thread append them to a per-process log file.
 * Each write drops messages whose level compares greater than the configured one, appends a
 * timestamped line under the lock on localBuffer, then signals evtWrite. The flush thread waits on
 * that event, takes and empties the whole buffer under the same lock, and writes it outside the
 * lock. The single instance reads its level and directory from UserSettings when constructed; Stop
 * ends the loop after one more flush.
 */
using System;
using System.Text;
using System.IO;
using System.Threading;
using System.Diagnostics;

namespace MediaController.Utils
{
    /// <summary>
    /// Represents file based loger
    /// </summary>
    public sealed class FileLogger : ILog
    {
        const int InitialBufferSize = 2048;

        static readonly FileLogger instance = new FileLogger();
        LogLevel currentLevel;
        string fileName;

        StringBuilder localBuffer;
        AutoResetEvent evtWrite;
        Thread thread;
        /// <summary>
        /// Singleton
        /// </summary>
        public static FileLogger Instance
        {
            get { return instance; }
        }

        public string LogFile
        {
            get { return fileName; }
        }
        bool run = true;

        private FileLogger()
        {
            // Parsing ignores case; a setting that names no LogLevel throws, and the static
            // instance then cannot be created.
            currentLevel = (LogLevel)Enum.Parse(typeof(LogLevel), UserSettings.Instance.LogLevel, true);
            // The date is fixed at construction, so one process keeps writing to the same file
            // across midnight.
            fileName = Path.Combine(UserSettings.Instance.UserApplicationDirectory,
                string.Format("MediaControllerLog_{0:yyyyMMdd}_{1}.txt", DateTime.Now.Date, Process.GetCurrentProcess().Id));
            localBuffer = new StringBuilder(InitialBufferSize);

            evtWrite = new AutoResetEvent(false);

            thread = new Thread(new ParameterizedThreadStart(ThreadFlushProc));
            thread.IsBackground = true;
            thread.Start();
        }

        public LogLevel Level
        {
            get { return currentLevel; }
        }

        public void Stop()
        {
            run = false;
            evtWrite.Set();
        }

        private void ThreadFlushProc(object state)
        {
            while (run)
            {
                // Several Set calls before the thread wakes collapse into one wake, which is
                // enough because the whole buffer is taken at once.
                evtWrite.WaitOne();

                string str = string.Empty;
                lock (localBuffer)
                {
                    str = localBuffer.ToString();
                    localBuffer.Length = 0;
                }

                // Opening in append mode creates the file if needed and keeps earlier batches.
                using (StreamWriter fs = new StreamWriter(fileName, true))
                {
                    if (str.Length > 0)
                        fs.Write(str);
                }
            }
        }

        private void WriteLog(LogLevel level, string message)
        {
            if (level > currentLevel)
                return;
            lock (localBuffer)
            {
                localBuffer.AppendFormat("{0:yyyy-MM-dd HH:mm:ss.fff} ", DateTime.Now);
                localBuffer.AppendFormat("{0} ", level);
                localBuffer.AppendFormat("{0}", message);
                localBuffer.AppendFormat("\n");
            }
            evtWrite.Set();
        }

        #region ILog Members
        public void Log(LogLevel level, string message)
        {
            WriteLog(level, message);
        }

        public void Log(LogLevel level, string format, params object[] args)
        {
            WriteLog(level, string.Format(format, args));
        }

        public void Log(LogLevel level, Exception e)
        {
            WriteLog(level, e.ToString());
        }

        public void Log(LogLevel level, string message, Exception e)
        {
            WriteLog(level, string.Format("{0} {1}",message, e.ToString()));
        }

        #endregion
    }
}
