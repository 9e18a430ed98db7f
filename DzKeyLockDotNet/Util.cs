/*
 * Appends timestamped entries to a per-day log file in a Log folder beside the executing assembly,
 * creating the folder on first use. One overload writes a single message line, and the other
 * writes a caller's text followed by the exception message. Each call opens, writes and closes the
 * file on its own, and any error is swallowed so logging never throws into the caller.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text;

namespace Melralia.BravoVex.ICubeDev.DzKeyLockDotNet
{
    class Util
    {
        /// <summary>
        /// 로그 파일 쓰기
        /// </summary>
        /// <param name="log"></param>
        public static void WriteLog(string log)
        {
            try
            {
                string basePath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\" + "Log\\";
                // The file name is the current date in yyyy-MM-dd form, so entries from one day
                // share one file.
                string fullPath = basePath + string.Format("{0}.log", DateTime.Now.ToString("yyyy-MM-dd")); // debug log 파일은 날짜별로 생성한다.

                DirectoryInfo folder = new DirectoryInfo(basePath);
                if (!folder.Exists)
                    folder.Create();

                // FileMode.Append creates the file if it is missing. Encoding.Unicode writes
                // UTF-16, so any tool reading these logs must expect that encoding.
                FileStream fileStream = new FileStream(fullPath, FileMode.Append, FileAccess.Write);
                StreamWriter streamWriter = new StreamWriter(fileStream, Encoding.Unicode);

                // Each line is prefixed with the local time to the second.
                string writeLog = string.Format("{0} {1}", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), log);
                streamWriter.WriteLine(writeLog);

                streamWriter.Close();
                fileStream.Close();
            }
            catch
            {
            }
        }

        /// <summary>
        /// 로그 파일 쓰기
        /// </summary>
        /// <param name="ex"></param>
        /// <param name="text"></param>
        public static void WriteLog(Exception ex, string text)
        {
            try
            {
                string basePath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\" + "Log\\";
                string fullPath = basePath + string.Format("{0}.log", DateTime.Now.ToString("yyyy-MM-dd")); // debug log 파일은 날짜별로 생성한다.

                DirectoryInfo folder = new DirectoryInfo(basePath);
                if (!folder.Exists)
                    folder.Create();

                FileStream fileStream = new FileStream(fullPath, FileMode.Append, FileAccess.Write);
                StreamWriter streamWriter = new StreamWriter(fileStream, Encoding.Unicode);

                // Writes a timestamped text line followed by the exception message on its own
                // line. Only the message is recorded, not the stack trace.
                string writeLog = string.Format("{0} : {1}\r\n{2}\r\n", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), text, ex.Message);
                streamWriter.Write(writeLog);

                streamWriter.Close();
                fileStream.Close();
            }
            catch
            {
            }
        }
    }
}
