using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;
using System.Threading;

namespace Melralia.BravoVex.ICubeDev.DzKeyLockDotNet {
    // Melralia Key Lock 설치 및 삭제시 처리 관련.
    [RunInstaller(true)]
    public class ProjectInstaller : Installer {
        private ServiceProcessInstaller _ServiceProcessInstaller;
        private ServiceInstaller _ServiceInstaller;
        private ServiceController _ServiceController;

        /// <summary>
        /// Longest time AfterInstall waits for Running; 30 becomes TimeSpan.FromSeconds(30).
        /// </summary>
        private readonly int _WaitSecond = 30;

        public ProjectInstaller() {
            InitializeComponent();
            InitInstallControl();
        }

        protected override void Dispose(bool disposing) {
            if (disposing && (components != null)) {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent() {
            this.components = new System.ComponentModel.Container();
        }

        /// <summary>
        /// Designer에서 Component만 넣은 List
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// 설치를 위한 초기화.
        /// </summary>
        private void InitInstallControl() {
            // ServiceProcessInstaller 설정
            _ServiceProcessInstaller = new ServiceProcessInstaller();
            _ServiceInstaller = new ServiceInstaller();
            // The name must match ServiceName set below. Status is read only in the event
            // handlers, after the service exists.
            _ServiceController = new ServiceController("DzKeyLockDotNetService");

            // LocalSystem takes no credentials, so Username and Password stay null.
            _ServiceProcessInstaller.Account = System.ServiceProcess.ServiceAccount.LocalSystem;
            _ServiceProcessInstaller.Password = null;
            _ServiceProcessInstaller.Username = null;

            // ServiceInstaller 설정
            _ServiceInstaller.ServiceName = "DzKeyLockDotNetService";
            _ServiceInstaller.Description = "Melralia KeyLock Service";
            // Automatic start covers later boots; AfterInstall starts it for the current session.
            _ServiceInstaller.StartType = System.ServiceProcess.ServiceStartMode.Automatic;
            
            // 설치시 실행할 Installer 목록
            this.Installers.AddRange(new Installer[] { _ServiceProcessInstaller, _ServiceInstaller });

            // 설치 후 실행
            this.AfterInstall += new InstallEventHandler(ProjectInstaller_AfterInstall);
            // 삭제 전 실행
            this.BeforeUninstall += new InstallEventHandler(ProjectInstaller_BeforeUninstall);
        }

        /// <summary>
        /// 설치 후 서비스가 실행이 안돼어 있으면 실행한다.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ProjectInstaller_AfterInstall(object sender, InstallEventArgs e) {
            if (_ServiceController.Status != ServiceControllerStatus.Running) {
                _ServiceController.Start();

                // WaitForStatus throws a TimeoutException if Running is not reached within 30
                // seconds, which fails the install step.
                _ServiceController.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(_WaitSecond));
            }
        }

        /// <summary>
        /// 삭제 전 서비스가 정지가 안돼어 있으면 정지를 시킨다.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ProjectInstaller_BeforeUninstall(object sender, InstallEventArgs e) {
            // Stop only sends the request; nothing waits for Stopped before uninstalling
            // continues.
            if (_ServiceController.Status != ServiceControllerStatus.Stopped) _ServiceController.Stop();
        }
    }
}
