extern alias keycheck;
extern alias service;
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using ICSharpCode.SharpZipLib.Zip;
using Microsoft.Win32;
using Xunit;
using KeyCheck = keycheck::Melralia.BravoVex.ICubeDev.DzKeyLockDotNet;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// The one output folder that holds the four programs, the stand-ins and these tests.
    /// </summary>
    static class Bin
    {
        public static readonly string Folder = Path.GetDirectoryName(typeof(Bin).Assembly.Location);
        public const string Product = @"Software\MelraliaDASS\DzKeyLockProduct";
        public const string Config = Product + @"\NEOI3_NET";

        public static string Log()
        {
            // One log file per local day, read as UTF-16; a missing file reads as empty, so a mark
            // of 0 still works.
            string file = Path.Combine(Folder, "Log", DateTime.Now.ToString("yyyy-MM-dd") + ".log");
            return File.Exists(file) ? File.ReadAllText(file, Encoding.Unicode) : string.Empty;
        }

        /// <summary>
        /// What the programs logged while the action ran.
        /// </summary>
        public static string LogOf(Action action)
        {
            // The mark is a character count of today's log, and the result is everything appended
            // after it.
            int mark = Log().Length;
            action();
            return Log().Substring(mark);
        }

        public static int Count(string text, string part)
        {
            int count = 0;
            // The search restarts one character after each hit, so overlapping hits count: "aa" in
            // "aaa" gives 2.
            for (int i = text.IndexOf(part, StringComparison.Ordinal); i >= 0; i = text.IndexOf(part, i + 1, StringComparison.Ordinal))
                count++;
            return count;
        }

        public static Process Start(string file, string args, string language = null)
        {
            ProcessStartInfo info = new ProcessStartInfo(file, args);
            info.UseShellExecute = false;
            info.WorkingDirectory = Folder;
            // LC_ALL sets only the child's locale, for example "C" to keep the system language out
            // of a test.
            if (language != null)
                info.EnvironmentVariables["LC_ALL"] = language;
            return Process.Start(info);
        }

        /// <summary>
        /// Runs the key check as a user would and waits for it; returns the seconds it took.
        /// </summary>
        public static double RunKeyCheck(string args, string language = null)
        {
            Stopwatch watch = Stopwatch.StartNew();
            using (Process process = Start(Path.Combine(Folder, "DzKeyLockDotNetConsole.exe"), args, language))
                Assert.True(process.WaitForExit(60000));
            return watch.Elapsed.TotalSeconds;
        }

        public static bool WaitFor(Func<bool> condition, int timeoutMs = 20000)
        {
            // Polls every 100 ms and gives false on timeout instead of throwing, so callers assert
            // on the result.
            for (Stopwatch watch = Stopwatch.StartNew(); watch.ElapsedMilliseconds < timeoutMs; Thread.Sleep(100))
            {
                if (condition())
                    return true;
            }
            return false;
        }

        public static void SetRegistry(string key, string name, object value)
        {
            // CreateSubKey also makes the key if it is absent; a null value removes the name, with
            // no error when it is already gone.
            using (RegistryKey rk = Registry.LocalMachine.CreateSubKey(key))
            {
                if (value == null)
                    rk.DeleteValue(name, false);
                else
                    rk.SetValue(name, value);
            }
        }

        public static object Call(object target, string method, params object[] args)
        {
            // A Type as target means a static member. The lookup is by name only, so the method
            // must exist under that name and not be overloaded.
            Type type = target as Type ?? target.GetType();
            MethodInfo info = type.GetMethod(method, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static);
            try
            {
                return info.Invoke(target is Type ? null : target, args);
            }
            catch (TargetInvocationException e)
            {
                // Rethrows the method's own exception, so asserts see it rather than the
                // reflection wrapper.
                throw e.InnerException;
            }
        }

        public static T Field<T>(object target, string name)
        {
            Type type = target as Type ?? target.GetType();
            return (T)type.GetField(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static).GetValue(target is Type ? null : target);
        }
    }

    /// <summary>
    /// The services as the README starts them: mono-service, its default lock file holding the
    /// process id.
    /// </summary>
    static class Services
    {
        public const string Main = "DzKeyLockDotNetService";
        public const string Update = "DzKeyLockDotNetUpdateService";

        /// <summary>
        /// The process id in the service's lock file, 0 while it has none.
        /// </summary>
        public static int Id(string name)
        {
            string lockFile = Path.Combine(Path.GetTempPath(), name + ".exe.lock");
            int id;
            try
            {
                // Unlike the stub, this does not check that the process lives: a lock file that
                // outlived its service still gives its id.
                return int.TryParse(File.ReadAllText(lockFile).Trim(), out id) ? id : 0;
            }
            catch (IOException)
            {
                return 0;
            }
        }

        /// <summary>
        /// Whether the process has its handler for SIGTERM set, as the services' ServiceController reads it;
        /// mono-service sets its handlers only after the service's OnStart, and a signal before then ends
        /// the service with its lock file left.
        /// </summary>
        public static bool TakesSignals(int id)
        {
            // Asks the services' own ServiceController through reflection, so tests and services
            // judge readiness the same way.
            return (bool)Bin.Call(typeof(service::Melralia.BravoVex.ICubeDev.DzKeyLockDotNet.DzKeyLockDotNetService).Assembly.GetType("System.ServiceProcess.ServiceController"), "TakesStop", id);
        }

        public static void Signal(int id, string signal)
        {
            // The wait's result is ignored: after 20 seconds the signal is sent anyway.
            Bin.WaitFor(() => TakesSignals(id));
            using (Process kill = Process.Start("kill", string.Format("-{0} {1}", signal, id)))
                kill.WaitForExit();
        }

        /// <summary>
        /// Whether a service logs its start after the log's mark.
        /// </summary>
        public static bool Started(int mark)
        {
            return Bin.WaitFor(() => Bin.Log().Substring(mark).Contains("service is started."));
        }

        public static int Start(string name)
        {
            // The mark is taken before launching so the start message cannot fall before it.
            int mark = Bin.Log().Length;
            using (Process launcher = Bin.Start("mono-service", string.Format("-d:{0} {1}.exe", Bin.Folder, name)))
                launcher.WaitForExit();
            Assert.True(Started(mark));
            // The id is read again once handlers are set, so callers can signal it at once.
            Assert.True(Bin.WaitFor(() => TakesSignals(Id(name))));
            return Id(name);
        }

        /// <summary>
        /// Whether a process runs whose command line matches the pattern.
        /// </summary>
        public static bool Runs(string pattern)
        {
            ProcessStartInfo info = new ProcessStartInfo("pgrep", "-f " + pattern);
            info.UseShellExecute = false;
            info.RedirectStandardOutput = true;
            using (Process pgrep = Process.Start(info))
            {
                // Output is drained before waiting so that pgrep can never block on a full pipe.
                pgrep.StandardOutput.ReadToEnd();
                pgrep.WaitForExit();
                // pgrep exits with 0 only when at least one process matches.
                return pgrep.ExitCode == 0;
            }
        }

        /// <summary>
        /// Stops both services, and the key check and the window that they started.
        /// </summary>
        public static void StopAll()
        {
            foreach (string name in new[] { Main, Update })
            {
                if (Id(name) != 0)
                    Signal(Id(name), "TERM");
                // The lock file goes only once the service has ended, so its absence marks the
                // stop.
                Assert.True(Bin.WaitFor(() => Id(name) == 0));
            }
            // "(Console)?" matches both programs; "[.]" is a literal dot.
            using (Process kill = Process.Start("pkill", "-f \"DzKeyLockDotNet(Console)?[.]exe\""))
                kill.WaitForExit();
            Assert.True(Bin.WaitFor(() => !Runs("DzKeyLockDotNet(Console)?[.]exe")));
        }
    }

    /// <summary>
    /// Reads what the key check reports over its pipe, as the window does.
    /// </summary>
    static class Report
    {
        public static string Receive(Action send, int timeoutMs = 30000)
        {
            string message = null;
            Thread reader = new Thread(() =>
            {
                try
                {
                    using (KeyCheck.NamedPipe server = KeyCheck.NamedPipe.CreateServer("DzkeyLockDotNet", KeyCheck.PipeDirection.PIPE_ACCESS_DUPLEX))
                    {
                        server.WaitForConnection();
                        message = server.ReadString();
                    }
                }
                catch (IOException e)
                {
                    // A pipe error becomes the result, so a failing assert shows its text.
                    message = e.Message;
                }
            });
            reader.Start();
            send();
            if (!reader.Join(timeoutMs))
            {
                // On timeout, an empty message is sent to our own pipe to release the reader, so
                // Join cannot hang.
                KeyCheck.Util.SendMessage(string.Empty);
                reader.Join();
            }
            return message;
        }
    }

    /// <summary>
    /// One WinForms thread for all the window tests, with its message loop running.
    /// </summary>
    static class Ui
    {
        /// <summary>
        /// The thread starts once, on first use of Ui, and serves every window test.
        /// </summary>
        private static readonly Control _Marshal = StartThread();

        private static Control StartThread()
        {
            Control control = null;
            ManualResetEventSlim ready = new ManualResetEventSlim();
            Thread thread = new Thread(() =>
            {
                control = new Control();
                // The handle must exist before Invoke or BeginInvoke can marshal to this thread.
                control.CreateControl();
                ready.Set();
                Application.Run();
            });
            // A background thread, so the running message loop does not keep the test process
            // alive.
            thread.IsBackground = true;
            // WinForms needs a single-threaded apartment.
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            ready.Wait();
            return control;
        }

        public static T Run<T>(Func<T> func)
        {
            return (T)_Marshal.Invoke(func);
        }

        public static void Run(Action action)
        {
            _Marshal.Invoke(action);
        }

        public static void Post(Action action)
        {
            _Marshal.BeginInvoke(action);
        }

        public static bool WaitFor(Func<bool> condition, int timeoutMs = 15000)
        {
            // The condition runs on the UI thread, since forms may be touched only there.
            return Bin.WaitFor(() => Run(condition), timeoutMs);
        }

        public static T OpenForm<T>() where T : Form
        {
            T found = null;
            // Gives null when no form of that type opens within the timeout.
            WaitFor(() => (found = FindForm(typeof(T).Name) as T) != null);
            return found;
        }

        private static Form FindForm(string typeName)
        {
            foreach (Form form in Application.OpenForms)
            {
                if (form.GetType().Name == typeName)
                    return form;
            }
            return null;
        }

        /// <summary>
        /// Clicks on the UI thread and returns the text of the message box that the click shows,
        /// closing it.
        /// </summary>
        public static string MessageBoxText(Action click)
        {
            // Posted, not invoked: the message box is modal, and Invoke would wait until it
            // closed.
            Post(click);
            string text = null;
            WaitFor(() =>
            {
                Form box = FindForm("MessageBoxForm");
                if (box == null)
                    return false;
                // The text is read from the box's private field msgbox_text.
                text = Bin.Field<string>(box, "msgbox_text");
                box.Close();
                return true;
            });
            return text;
        }
    }

    /// <summary>
    /// The update server's stand-in (stubs/update_server.py) serving a new folder; the programs
    /// reach it as their proxy.
    /// </summary>
    sealed class UpdateServer : IDisposable
    {
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "dzupdate-" + Guid.NewGuid().ToString("N"));
        private readonly Process _Process;
        private readonly StringBuilder _Requests = new StringBuilder();
        private readonly IWebProxy _Proxy = WebRequest.DefaultWebProxy;

        public UpdateServer()
        {
            Directory.CreateDirectory(Folder);
            // Port 0 lets the system pick a free port; the listener is stopped so the script can
            // bind it.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();

            string script = Path.Combine(Bin.Folder, "..", "stubs", "update_server.py");
            ProcessStartInfo info = new ProcessStartInfo("python3", string.Format("-u \"{0}\" \"{1}\" {2}", script, Folder, port));
            info.UseShellExecute = false;
            info.RedirectStandardError = true;
            _Process = Process.Start(info);
            // The script logs each request to stderr; Requests is built from these lines.
            _Process.ErrorDataReceived += (s, e) => { lock (_Requests) _Requests.AppendLine(e.Data); };
            _Process.BeginErrorReadLine();

            // Waits up to 5 seconds (50 × 100 ms) for the port to accept, then goes on regardless.
            for (int i = 0; i < 50; i++, Thread.Sleep(100))
            {
                try
                {
                    using (new TcpClient("127.0.0.1", port))
                        break;
                }
                catch (SocketException) { }
            }
            // Sets the proxy only for this process, so only calls made in the test process,
            // through Bin.Call, reach the server; Dispose restores it.
            WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:" + port);
        }

        public string Requests
        {
            get { lock (_Requests) return _Requests.ToString(); }
        }

        /// <summary>
        /// Serves a zip of the given entries (name, text or bytes, ...) at the URL's path.
        /// </summary>
        public void PutZip(string url, DateTime date, params object[] entries)
        {
            // The URL's path, less its leading slash, is the file's place under Folder.
            string file = Path.Combine(Folder, new Uri(url).AbsolutePath.TrimStart('/'));
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            using (ZipOutputStream zip = new ZipOutputStream(File.Create(file)))
            {
                // Entries come in name and content pairs, so their count must be even.
                for (int i = 0; i < entries.Length; i += 2)
                {
                    zip.PutNextEntry(new ZipEntry((string)entries[i]));
                    // Bytes are written as given; a string is written as UTF-8.
                    byte[] bytes = entries[i + 1] as byte[] ?? Encoding.UTF8.GetBytes((string)entries[i + 1]);
                    zip.Write(bytes, 0, bytes.Length);
                }
            }
            // The date is set after the zip is closed, since the writing would otherwise change it
            // again.
            File.SetLastWriteTime(file, date);
        }

        public void Dispose()
        {
            WebRequest.DefaultWebProxy = _Proxy;
            _Process.Kill();
            _Process.WaitForExit();
            Directory.Delete(Folder, true);
        }
    }
}
