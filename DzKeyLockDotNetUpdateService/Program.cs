using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration.Install;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Reflection;
using System.ServiceProcess;
using System.Threading;
using System.Timers;
using System.Xml;

namespace Melralia.BravoVex.ICubeDev.DzKeyLockDotNet
{
    static class Program
    {

        static void Main()
        {
            ServiceBase[] ServicesToRun;
            ServicesToRun = new ServiceBase[] { new DzKeyLockDotNetUpdateService() };
            ServiceBase.Run(ServicesToRun);
        }
    }

    [RunInstaller(true)]
    public class ProjectInstaller : Installer
    {
        private IContainer components = null;
        private readonly int _WaitSecond = 30;        

        private System.ServiceProcess.ServiceProcessInstaller _ServiceProcessInstaller;
        private System.ServiceProcess.ServiceInstaller _ServiceInstaller;        
        private System.ServiceProcess.ServiceController _ServiceController;        

        public ProjectInstaller()
        {
            InitializeComponent();
            InitInstallControl();
        }

        private void InitInstallControl()
        {
            _ServiceProcessInstaller = new System.ServiceProcess.ServiceProcessInstaller();            
            _ServiceInstaller = new System.ServiceProcess.ServiceInstaller();
            _ServiceController = new System.ServiceProcess.ServiceController("DzKeyLockDotNetUpdateService");            

            this._ServiceProcessInstaller.Account = System.ServiceProcess.ServiceAccount.LocalSystem;
            this._ServiceProcessInstaller.Password = null;
            this._ServiceProcessInstaller.Username = null;            
            this._ServiceInstaller.ServiceName = "DzKeyLockDotNetUpdateService";  
            this._ServiceInstaller.Description = "Melralia KeyLock Service";
            this._ServiceInstaller.StartType = System.ServiceProcess.ServiceStartMode.Automatic;

            this.Installers.AddRange(new System.Configuration.Install.Installer[] { this._ServiceProcessInstaller, this._ServiceInstaller });

            this.AfterInstall += new InstallEventHandler(ProjectInstaller_AfterInstall);
            this.BeforeUninstall += new InstallEventHandler(ProjectInstaller_BeforeUninstall);
        }

        private void ProjectInstaller_AfterInstall(object sender, InstallEventArgs e)
        {
            if (_ServiceController.Status != ServiceControllerStatus.Running)
            {
                _ServiceController.Start();
                _ServiceController.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(_WaitSecond));
            }
        }

