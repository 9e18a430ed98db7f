// Stand-in for the Windows service control manager's client (System.ServiceProcess.ServiceController),
// compiled into the services on machines that lack that manager: only the members that they call.
// A service named N is N.exe in this program's folder running under mono-service, which keeps the
// process id in its default lock file, <temp>/N.exe.lock, while the service runs. It is running once
// it takes SIGTERM: mono-service sets its signal handlers only after the service's OnStart.
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;

namespace System.ServiceProcess
{
    internal class ServiceController
    {
        private const int SIGTERM = 15;
        private readonly string _Name;

        public ServiceController(string name)
        {
            _Name = name;
        }

        [DllImport("libc")]
        private static extern int kill(int pid, int sig);

        /// <summary>
        /// The live process that the lock file names, 0 when there is none.
        /// </summary>
        private int ProcessId
        {
            get
            {
                string lockFile = Path.Combine(Path.GetTempPath(), _Name + ".exe.lock");
                int id;
                try
                {
                    return int.TryParse(File.ReadAllText(lockFile).Trim(), out id) && id > 0 && kill(id, 0) == 0 ? id : 0;
                }
                catch (IOException)
                {
                    return 0;
                }
            }
        }

        /// <summary>
        /// Whether the process has its handler for SIGTERM set, from the caught signals in /proc.
        /// </summary>
        private static bool TakesStop(int id)
        {
            try
            {
                foreach (string line in File.ReadAllLines(string.Format("/proc/{0}/status", id)))
                {
                    if (line.StartsWith("SigCgt:"))
                        return (Convert.ToUInt64(line.Substring(7).Trim(), 16) >> (SIGTERM - 1) & 1) == 1;
                }
            }
            catch (IOException)
            {
            }
            return false;
        }

        /// <summary>
        /// Only Stopped, StartPending or Running come out of this stub, so a paused service still
        /// reads Running; the Windows manager reports Paused and the stop and continue states as
        /// well.
        /// </summary>
        public ServiceControllerStatus Status
        {
            get
            {
                int id = ProcessId;
                return id == 0 ? ServiceControllerStatus.Stopped : TakesStop(id) ? ServiceControllerStatus.Running : ServiceControllerStatus.StartPending;
            }
        }

        public void Start()
        {
            string folder = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            ProcessStartInfo info = new ProcessStartInfo("mono-service", string.Format("-d:{0} {1}.exe", folder, _Name));
            info.UseShellExecute = false;
            using (Process launcher = Process.Start(info))
                launcher.WaitForExit();
        }

        /// <summary>
        /// Sends the service SIGTERM, on which mono-service runs its OnStop.
        /// </summary>
        public void Stop()
        {
            int id = ProcessId;
            if (id == 0)
                throw new InvalidOperationException(_Name + " is not running.");
            kill(id, SIGTERM);
        }

        public void WaitForStatus(ServiceControllerStatus desiredStatus, TimeSpan timeout)
        {
            for (Stopwatch watch = Stopwatch.StartNew(); Status != desiredStatus; Thread.Sleep(100))
            {
                if (watch.Elapsed > timeout)
                    throw new System.ServiceProcess.TimeoutException(string.Format("{0} did not become {1} within {2}.", _Name, desiredStatus, timeout));
            }
        }
    }
}
