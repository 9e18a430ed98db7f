using System;
using System.IO;
using System.Text;

namespace Melralia.BravoVex.ICubeDev.DzKeyLockDotNet {
    class Util {
        public static void ProcessStart(string processName) {
            Util.ProcessStart(processName, string.Empty);
        }

        public static void ProcessStart(string processName, string args) {
            // 대상 프로세스 검색
            string strCurrentLocation = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
            string strPath = System.IO.Path.Combine(strCurrentLocation, processName);

            // 실행 파일 존재하면 동작.
            if (System.IO.File.Exists(strPath)) {
                System.Diagnostics.ProcessStartInfo startInfo = new System.Diagnostics.ProcessStartInfo();
                startInfo.FileName = strPath;
                startInfo.UseShellExecute = false;
                if (!string.IsNullOrEmpty(args)) startInfo.Arguments = args;

                OperatingSystem osInfo = Environment.OSVersion;
                Version ver = osInfo.Version;
                // Windows XP 이하(ver.Major <= 5)에서는 Verb를 지정하지 않고, 그 이상에서는 runas로 사용한다.
                if (ver.Major > 5) {
                    startInfo.Verb = "runas";
                }

                System.Diagnostics.Process.Start(startInfo);
            }
            else Util.WriteLog(string.Format("{0} There are no files.", processName));
        }

        public static void ProcessKill(string processName) {
            Util.ProcessKill(processName, false);
        }

        public static void ProcessKill(string processName, bool isFileDelete) {
            try {
                string escapedName = (processName ?? string.Empty).Replace("\\", "\\\\").Replace("'", "\\'");
                System.Management.ManagementObjectSearcher searcher = new System.Management.ManagementObjectSearcher(string.Format("Select * from Win32_Process where Name='{0}'", escapedName));
                System.Management.ManagementObjectCollection list = searcher.Get();

                foreach (System.Management.ManagementObject item in list) {
                    int procId = Convert.ToInt32(item["ProcessId"]);
                    System.Diagnostics.Process proc = System.Diagnostics.Process.GetProcessById(procId);
                    // The file is read before the kill: an ended process has no modules to read.
                    string strPath = isFileDelete ? proc.Modules[0].FileName : null;
                    proc.Kill();

                    if (isFileDelete) {
                        // 파일 삭제
                        Util.WriteLog(strPath);
                        if (System.IO.File.Exists(strPath)) System.IO.File.Delete(strPath);
                    }
                }
            } catch (Exception ex) { Util.WriteLog(ex, "Failed to process termination."); }
        }

        /// <summary>
        /// 로그 파일을 기록합니다.
        /// </summary>
        /// <param name="log">로그 문자열</param>
        // --- Log File ---
        public static void WriteLog(string log) {
            try {
                // 파일 경로
                string logFilePath = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location) + @"\Log\";
                // 파일 생성
                string logFileFullPath = logFilePath + DateTime.Now.ToString("yyyy-MM-dd") + ".log";

                // --- 폴더 미존재 시 ---
                DirectoryInfo saveDirectoryInfo = new DirectoryInfo(logFilePath);
                if (!saveDirectoryInfo.Exists) saveDirectoryInfo.Create();

                FileStream fsChk = new FileStream(logFileFullPath, FileMode.Append, FileAccess.Write);
                StreamWriter sw = new StreamWriter(fsChk, System.Text.Encoding.Unicode);
                string text = string.Format("{0} {1}", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), log);
                sw.WriteLine(text);
                sw.Close();
                fsChk.Close();
            } catch { }
        }

        /// <summary>
        /// 로그 파일을 기록합니다.
        /// </summary>
        /// <param name="ex">Exception 정보</param>
        /// <param name="text">추가 문구</param>
        // --- Log File ---
        public static void WriteLog(Exception ex, string text) {
            try {
                // 파일 경로
                string logFilePath = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location) + @"\Log\";
                // 파일 생성
                string logFileFullPath = logFilePath + DateTime.Now.ToString("yyyy-MM-dd") + ".log";

                // --- 폴더 미존재 시 ---
                DirectoryInfo saveDirectoryInfo = new DirectoryInfo(logFilePath);
                if (!saveDirectoryInfo.Exists) saveDirectoryInfo.Create();

                FileStream fsChk = new FileStream(logFileFullPath, FileMode.Append, FileAccess.Write);
                StreamWriter sw = new StreamWriter(fsChk, System.Text.Encoding.Unicode);
                string strText = string.Format("{0} : {1}\r\n{2}\r\n", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), text, ex.Message);
                sw.Write(strText);
                sw.Close();
            } catch { }
        }
    }
}
