/*
 * Reporting helpers. SendMessage writes the whole result text to a named pipe. The WriteLog
 * overloads append to a per-day file in a Log folder beside the executable, and WriteWindowLog
 * writes to the Windows Application event log. Each WriteLog call ends by pruning log files about
 * a month old. Every helper except WriteWindowLog swallows its own exceptions, so a logging or
 * pipe failure does not stop the caller.
 */
using System;
using System.IO;
using System.Text;
using System.Reflection;
using System.Diagnostics;

namespace Melralia.BravoVex.ICubeDev.DzKeyLockDotNet
{
    class Util
    {
        public static void SendMessage(string message)
        {
            try
            {
                // Connects as a client to the pipe named "DzkeyLockDotNet"; if no client object
                // comes back or it is not connected, the message is dropped without any error.
                using (var client = NamedPipe.CreateClient("DzkeyLockDotNet", PipeDirection.PIPE_ACCESS_DUPLEX))
                {
                    if (client != null && client.IsConnected == true)
                    {
                        client.WriteString(message);
                        client.WaitForPipeDrain();
                    }
                }
            }
            catch { }
        }

        public static void WriteLog(string log)
        {
            try
            {
                string LogDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\Log\\";
                // One file per local calendar day, named by its yyyy-MM-dd date, so all writes on
                // the same day append to the same file.
                string fileName = LogDir + DateTime.Now.ToString("yyyy-MM-dd") + ".log";

                DirectoryInfo dir = new DirectoryInfo(LogDir);
                if( !dir.Exists ) {
                    dir.Create();
                }

                FileStream fs = new FileStream(fileName, FileMode.Append, FileAccess.Write);
                // Encoding.Unicode writes UTF-16 little-endian text.
                StreamWriter sw = new StreamWriter(fs, System.Text.Encoding.Unicode);
                string outstr = string.Format("{0} {1}", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), log);
                sw.WriteLine(outstr);
                sw.Close();
                fs.Close();

                // Pruning runs after every write and scans the whole folder each time.
                DeleteLogFile(LogDir);
            }
            catch { }
        }

        public static void WriteLog(Exception ex)
        {
            try
            {
                string LogDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\Log\\";
                string fileName = LogDir + DateTime.Now.ToString("yyyy-MM-dd") + ".log";

                DirectoryInfo dir = new DirectoryInfo(LogDir);
                if( !dir.Exists ) {
                    dir.Create();
                }

                FileStream fs = new FileStream(fileName, FileMode.Append, FileAccess.Write);
                StreamWriter sw = new StreamWriter(fs, System.Text.Encoding.Unicode);
                // Only the exception message is written, with no stack trace, and a colon
                // separates it from the timestamp.
                string outstr = string.Format("{0} : {1}", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), ex.Message);
                sw.WriteLine(outstr);
                sw.Close();

                DeleteLogFile(LogDir);
            }
            catch { }
        }

        public static void WriteLog(Exception ex, string text)
        {
            try
            {
                string LogDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\Log\\";
                string fileName = LogDir + DateTime.Now.ToString("yyyy-MM-dd") + ".log";

                DirectoryInfo dir = new DirectoryInfo(LogDir);
                if( !dir.Exists ) {
                    dir.Create();
                }

                FileStream fs = new FileStream(fileName, FileMode.Append, FileAccess.Write);
                StreamWriter sw = new StreamWriter(fs, System.Text.Encoding.Unicode);
                // Writes the timestamp and caller text on one line, then the exception message on
                // the next, each line ending in CRLF.
                string outstr = string.Format("{0} : {1}\r\n{2}\r\n", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), text, ex.Message);
                sw.Write(outstr);
                sw.Close();

                DeleteLogFile(LogDir);
            }
            catch { }
        }

        /// <summary>
        /// Deletes the top-level .log files in dir whose creation time is one calendar month or
        /// more before now; a missing folder is ignored.
        /// </summary>
        public static void DeleteLogFile(string dir)
        {
            try
            {
                DirectoryInfo _dir = new DirectoryInfo(dir);
                if (_dir.Exists)
                {
                    FileInfo[] Files = _dir.GetFiles("*.log", SearchOption.TopDirectoryOnly);
                    foreach (var file in Files)
                    {
                        // The wildcard "*.log" can also match longer extensions such as ".log1",
                        // which this skips; the comparison is case-sensitive, so ".LOG" files are
                        // skipped too.
                        if (file.Extension != ".log") continue;
                        // AddMonths(-1) steps back one calendar month and clamps to the last day
                        // of a shorter month, so the age limit varies with month length.
                        if (file.CreationTime <= System.DateTime.Now.AddMonths(-1))
                        {
                            file.Delete();
                        }
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Writes a warning with event ID 8 to the Application log under the source DzKeyLock,
        /// registering the source first if it does not exist. Unlike the other helpers it catches
        /// no exceptions, and creating an event source usually needs administrator rights.
        /// </summary>
        public static void WriteWindowLog(string sLog)
        {
            string source = "DzKeyLock";
            EventLog log = new EventLog();

            if (!EventLog.SourceExists(source))
            {
                EventLog.CreateEventSource(source, "Application");
            }

            log.Source = source;
            int eventId = 8;
            log.WriteEntry(sLog, EventLogEntryType.Warning, eventId);
            log.Close();
        }
    }
}
