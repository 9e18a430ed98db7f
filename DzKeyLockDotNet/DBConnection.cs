/*
 * Holds the settings for one SQL Server or MariaDB connection, builds the provider-specific
 * connection string from them, and can test it by opening a real connection. ConnectionTest calls
 * GetConnectionString, so the fields must be set, through the constructor or the setters, before
 * testing. Failures are reported to the user in a message box, with localized texts from
 * Program._ResourceManager.
 */
using System;
using System.Data.SqlClient;
using System.Text;
using System.Windows.Forms;
using MySql.Data.MySqlClient;

namespace Melralia.BravoVex.ICubeDev.DzKeyLockDotNet
{
    internal class DBConnection
    {
        public enum Provider : int
        {
            MSSQL = 0,
            MariaDB = 1,
        }

        private Provider _Provider = Provider.MSSQL;
        private string _Server = string.Empty;
        private int _Port = 0;
        private string _DBName = string.Empty;
        private string _ID = string.Empty;
        private string _Pass = string.Empty;

        public Provider PROVIDER
        {
            get { return _Provider; }
            set { _Provider = value; }
        }

        public string Server
        {
            get { return _Server; }
            set { _Server = value; }
        }

        public int Port
        {
            get { return _Port; }
            set { _Port = value; }
        }

        public string DBName
        {
            get { return _DBName; }
            set { _DBName = value; }
        }

        public string ID
        {
            get { return _ID; }
            set { _ID = value; }
        }

        public string Pass
        {
            get { return _Pass; }
            set { _Pass = value; }
        }

        public DBConnection(Provider provider, string server, string dbName, string id, string pass)
        {
            _Provider = provider;
            _Server = server;
            _DBName = dbName;
            _ID = id;
            _Pass = pass;
        }

        /// <summary>
        /// Returns false after showing a message if opening throws anything. Every exception is
        /// swallowed, so its cause is not passed on. A provider value outside the two known ones
        /// skips both branches and returns true without connecting.
        /// </summary>
        public bool ConnectionTest()
        {
            string message;

            if (_Provider == Provider.MSSQL)
            {
                try
                {
                    // The using block disposes the connection right after Open succeeds, so only
                    // reachability and login are checked.
                    using (SqlConnection connection = new SqlConnection(GetConnectionString()))
                    {
                        connection.Open();
                    }
                }
                catch
                {
                    message = string.Format("{0} {1}", "MS-SQL", Program._ResourceManager.GetString("FailConnectMsg"));
                    MessageBox.Show(message, Program._ResourceManager.GetString("ConfirmMsg"), MessageBoxButtons.OK, MessageBoxIcon.Hand);
                    return false;
                }
            }
            else if (_Provider == Provider.MariaDB)
            {
                try
                {
                    using (MySqlConnection connection = new MySqlConnection(GetConnectionString()))
                    {
                        connection.Open();
                    }
                }
                catch
                {
                    message = string.Format("{0} {1}", "Maria", Program._ResourceManager.GetString("FailConnectMsg"));
                    MessageBox.Show(message, Program._ResourceManager.GetString("ConfirmMsg"), MessageBoxButtons.OK, MessageBoxIcon.Hand);
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Builds the string for the chosen provider. For an unknown provider it returns an empty
        /// string.
        /// </summary>
        public string GetConnectionString()
        {
            StringBuilder builder = new StringBuilder();

            if (_Provider == Provider.MSSQL)
            {
                builder.Append(string.Format("SERVER={0};DATABASE={1};USER ID={2};PASSWORD={3};", _Server, _DBName, _ID, _Pass));
            }
            else if (_Provider == Provider.MariaDB)
            {
                // MariaDB takes the port as its own key, so a SQL Server style "host,port" value
                // in Server is split here.
                string host = _Server;
                string port = string.Empty;

                if (host.Contains(","))
                {
                    string[] parts = host.Split(new char[] { ',' });
                    // Only exactly one comma is handled. "db01, 3307" gives host "db01" and port
                    // "3307", while "a,b,c" keeps the whole text as host and adds no port.
                    if (parts.Length == 2)
                    {
                        host = parts[0].Trim();
                        port = parts[1].Trim();
                    }
                }

                builder.Append(string.Format("Server={0};Database={1};Uid={2};Pwd={3};", host, _DBName, _ID, _Pass));

                // An empty port, as from "db01,", adds no Port key, so the driver's default port
                // applies.
                if (port.Length > 0)
                    builder.Append(string.Format("Port={0};", port));
            }

            return builder.ToString();
        }
    }
}
