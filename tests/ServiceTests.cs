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
        /// <summary>
        /// The backslashes reach the server as slashes, as the file written and the HEAD count
        /// below expect.
        /// </summary>
        private const string UpdateServiceZip = "http://update.example/dzupdate/packages/FixedFolder\\67\\KeyManager/DzKeyLockDotNetUpdateService.exe.zip";

        [Fact]
        public void TheServiceRunsTheKeyCheckAtStartAndLogsItsStartAndStop()
        {
            Process host = null;
            string logged = Bin.LogOf(() =>
            {
                // --no-daemon keeps mono-service as the host process, so host.Id is the service;
                // its own lock file keeps it apart from Services.Id.
                string report = Report.Receive(() => host = Bin.Start("mono-service", string.Format("--no-daemon -l:{0} -d:{1} DzKeyLockDotNetService.exe", Path.Combine(Path.GetTempPath(), "dzkeylock-test.lock"), Bin.Folder)));
                // started with -S: three more tries before it reports
                Assert.Equal(4, Bin.Count(report, "[KEY] DKZ_IsConnected"));
                Assert.EndsWith("[RESULT] FAIL" + Environment.NewLine, report);

                Services.Signal(host.Id, "TERM");
                Assert.True(host.WaitForExit(20000));
            });

            Assert.Contains("The service is started.", logged);
            Assert.Contains("The service is stopped.", logged);
        }

        [Fact]
        public void APausedServiceStopsItsTimerAndAContinuedOneRunsTheKeyCheckAgain()
        {
            try
            {
                int id = 0;
                // The start's key check sends a report; Receive takes it before the pause is
                // tested.
                Report.Receive(() => id = Services.Start(Services.Main));
                int mark = Bin.Log().Length;

                // mono-service pauses the service on SIGUSR1 and continues it on SIGUSR2.
                Services.Signal(id, "USR1");
                Assert.True(Bin.WaitFor(() => Bin.Log().Substring(mark).Contains("The service is stopped.")));
                string report = Report.Receive(() => Services.Signal(id, "USR2"));

                Assert.Equal(4, Bin.Count(report, "[KEY] DKZ_IsConnected"));
                Assert.Contains("The service is started.", Bin.Log().Substring(mark));
                // The same id shows that continuing did not start a new process.
                Assert.Equal(id, Services.Id(Services.Main));
            }
            finally
            {
                Services.StopAll();
            }
        }

        [Fact]
        public void TheDailyCheckReplacesAnOlderUpdateServiceAndRunsItAgain()
        {
            string exe = Path.Combine(Bin.Folder, "DzKeyLockDotNetUpdateService.exe");
            Service.DzKeyLockDotNetService service = new Service.DzKeyLockDotNetService();
            using (UpdateServer server = new UpdateServer())
            {
                // a copy of the built exe, so that it can start
                server.PutZip(UpdateServiceZip, DateTime.Now.AddDays(-1), "DzKeyLockDotNetUpdateService.exe", File.ReadAllBytes(exe));
                try
                {
                    // Newer than the server's zip, dated yesterday: nothing is downloaded and
                    // nothing is logged.
                    File.SetLastWriteTime(exe, DateTime.Now);
                    Assert.Equal(string.Empty, Bin.LogOf(() => Bin.Call(service, "UpdateService")));

                    // older than the server's: the running update service is stopped, replaced and started again
                    int id = Services.Start(Services.Update);
                    // Two days old, so older than the server's copy.
                    File.SetLastWriteTime(exe, DateTime.Now.AddDays(-2));
                    int mark = Bin.Log().Length;
                    Bin.Call(service, "UpdateService");

                    Assert.True(Services.Started(mark));
                    string logged = Bin.Log().Substring(mark);
                    Assert.Contains("The update Service is stopped.", logged);
                    Assert.Contains("DzKeyLockDotNetUpdateService.exe is Updated.", logged);
                    Assert.True(File.GetLastWriteTime(exe) > DateTime.Now.AddMinutes(-1));
                    // The downloaded zip is removed after extraction.
                    Assert.False(File.Exists(exe + ".zip"));
                    Assert.NotEqual(0, Services.Id(Services.Update));
                    // A new id shows the update service was started again.
                    Assert.NotEqual(id, Services.Id(Services.Update));

                    // a download that cannot be extracted: the update service runs again all the same
                    id = Services.Id(Services.Update);
                    // The slash form of the URL's path is where PutZip stored it.
                    File.WriteAllText(Path.Combine(server.Folder, "dzupdate/packages/FixedFolder/67/KeyManager/DzKeyLockDotNetUpdateService.exe.zip"), "not a zip");
                    File.SetLastWriteTime(exe, DateTime.Now.AddDays(-2));
                    mark = Bin.Log().Length;
                    Bin.Call(service, "UpdateService");

                    Assert.True(Services.Started(mark));
                    Assert.NotEqual(0, Services.Id(Services.Update));
                    Assert.NotEqual(id, Services.Id(Services.Update));
                }
                finally
                {
                    // Runs even on failure, so later tests see the exe as current.
                    File.SetLastWriteTime(exe, DateTime.Now);
                    Services.StopAll();
                }
                // One HEAD for each of the three UpdateService calls, but a GET only for the two
                // that found the exe older.
                Assert.Equal(3, Bin.Count(server.Requests, "\"HEAD http://update.example/dzupdate/packages/FixedFolder/67/KeyManager/DzKeyLockDotNetUpdateService.exe.zip"));
                Assert.Equal(2, Bin.Count(server.Requests, "\"GET "));
            }
        }

        [Fact]
        public void EachTickRunsTheKeyCheckAndEndsTheOldKeyProgramAndDeletesIt()
        {
            string folder = Path.Combine(Path.GetTempPath(), "dzold-" + Guid.NewGuid().ToString("N"));
            string old = Path.Combine(folder, "DzKeyLock.exe");
            Directory.CreateDirectory(folder);
            File.Copy("/bin/sleep", old);
            // A copy of sleep named DzKeyLock.exe runs for 60 seconds as the old key program.
            Process process = Process.Start(old, "60");
            // the old server updater's service runs, the old key service is absent
            string updater = Path.Combine(Bin.Folder, "DzServerUpdaterService.exe");
            // Copied under the updater's name so that mono-service runs it as
            // DzServerUpdaterService.
            File.Copy(Path.Combine(Bin.Folder, "DzKeyLockDotNetUpdateService.exe"), updater, true);
            try
            {
                Services.Start("DzServerUpdaterService");
                // the daily update has been done today
                typeof(Service.DzKeyLockDotNetService).GetField("_Day", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).SetValue(null, DateTime.Now.Day);
                // The handler's sender and event arguments are not needed here.
                string report = Report.Receive(() => Bin.Call(new Service.DzKeyLockDotNetService(), "_Timer_Elapsed", null, null));

                // each tick runs the key check again, without the start's retries
                Assert.Equal(1, Bin.Count(report, "[KEY] DKZ_IsConnected"));

                Assert.True(process.WaitForExit(5000));
                Assert.False(File.Exists(old));
                // The tick also stops the old updater's service.
                Assert.True(Bin.WaitFor(() => Services.Id("DzServerUpdaterService") == 0));
            }
            finally
            {
                if (!process.HasExited)
                    process.Kill();
                Directory.Delete(folder, true);
                if (Services.Id("DzServerUpdaterService") != 0)
                    Services.Signal(Services.Id("DzServerUpdaterService"), "TERM");
                Assert.True(Bin.WaitFor(() => Services.Id("DzServerUpdaterService") == 0));
                File.Delete(updater);
            }
        }

        [Fact]
        public void ExtractingAZipMakesItsFoldersOverwritesAndTakesThePassword()
        {
            string folder = Path.Combine(Path.GetTempPath(), "dzzip-" + Guid.NewGuid().ToString("N"));
            string zip = folder + ".zip";
            Directory.CreateDirectory(folder);
            // b.txt exists beforehand to show that extraction overwrites it.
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

                // Every entry is encrypted, so an empty password must fail.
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
        public void EachInstallerRegistersAnAutomaticServiceStartsItAfterInstallAndStopsItBeforeUninstall()
        {
            Installer[] installers = { new Service.ProjectInstaller(), new Update.ProjectInstaller() };
            string[] names = { Services.Main, Services.Update };

            try
            {
                for (int i = 0; i < installers.Length; i++)
                {
                    ServiceInstaller serviceInstaller = installers[i].Installers.OfType<ServiceInstaller>().Single();
                    Assert.Equal(names[i], serviceInstaller.ServiceName);
                    Assert.Equal(ServiceStartMode.Automatic, serviceInstaller.StartType);
                    Assert.Equal(ServiceAccount.LocalSystem, installers[i].Installers.OfType<ServiceProcessInstaller>().Single().Account);

                    int mark = Bin.Log().Length;
                    // OnAfterInstall is protected and takes the installer state; the empty table
                    // stands in for a fresh install.
                    Bin.Call(installers[i], "OnAfterInstall", new Hashtable());
                    Assert.True(Services.Started(mark));
                    Assert.NotEqual(0, Services.Id(names[i]));

                    Bin.Call(installers[i], "OnBeforeUninstall", new Hashtable());
                    string name = names[i];
                    Assert.True(Bin.WaitFor(() => Services.Id(name) == 0));
                }
            }
            finally
            {
                Services.StopAll();
            }
        }
    }
}
