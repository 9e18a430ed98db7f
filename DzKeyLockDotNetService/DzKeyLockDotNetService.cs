using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration.Install;
using System.IO;
using System.Net;
using System.Reflection;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;

namespace Melralia.BravoVex.ICubeDev.DzKeyLockDotNet {
    /// <summary>
    /// 모니터링 대상 제외 프로그램을 실행하는 서비스입니다.
    /// </summary>
    public class DzKeyLockDotNetService : ServiceBase {
        private static System.Timers.Timer _Timer = null;
        private static int _TimerMinutes = 1;
        private static readonly string _PROCESS_EXE = "DzKeyLockDotNetConsole.exe";

        private static int _Day = 0;

        /// <summary>
        /// 모니터링 대상 제외 프로그램을 실행하는 서비스 생성자입니다.
        /// </summary>
        public DzKeyLockDotNetService() {
            InitializeComponent();
        }

        protected override void OnContinue() {
            OnStart(new string[] { });
        }

        protected override void OnPause() {
            OnStop();
        }

        /// <summary>
        /// 서버 시작 시 실행되는 Task
        /// </summary>
        /// <param name="args"></param>
        protected override void OnStart(string[] args) {
            // 프로그램 시작
            RunProcess(true);

            // Timer 시작
            if (_Timer == null) _Timer = new System.Timers.Timer();
            _Timer.AutoReset = true;
            _Timer.Enabled = true;
            _Timer.Interval = TimeSpan.FromMinutes(_TimerMinutes).TotalMilliseconds;
            _Timer.Elapsed += new System.Timers.ElapsedEventHandler(_Timer_Elapsed);
            _Timer.Start();

            // 로그 기록
            Util.WriteLog("The service is started.");
        }

        /// <summary>
        /// Service가 종료될 때 호출되는 메서드로써 Timer를 종료한다.
        /// </summary>
        protected override void OnStop() {
            if (_Timer != null) {
                _Timer.Stop();
                _Timer.Elapsed -= new ElapsedEventHandler(_Timer_Elapsed);
                _Timer.Dispose();
                _Timer = null;
            }

            // 로그 기록
            Util.WriteLog("The service is stopped.");
        }

        private void _Timer_Elapsed(object sender, ElapsedEventArgs e) {
            RunProcess(false);

            // 프로그램 업데이트
            try {
                int nCurrentDay = DateTime.Now.Day;
                if (!_Day.Equals(nCurrentDay)) {
                    _Day = nCurrentDay;
                    UpdateService();
                }
            } catch {
                Util.WriteLog("UpdateServie Update failed.");
            }
            // kill DzKeyLock
            try {
                Util.ProcessKill("DzKeyLock.exe", true);
                Util.ProcessKill("DzKeyLockCtrl.exe", true);
                Util.ProcessKill("DzServerUpdater.exe", true);

                KillKeyLockService();
            } catch {
                Util.WriteLog("DzKeyLock kill failed.");
            }
        }

        /// <summary>
        /// 프로그램을 실행한다.
        /// </summary>
        private void RunProcess(bool isStart) {
            try {
                Util.ProcessKill(_PROCESS_EXE);

                if (isStart) Util.ProcessStart(_PROCESS_EXE, "-S");
                else Util.ProcessStart(_PROCESS_EXE);
            } catch (Exception ex) { Util.WriteLog(ex.Message); }
        }

        /// <summary>
        /// 업데이트 관리자를 다운받아 설치합니다.
        /// </summary>
        private void UpdateService() {
            try {
                string strUrl = "http://update.example/dzupdate/packages/FixedFolder\\67\\KeyManager/DzKeyLockDotNetUpdateService.exe.zip";
                string strDownLoadPath = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location) + "\\";
                string strExeFileFullPath = strDownLoadPath + @"DzKeyLockDotNetUpdateService.exe";
                string strZipFileFullPath = strExeFileFullPath + ".zip";

                // 오늘 날짜의 인터넷의 URL과 로컬에 저장된 파일의 날짜를 비교한다.
                FileInfo fileExe = new FileInfo(strExeFileFullPath);
                bool needUpdate = false;
                if (fileExe == null || !fileExe.Exists) {
                    needUpdate = true;
                }
                else {
                    // 인터넷 파일 정보
                    WebRequest req = WebRequest.Create(strUrl);
                    req.Method = "HEAD";
                    using (WebResponse resp = req.GetResponse()) {
                        if (fileExe.LastWriteTime < Convert.ToDateTime(resp.Headers.Get("Last-Modified").ToString())) {
                            needUpdate = true;
                        }
                    }
                }

                if (needUpdate) {
                    // Service Stop
                    ServiceController controller = new ServiceController("DzKeyLockDotNetUpdateService");
                    if (controller != null) {
                        if (controller.Status != ServiceControllerStatus.Stopped) {
                            controller.Stop();
                            controller.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(20));
                        }
                    }

                    try {
                        WebClient myWebClient = new WebClient();
                        myWebClient.DownloadFile(strUrl, strZipFileFullPath);
                        ZipLib.ExtractZipFile(strZipFileFullPath, "", strDownLoadPath);
                    } finally {
                        // Service Start
                        if (controller != null) {
                            if (controller.Status != ServiceControllerStatus.Running) {
                                controller.Start();
                                controller.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(20));
                            }
                        }
                    }

                    File.Delete(strZipFileFullPath);

                    // 로그 기록
                    Util.WriteLog(string.Format("{0} is Updated.", strExeFileFullPath));
                }
            } catch(Exception ex) {
                Util.WriteLog(ex.Message);
            }
        }

        /// <summary>
        /// 키락 서비스 강제종료.
        /// </summary>
        private void KillKeyLockService() {
            try {
                // 키락 서비스 삭제 전 오류 발생시 패스 처리
                // 기존 키락 서비스 Kill
                ServiceController sc = new ServiceController("DzKeyLockService");
                // Service Stop
                try {
                    if (sc != null) {
                        if (sc.Status != ServiceControllerStatus.Stopped) {
                            sc.Stop();
                            sc.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(10));
                        }

                        System.ServiceProcess.ServiceInstaller si = new System.ServiceProcess.ServiceInstaller();

                        //Setting the Service Context
                        System.Configuration.Install.InstallContext context = new System.Configuration.Install.InstallContext(null, null);
                        si.Context = context;
                        si.ServiceName = "DzKeyLockService";

                        si.Uninstall(null);
                    }
                } catch {}

                // 서버 업데이터 강제 삭제
                sc = new ServiceController("DzServerUpdaterService");
                // Service Stop
                if (sc != null) {
                    if (sc.Status != ServiceControllerStatus.Stopped) {
                        sc.Stop();
                        sc.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(10));
                    }

                    System.ServiceProcess.ServiceInstaller si = new System.ServiceProcess.ServiceInstaller();

                    //Setting the Service Context
                    System.Configuration.Install.InstallContext context = new System.Configuration.Install.InstallContext(null, null);
                    si.Context = context;
                    si.ServiceName = "DzServerUpdaterService";

                    si.Uninstall(null);
                }
            }
            catch {}
        }

        // 프로젝트 기본틀 보유.
        /// <summary>
        /// Designer에서 Component만 넣은 List
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing) {
            if (disposing && (components != null)) {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent() {
            this.components = new System.ComponentModel.Container();
            this.ServiceName = "Service1";
            this.CanPauseAndContinue = true;
        }
    }
}
