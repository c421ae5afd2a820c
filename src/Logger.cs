using System;
using System.IO;
using System.Runtime.CompilerServices;

namespace IBuEngHost
{
    /// <summary>
    /// The host's log. Every line carries its time, level and text and is flushed at once. Calls
    /// come from WCF threads, the timer thread and the UI thread, so all writes share one lock, and
    /// a write that fails is dropped rather than thrown into the caller.
    /// </summary>
    internal static class Logger
    {
        public enum OLBULogLevel
        {
            TRACE,
            INFO
        }

        public delegate void LogExceptionHandler(string msg, Exception ex);

        /// <summary>
        /// Raised by every WriteToLog(msg, Exception) once the line is written.
        /// </summary>
        public static event LogExceptionHandler LogException;

        private const string kLogFileName = "IBuEngHost.log";

        private static object s_lock = new object();
        private static StreamWriter s_writer = null;
        private static bool s_localUser = false;

        public static void WriteToLog(string msg)
        {
            Write(OLBULogLevel.INFO, msg);
        }

        public static void WriteToLog(string msg, OLBULogLevel level)
        {
            Write(level, msg);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void WriteToLog(string msg, Exception ex)
        {
            Write(OLBULogLevel.INFO, msg + " " + ex);
            RaiseLogException(msg, ex);
        }

        /// <summary>
        /// A frame of its own, so that a handler finds the logger's two frames (this one and
        /// WriteToLog) between itself and the method that logged, as Program.OnLogException
        /// expects; neither is inlined.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void RaiseLogException(string msg, Exception ex)
        {
            LogExceptionHandler handler = LogException;
            if (handler != null)
            {
                handler(msg, ex);
            }
        }

        public static void WriteToLog(string format, object arg0, OLBULogLevel level)
        {
            WriteToLog(format, level, arg0);
        }

        public static void WriteToLog(string format, object arg0, object arg1, OLBULogLevel level)
        {
            WriteToLog(format, level, arg0, arg1);
        }

        public static void WriteToLog(string format, object arg0, object arg1, object arg2, OLBULogLevel level)
        {
            WriteToLog(format, level, arg0, arg1, arg2);
        }

        public static void WriteToLog(string format, OLBULogLevel level, params object[] args)
        {
            try
            {
                Write(level, String.Format(format, args));
            }
            catch (Exception)
            {
                // a bad format is dropped like any other failed write
            }
        }

        /// <summary>
        /// Later lines go to the log file of the user being impersonated.
        /// </summary>
        public static void SwitchToLocalUserLogFile()
        {
            lock (s_lock)
            {
                CloseWriter();
                s_localUser = true;
            }
        }

        /// <summary>
        /// Later lines go back to the host's own log file.
        /// </summary>
        public static void SwitchToSystemUserLogFile()
        {
            lock (s_lock)
            {
                CloseWriter();
                s_localUser = false;
            }
        }

        public static void FlushPendingWrites()
        {
            lock (s_lock)
            {
                CloseWriter();
            }
        }

        private static void Write(OLBULogLevel level, string text)
        {
            lock (s_lock)
            {
                try
                {
                    if (s_writer == null)
                    {
                        string folder = s_localUser
                            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Intuit", "DataProtect")
                            : OnlineBackupConstants.WorkingPath;
                        Directory.CreateDirectory(folder);
                        s_writer = new StreamWriter(Path.Combine(folder, kLogFileName), true);
                        s_writer.AutoFlush = true;
                    }
                    s_writer.WriteLine("{0:yyyy-MM-dd HH:mm:ss.fff} [{1}] {2}", DateTime.Now, level, text);
                }
                catch (Exception)
                {
                    CloseWriter();
                }
            }
        }

        private static void CloseWriter()
        {
            try
            {
                if (s_writer != null)
                {
                    s_writer.Close();
                }
            }
            catch (Exception)
            {
            }
            s_writer = null;
        }
    }
}