        private void ProjectInstaller_BeforeUninstall(object sender, InstallEventArgs e)
        {            
            if (_ServiceController.Status != ServiceControllerStatus.Stopped)            
                _ServiceController.Stop();            
        }
                
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
        }
    }

    public class DzKeyLockDotNetUpdateService : ServiceBase
    {
        private readonly string _MainServiceName = "DzKeyLockDotNetService";

        private static System.Timers.Timer _Timer = null;
        private static int _TimerDays = 1;

        private static readonly string _PROCESS_EXE = "DzKeyLockDotNetConsole.exe";
        private static readonly string _PROCESS_UI = "DzKeyLockDotNet.exe";
        private System.ComponentModel.IContainer components = null;

        public DzKeyLockDotNetUpdateService()
        {
            InitializeComponent();
        }

        protected override void OnContinue()
        {            
            this.OnStart(new string[0]);
        }

        protected override void OnPause()
        {            
            this.OnStop();
        }

        protected override void OnStart(string[] args)
        {
            if (_Timer == null)
                _Timer = new System.Timers.Timer();

            _Timer.AutoReset = true;
            _Timer.Enabled = true;
            _Timer.Interval = TimeSpan.FromDays(_TimerDays).TotalMilliseconds;
            _Timer.Elapsed += new System.Timers.ElapsedEventHandler(_Timer_Elapsed);
            _Timer.Start();
            Util.WriteLog("The update service is started.");
        }

        void _Timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            this.Update();
        }

        protected override void OnStop()
        {
            if (_Timer != null)
            {
                _Timer.Stop();
                _Timer.Elapsed -= new System.Timers.ElapsedEventHandler(_Timer_Elapsed);
                _Timer.Dispose();
                _Timer = null;
            }

            Util.WriteLog("The update Service is stopped.");
        }

        private void Update()
        {
            try
            {
                string fileZipName = "http://update.example/dzupdate/duzonmaria/duzonmaria.xml.zip";
                string fileZipFullPath = "http://update.example/dzupdate/duzonmaria/FixedFolder/67/MariaKeyManager/";

                string installPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\";
                string fileXMLFullPath = installPath + "duzonmaria.xml";

                string filePath = fileXMLFullPath + ".zip";

                WebClient client = new WebClient();
                client.DownloadFile(fileZipName, filePath);

                ZipLib.ExtractZipFile(filePath, "", installPath);

                XmlDocument doc = new XmlDocument();
                doc.Load(fileXMLFullPath);

                XmlNodeList list = doc.GetElementsByTagName("fileinfo");
                ServiceController controller = new ServiceController(_MainServiceName);
                bool isStop = false;

                try
                {
                    foreach (XmlNode node in list)            
                    {
                        string name = node.Attributes["name"].Value;

                        string path = string.Empty;
                        string date = string.Empty;

                        if (name.Equals("duzonmaria.xml") || name.Equals("DzKeyLockDotNetUpdateService.exe"))
                            continue;
                
                        foreach (XmlNode child in node.ChildNodes)
                        {
                            if (child.Name.Equals("path"))
                            {
                                if (child.InnerText.Contains("\\"))
                                    path = child.InnerText.Substring(child.InnerText.IndexOf("\\") + 1);
                            }
                            else if (child.Name.Equals("date"))
                            {
                                date = child.InnerText;
                            }
                        }

                        string localFilePath    = installPath + (!string.IsNullOrEmpty(path) ? path + "\\" : "") + name;
                        string localZipFilePath = localFilePath + ".zip";
                        string zipFilePath      = fileZipFullPath + (!string.IsNullOrEmpty(path) ? path + "/" : "") + name + ".zip";

                        // A file or folder outside the install folder is skipped.
                        if (!IsInFolder(installPath + path + "\\", installPath) || !IsInFolder(localFilePath, installPath))
                            continue;

                        FileInfo info = new FileInfo(localFilePath);
                        bool isUpdate = false;

                        if (info == null || !info.Exists)
                        {
                            isUpdate = true;
                        }
                        else
                        {
                            if (info.LastWriteTime < Convert.ToDateTime(date))                    
                                isUpdate = true;
                        }

                        if (isUpdate)
                        {
                            if (!isStop)
                            {
                                isStop = true;

                                Util.ProcessKill(_PROCESS_UI);
                                Util.ProcessKill(_PROCESS_EXE);

                                if (controller != null)
                                {
                                    if (controller.Status != ServiceControllerStatus.Stopped)
                                    {
                                        controller.Stop();
                                        controller.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(20));
                                    }
                                }
                            }

                            if (!string.IsNullOrEmpty(path))
                            {
                                DirectoryInfo dir = new DirectoryInfo(installPath + path);
                                if (dir == null || !dir.Exists)
                                    dir.Create();
                            }

                            client.DownloadFile(zipFilePath, localZipFilePath);
                            ZipLib.ExtractZipFile(localZipFilePath, "", installPath + path);

                            File.Delete(localZipFilePath);

                            Util.WriteLog(string.Format("{0} is Updated.",localFilePath));                    
                        }                
                    }
                }
                finally
                {
                    if (isStop)
                    {
                        if (controller != null)
                        {
                            if (controller.Status != ServiceControllerStatus.Running)
                            {
                                controller.Start();
                                controller.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(20));
                            }
                        }

                        Util.ProcessStart(_PROCESS_UI);
                    }
                }

                File.Delete(fileXMLFullPath);
                File.Delete(filePath);            
            }
            catch (Exception ex)
            {
                Util.WriteLog(ex.Message);
            }
        }

        /// <summary>
        /// Whether the path, once resolved, lies in the folder.
        /// </summary>
        private static bool IsInFolder(string path, string folder)
        {
            return Path.GetFullPath(path.Replace('\\', Path.DirectorySeparatorChar)).StartsWith(Path.GetFullPath(folder.Replace('\\', Path.DirectorySeparatorChar)), StringComparison.Ordinal);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.ServiceName = "Service1";
            this.CanPauseAndContinue = true;
        }
    }
}
