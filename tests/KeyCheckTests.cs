extern alias keycheck;
using System;
using System.Data;
using System.Globalization;
using System.IO;
using MySql.Data.MySqlClient;
using Xunit;
using KeyCheck = keycheck::Melralia.BravoVex.ICubeDev.DzKeyLockDotNet;

namespace Tests
{
    /// <summary>
    /// The MariaDB database that the README prepares: database and user dzmaria, SDBCFG loaded.
    /// </summary>
    static class Database
    {
        public const string Password = "dzpass";

        public static KeyCheck.DBConnection Connection(string password)
        {
            return new KeyCheck.DBConnection(KeyCheck.DBConnection.Provider.MariaDB, "127.0.0.1, 3306", "dzmaria", "dzmaria", password);
        }
    }

    public class KeyCheckTests
    {
        private static string Text(string name, string culture = null)
        {
            // A null culture uses the current UI culture; "" gives the neutral resources.
            return KeyCheck.Program._ResourceManager.GetString(name, culture == null ? null : new CultureInfo(culture));
        }

        [Fact]
        public void WithNoKeyTheCheckReportsFailAndLogsIt()
        {
            string line = string.Format("[KEY] DKZ_IsConnected ({0})", Text("KeyDisconnectMsg"));
            string report = null;
            string logged = Bin.LogOf(() => report = Report.Receive(() => Bin.RunKeyCheck(string.Empty)));

            Assert.Equal(line + Environment.NewLine + "[RESULT] FAIL" + Environment.NewLine, report);
            Assert.Contains(line, logged);

            // with nobody listening the message is dropped and the check still ends
            Assert.True(Bin.RunKeyCheck(string.Empty) < 5);
        }

        [Fact]
        public void AtServiceStartTheCheckTriesThreeMoreTimes()
        {
            string logged = null;
            double seconds = 0;
            string report = Report.Receive(() => logged = Bin.LogOf(() => seconds = Bin.RunKeyCheck("-S")));

            // With -S the check runs once plus three retries: four attempts in the log and in the
            // report.
            Assert.Equal(4, Bin.Count(logged, "[KEY] DKZ_IsConnected"));
            Assert.Equal(4, Bin.Count(report, "[KEY] DKZ_IsConnected"));
            // The three retries together take at least 9 seconds.
            Assert.True(seconds >= 9);
        }

        [Fact]
        public void TheSoftwareKeyFileIsReadOnlyWithoutAHardwareKeyAndIsNotRetried()
        {
            string file = Path.Combine(Bin.Folder, "DzKeyLock.ims");
            File.WriteAllText(file, "not a key");
            try
            {
                double seconds = 0;
                string report = Report.Receive(() => seconds = Bin.RunKeyCheck("-S"));

                Assert.Equal(string.Format("[KEY][S/W] {0}", Text("FailSWkeyMsg")) + Environment.NewLine + "[RESULT] FAIL" + Environment.NewLine, report);
                // Under 9 seconds shows that the software key was not retried.
                Assert.True(seconds < 9);
                // A bad key file is only read, never deleted.
                Assert.True(File.Exists(file));
            }
            finally
            {
                File.Delete(file);
            }
        }

        [Fact]
        public void TheLanguageSettingSwitchesTheTextsToEnglish()
        {
            try
            {
                Bin.SetRegistry(Bin.Product, "language", 1);
                // The "C" locale keeps the system language out, so only the registry value picks
                // the texts.
                string english = Report.Receive(() => Bin.RunKeyCheck(string.Empty, "C"));
                Bin.SetRegistry(Bin.Product, "language", 0);
                string standard = Report.Receive(() => Bin.RunKeyCheck(string.Empty, "C"));

                Assert.Contains(Text("KeyDisconnectMsg", "en-US"), english);
                Assert.Contains(Text("KeyDisconnectMsg", ""), standard);
                // Without distinct texts, the two asserts above would prove nothing.
                Assert.NotEqual(Text("KeyDisconnectMsg", "en-US"), Text("KeyDisconnectMsg", ""));
            }
            finally
            {
                Bin.SetRegistry(Bin.Product, "language", null);
            }
        }

        [Fact]
        public void TheDatabaseGivesItsTimeAndTakesTheKey()
        {
            KeyCheck.DBConnection db = Database.Connection(Database.Password);

            DataTable dt = db.GetKEY_LOCK();
            Assert.Single(dt.Rows);
            DateTime now = DateTime.ParseExact(dt.Rows[0]["CUR_TIME"].ToString(), "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
            // Allows 5 minutes between the database's clock and the local one.
            Assert.True(Math.Abs((now - DateTime.Now).TotalMinutes) < 5);

            // The key carries the time of day so the row differs from the one a previous run left.
            string key = "DZS" + DateTime.Now.ToString("HHmmss") + "-123";
            Assert.True(db.SetKEY_LOCK(key, "it's a token"));
            using (MySqlConnection conn = new MySqlConnection(db.GetConnectionString()))
            {
                conn.Open();
                MySqlCommand cmd = new MySqlCommand("SELECT KEY_LOCK_NB, KEY_LOCK_DT FROM SDBCFG", conn);
                using (MySqlDataReader reader = cmd.ExecuteReader())
                {
                    Assert.True(reader.Read());
                    Assert.Equal(key, reader.GetString(0));
                    Assert.Equal("it's a token", reader.GetString(1));
                }
            }
        }

        [Fact]
        public void ADatabaseThatRefusesIsReported()
        {
            KeyCheck.DBConnection db = Database.Connection("wrong");
            // _Message is static and shared, so it is cleared to hold only this test's messages.
            KeyCheck.Program._Message.Clear();

            Assert.Null(db.GetKEY_LOCK());
            Assert.False(db.SetKEY_LOCK("DZS0000000000", "x"));
            Assert.False(db.ConnectionTest());

            string message = KeyCheck.Program._Message.ToString();
            Assert.Contains("[DB] " + Text("FailDBSelectMsg"), message);
            Assert.Contains("[DB] " + Text("FailDBUpdateMsg"), message);
            Assert.Contains("[DB] Maria " + Text("FailConnectMsg"), message);
        }

        [Fact]
        public void TheMariaDBServerSplitsIntoHostAndPort()
        {
            // For MariaDB, "host, port" with one comma gives Port=; any other server string stays
            // whole, and MSSQL keeps its comma form.
            Assert.Equal("Server=db1;Database=d;Uid=u;Pwd=p;Port=3307;", new KeyCheck.DBConnection(KeyCheck.DBConnection.Provider.MariaDB, "db1, 3307", "d", "u", "p").GetConnectionString());
            Assert.Equal("Server=a,b,c;Database=d;Uid=u;Pwd=p;", new KeyCheck.DBConnection(KeyCheck.DBConnection.Provider.MariaDB, "a,b,c", "d", "u", "p").GetConnectionString());
            Assert.Equal("SERVER=db1,1433;DATABASE=d;USER ID=u;PASSWORD=p;", new KeyCheck.DBConnection(KeyCheck.DBConnection.Provider.MSSQL, "db1,1433", "d", "u", "p").GetConnectionString());
        }
    }
}
