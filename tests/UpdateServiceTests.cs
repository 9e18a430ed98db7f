extern alias update;
using System;
using System.IO;
using Xunit;
using Update = update::Melralia.BravoVex.ICubeDev.DzKeyLockDotNet;

namespace Tests
{
    public class UpdateServiceTests
    {
        /// <summary>
        /// Manifest address; each Update call fetches it once, which the request count at the end
        /// relies on.
        /// </summary>
        private const string Manifest = "http://update.example/dzupdate/duzonmaria/duzonmaria.xml.zip";
        /// <summary>
        /// Base for listed files: a file with path "MariaKeyManager\docs" is served from Files +
        /// "docs/&lt;name&gt;.zip".
        /// </summary>
        private const string Files = "http://update.example/dzupdate/duzonmaria/FixedFolder/67/MariaKeyManager/";

        /// <summary>
        /// Builds one manifest entry. The date is written to the second, so a local file counts as
        /// older only when its time is earlier at that precision.
        /// </summary>
        private static string FileInfo(string name, string path, DateTime date)
        {
            return string.Format("<fileinfo name=\"{0}\"><path>{1}</path><date>{2:yyyy-MM-dd HH:mm:ss}</date></fileinfo>", name, path, date);
        }

        [Fact]
        public void TheUpdateComparesEachListedFileUpdatesTheNewerOnesAndDeletesTheManifest()
        {
            string xml = Path.Combine(Bin.Folder, "duzonmaria.xml");
            string notes = Path.Combine(Bin.Folder, "docs", "notes.txt");
            Directory.CreateDirectory(Path.GetDirectoryName(notes));
            using (UpdateServer server = new UpdateServer())
            {
                try
                {
                    // every listed file is newer here: nothing to do
                    server.PutZip(Manifest, DateTime.Now, "duzonmaria.xml", "<files>" + FileInfo("DzKeyLockDotNetConsole.exe", "MariaKeyManager", DateTime.Now.AddYears(-1)) + FileInfo("DzKeyLockDotNet.exe", "MariaKeyManager", DateTime.Now.AddYears(-1)) + "</files>");
                    // An empty log means no file was updated and no service was stopped.
                    Assert.Equal(string.Empty, Bin.LogOf(() => Bin.Call(new Update.DzKeyLockDotNetUpdateService(), "Update")));
                    Assert.False(File.Exists(xml));
                    Assert.False(File.Exists(xml + ".zip"));

                    // a newer file in a sub-path: the main service and the programs are stopped,
                    // the file put into its folder, and all started again
                    File.WriteAllText(notes, "old");
                    // A year back, so the listed date of one day ago is newer and the file gets
                    // replaced.
                    File.SetLastWriteTime(notes, DateTime.Now.AddYears(-1));
                    server.PutZip(Manifest, DateTime.Now, "duzonmaria.xml", "<files>" + FileInfo("notes.txt", "MariaKeyManager\\docs", DateTime.Now.AddDays(-1)) + "</files>");
                    server.PutZip(Files + "docs/notes.txt.zip", DateTime.Now, "notes.txt", "new");
                    // The main service must be running so the update has something to stop; its id
                    // is kept to prove the restart.
                    int id = Services.Start(Services.Main);
                    // Only log lines written after this mark count for this step.
                    int mark = Bin.Log().Length;
                    Bin.Call(new Update.DzKeyLockDotNetUpdateService(), "Update");

                    Assert.True(Services.Started(mark));
                    string logged = Bin.Log().Substring(mark);
                    Assert.Contains("The service is stopped.", logged);
                    Assert.Contains("notes.txt is Updated.", logged);
                    Assert.Equal("new", File.ReadAllText(notes));
                    Assert.NotEqual(0, Services.Id(Services.Main));
                    // A new process id shows the service was really restarted, not merely left
                    // running.
                    Assert.NotEqual(id, Services.Id(Services.Main));
                    Assert.True(Bin.WaitFor(() => Services.Runs("DzKeyLockDotNet[.]exe")));
                    Assert.False(File.Exists(xml));
                    Assert.False(File.Exists(xml + ".zip"));

                    // a newer file that the server lacks: the main service and the window run again all the same
                    server.PutZip(Manifest, DateTime.Now, "duzonmaria.xml", "<files>" + FileInfo("guide.txt", "MariaKeyManager\\docs", DateTime.Now.AddDays(-1)) + "</files>");
                    // The previous step restarted the service, so the id is read again.
                    id = Services.Id(Services.Main);
                    mark = Bin.Log().Length;
                    Bin.Call(new Update.DzKeyLockDotNetUpdateService(), "Update");

                    Assert.True(Services.Started(mark));
                    Assert.NotEqual(0, Services.Id(Services.Main));
                    Assert.NotEqual(id, Services.Id(Services.Main));
                    Assert.True(Bin.WaitFor(() => Services.Runs("DzKeyLockDotNet[.]exe")));
                }
                finally
                {
                    File.Delete(xml);
                    File.Delete(xml + ".zip");
                    Directory.Delete(Path.GetDirectoryName(notes), true);
                    Services.StopAll();
                }
                // One manifest request per Update call: three calls, three requests, even when no
                // file changes.
                Assert.Equal(3, Bin.Count(server.Requests, "\"GET http://update.example/dzupdate/duzonmaria/duzonmaria.xml.zip"));
            }
        }
    }
}
