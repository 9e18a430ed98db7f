extern alias update;
using System;
using System.IO;
using Xunit;
using Update = update::Melralia.BravoVex.ICubeDev.DzKeyLockDotNet;

namespace Tests
{
    public class UpdateServiceTests
    {
        private const string Manifest = "http://update.example/dzupdate/duzonmaria/duzonmaria.xml.zip";

        private static string FileInfo(string name, DateTime date)
        {
            return string.Format("<fileinfo name=\"{0}\"><path>MariaKeyManager</path><date>{1:yyyy-MM-dd HH:mm:ss}</date></fileinfo>", name, date);
        }

        [Fact]
        public void TheUpdateComparesEachListedFileAndDeletesTheManifest()
        {
            string xml = Path.Combine(Bin.Folder, "duzonmaria.xml");
            using (UpdateServer server = new UpdateServer())
            {
                try
                {
                    // every listed file is newer here: nothing to do
                    server.PutZip(Manifest, DateTime.Now, "duzonmaria.xml", "<files>" + FileInfo("DzKeyLockDotNetConsole.exe", DateTime.Now.AddYears(-1)) + FileInfo("DzKeyLockDotNet.exe", DateTime.Now.AddYears(-1)) + "</files>");
                    Assert.Equal(string.Empty, Bin.LogOf(() => Bin.Call(new Update.DzKeyLockDotNetUpdateService(), "Update")));
                    Assert.False(File.Exists(xml));
                    Assert.False(File.Exists(xml + ".zip"));

                    // a missing file is due: the main service must be stopped first, which Mono's
                    // ServiceController cannot do
                    server.PutZip(Manifest, DateTime.Now, "duzonmaria.xml", "<files>" + FileInfo("DzKeyLockMissing.dll", DateTime.Now.AddYears(-1)) + "</files>");
                    Assert.Contains("The method or operation is not implemented.", Bin.LogOf(() => Bin.Call(new Update.DzKeyLockDotNetUpdateService(), "Update")));
                    Assert.DoesNotContain("DzKeyLockMissing.dll.zip", server.Requests);
                }
                finally
                {
                    File.Delete(xml);
                    File.Delete(xml + ".zip");
                }
                Assert.Equal(2, Bin.Count(server.Requests, "\"GET http://update.example/dzupdate/duzonmaria/duzonmaria.xml.zip"));
            }
        }
    }
}
