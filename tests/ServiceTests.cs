extern alias service;
extern alias update;
using System;
using System.Collections;
using System.Configuration.Install;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using System.Text;
using ICSharpCode.SharpZipLib.Zip;
using Xunit;
using Service = service::Melralia.BravoVex.ICubeDev.DzKeyLockDotNet;
using Update = update::Melralia.BravoVex.ICubeDev.DzKeyLockDotNet;

namespace Tests
{
    public class ServiceTests
    {
        private const string NotImplemented = "The method or operation is not implemented.";
        private const string UpdateServiceZip = "http://update.example/dzupdate/packages/FixedFolder\\67\\KeyManager/DzKeyLockDotNetUpdateService.exe.zip";

        private static void Signal(Process process, string signal)
        {
            using (Process kill = Process.Start("kill", string.Format("-{0} {1}", signal, process.Id)))
                kill.WaitForExit();
        }

        [Fact]
        public void TheServiceRunsTheKeyCheckAtStartAndLogsItsStartAndStop()
        {
            Process host = null;
            string logged = Bin.LogOf(() =>
            {
                string report = Report.Receive(() => host = Bin.Start("mono-service", string.Format("--no-daemon -l:{0} -d:{1} DzKeyLockDotNetService.exe", Path.Combine(Path.GetTempPath(), "dzkeylock-test.lock"), Bin.Folder)));
                // started with -S: three more tries before it reports
                Assert.Equal(4, Bin.Count(report, "[KEY] DKZ_IsConnected"));
                Assert.EndsWith("[RESULT] FAIL" + Environment.NewLine, report);

                Signal(host, "TERM");
                Assert.True(host.WaitForExit(20000));
            });

            Assert.Contains("The service is started.", logged);
            Assert.Contains("The service is stopped.", logged);
        }

        [Fact]
        public void TheDailyCheckAsksTheUpdateServerWhetherTheUpdateServiceIsCurrent()
        {
            string exe = Path.Combine(Bin.Folder, "DzKeyLockDotNetUpdateService.exe");
            Service.DzKeyLockDotNetService service = new Service.DzKeyLockDotNetService();
            using (UpdateServer server = new UpdateServer())
            {
                server.PutZip(UpdateServiceZip, DateTime.Now.AddDays(-1), "DzKeyLockDotNetUpdateService.exe", "new");
                try
                {
                    // older than the server's: an update is due, and the service must be stopped
                    // first, which Mono's ServiceController cannot do
                    File.SetLastWriteTime(exe, DateTime.Now.AddDays(-2));
                    Assert.Contains(NotImplemented, Bin.LogOf(() => Bin.Call(service, "UpdateService")));

                    File.SetLastWriteTime(exe, DateTime.Now);
                    Assert.Equal(string.Empty, Bin.LogOf(() => Bin.Call(service, "UpdateService")));
                }
                finally
                {
                    File.SetLastWriteTime(exe, DateTime.Now);
                }
                Assert.Equal(2, Bin.Count(server.Requests, "\"HEAD http://update.example/dzupdate/packages/FixedFolder/67/KeyManager/DzKeyLockDotNetUpdateService.exe.zip"));
                Assert.DoesNotContain("\"GET ", server.Requests);
            }
        }

        [Fact]
        public void EachTickRunsTheKeyCheckAndEndsTheOldKeyProgramAndDeletesIt()
        {
            string folder = Path.Combine(Path.GetTempPath(), "dzold-" + Guid.NewGuid().ToString("N"));
            string old = Path.Combine(folder, "DzKeyLock.exe");
            Directory.CreateDirectory(folder);
            File.Copy("/bin/sleep", old);
            Process process = Process.Start(old, "60");
            try
            {
                // the daily update has been done today
                typeof(Service.DzKeyLockDotNetService).GetField("_Day", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).SetValue(null, DateTime.Now.Day);
                string report = Report.Receive(() => Bin.Call(new Service.DzKeyLockDotNetService(), "_Timer_Elapsed", null, null));

                // each tick runs the key check again, without the start's retries
                Assert.Equal(1, Bin.Count(report, "[KEY] DKZ_IsConnected"));

                Assert.True(process.WaitForExit(5000));
                Assert.False(File.Exists(old));
            }
            finally
            {
                if (!process.HasExited)
                    process.Kill();
                Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void ExtractingAZipMakesItsFoldersOverwritesAndTakesThePassword()
        {
            string folder = Path.Combine(Path.GetTempPath(), "dzzip-" + Guid.NewGuid().ToString("N"));
            string zip = folder + ".zip";
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "b.txt"), "old");
            try
            {
                using (ZipOutputStream stream = new ZipOutputStream(File.Create(zip)))
                {
                    stream.Password = "secret";
                    foreach (string name in new[] { "sub/a.txt", "b.txt" })
                    {
                        stream.PutNextEntry(new ZipEntry(name));
                        byte[] bytes = Encoding.UTF8.GetBytes("new " + name);
                        stream.Write(bytes, 0, bytes.Length);
                    }
                }

                Assert.ThrowsAny<Exception>(() => Service.ZipLib.ExtractZipFile(zip, "", folder + "\\"));
                Service.ZipLib.ExtractZipFile(zip, "secret", folder + "\\");

                Assert.Equal("new sub/a.txt", File.ReadAllText(Path.Combine(folder, "sub", "a.txt")));
                Assert.Equal("new b.txt", File.ReadAllText(Path.Combine(folder, "b.txt")));
            }
            finally
            {
                Directory.Delete(folder, true);
                File.Delete(zip);
            }
        }

        [Fact]
        public void EachInstallerRegistersAnAutomaticServiceAndStartsItAfterInstall()
        {
            Installer[] installers = { new Service.ProjectInstaller(), new Update.ProjectInstaller() };
            string[] names = { "DzKeyLockDotNetService", "DzKeyLockDotNetUpdateService" };

            for (int i = 0; i < installers.Length; i++)
            {
                ServiceInstaller serviceInstaller = installers[i].Installers.OfType<ServiceInstaller>().Single();
                Assert.Equal(names[i], serviceInstaller.ServiceName);
                Assert.Equal(ServiceStartMode.Automatic, serviceInstaller.StartType);
                Assert.Equal(ServiceAccount.LocalSystem, installers[i].Installers.OfType<ServiceProcessInstaller>().Single().Account);

                // after install the service is started, before uninstall stopped: both go to the
                // service control manager, which Mono has not
                Assert.Throws<NotImplementedException>(() => Bin.Call(installers[i], "OnAfterInstall", new Hashtable()));
                Assert.Throws<NotImplementedException>(() => Bin.Call(installers[i], "OnBeforeUninstall", new Hashtable()));
            }
        }
    }
}
