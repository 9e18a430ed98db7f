using System;
using System.Data.SqlClient;
using System.Data;
using MySql.Data.MySqlClient;

namespace Melralia.BravoVex.ICubeDev.DzKeyLockDotNet
{
    /// <summary>
    /// Opens SQL Server or MariaDB connections from one set of settings, and reads or writes the
    /// key lock columns of SDBCFG. Database errors are caught, logged, appended to Program._Message
    /// and reported through the return value.
    /// </summary>
    class DBConnection
    {
        private Provider _Provider = Provider.MSSQL;
        private String _Server = String.Empty;
        private int _Port = 0;
        private String _DBName = String.Empty;
        private String _ID = String.Empty;
        private String _Pass = String.Empty;

        public enum Provider
        {
            MSSQL,
            MariaDB,
        }

        public Provider PROVIDER { get { return _Provider; } set { _Provider = value; } }
        public String Server { get { return _Server; } set { _Server = value; } }
        /// <summary>
        /// GetConnectionString never reads _Port, so setting this property does not change the
        /// connection.
        /// </summary>
        public int Port { get { return _Port; } set { _Port = value; } }
        public String DBName { get { return _DBName; } set { _DBName = value; } }
        public String ID { get { return _ID; } set { _ID = value; } }
        public String Pass { get { return _Pass; } set { _Pass = value; } }

        /// <summary>
        /// Port is left at 0 here. A port for MariaDB is taken from the server string instead.
        /// </summary>
        public DBConnection(Provider provider, String server, String dbName, String id, String pass)
        {
            _Provider = provider;
            _Server = server;
            _DBName = dbName;
            _ID = id;
            _Pass = pass;
        }

        /// <summary>
        /// Opens and immediately closes a connection. A failure is logged with the provider name
        /// and returns false.
        /// </summary>
        public Boolean ConnectionTest()
        {
            // A provider value outside the enum skips both branches and returns true without
            // connecting.
            if (_Provider == Provider.MSSQL)
            {
                try
                {
                    using (SqlConnection conn = new SqlConnection(GetConnectionString()))
                    {
                        // Open checks that the server is reachable, the login is accepted and the
                        // database exists.
                        conn.Open();
                    }
                }
                catch (Exception ex)
                {
                    String dbPrdName = String.Format("[DB] {0} {1}", "MS-SQL", Program._ResourceManager.GetString("FailConnectMsg"));
                    Program._Message.AppendLine(dbPrdName);
                    Util.WriteLog(ex, dbPrdName);
                    return false;
                }
            }
            else if (_Provider == Provider.MariaDB)
            {
                try
                {
                    using (MySqlConnection conn = new MySqlConnection(GetConnectionString()))
                    {
                        conn.Open();
                    }
                }
                catch (Exception ex)
                {
                    String dbPrdName = String.Format("[DB] {0} {1}", "Maria", Program._ResourceManager.GetString("FailConnectMsg"));
                    Program._Message.AppendLine(dbPrdName);
                    Util.WriteLog(ex, dbPrdName);
                    return false;
                }
            }

            return true;
        }

        public String GetConnectionString()
        {
            System.Text.StringBuilder sbConString = new System.Text.StringBuilder();

            if (_Provider == Provider.MSSQL)
            {
                sbConString.Append(string.Format(@"SERVER={0};DATABASE={1};USER ID={2};PASSWORD={3};", _Server, _DBName, _ID, _Pass));
            }
            else if (_Provider == Provider.MariaDB)
            {
                string server = _Server;
                string port = string.Empty;
                // For MariaDB a server given as "host,port" is split into Server and Port, e.g.
                // "db1, 3307" becomes Server=db1;Port=3307. With more than one comma the value is
                // passed through unchanged. SQL Server accepts the comma form natively, so the
                // MSSQL string uses it as is.
                if (server.Contains(","))
                {
                    var split = server.Split(',');
                    if(split.Length == 2 )
                    {
                        server = split[0].Trim();
                        port   = split[1].Trim();
                    }
                }

                
                // Uid and Pwd are the MySqlConnection names for the user and password keys.
                sbConString.Append(string.Format(@"Server={0};Database={1};Uid={2};Pwd={3};", server, _DBName, _ID, _Pass));
                // Port is appended only when one was parsed from the server string.
                if (port.Length > 0) sbConString.Append(string.Format(@"Port={0};", port));
            }

            return sbConString.ToString();
        }

        /// <summary>
        /// Returns the configuration rows, or null on any error or an unrecognised provider.
        /// </summary>
        public DataTable GetKEY_LOCK()
        {
            DataTable dt = null;

            if (_Provider == Provider.MSSQL)
            {
                try
                {
                    // CUR_TIME is taken from the database server's clock, formatted as yyyy-mm-dd
                    // hh:mi:ss so both providers return the same text layout.
                    string szSQL = "SELECT KEY_LOCK_NB, MOD_CNT_ENC, CONVERT(VARCHAR, GETDATE(), 120) AS CUR_TIME FROM SDBCFG";

                    using (SqlConnection conn = new SqlConnection(GetConnectionString()))
                    {
                        conn.Open();

                        using (SqlDataAdapter Adapter = new SqlDataAdapter(szSQL, conn))
                        {
                            dt = new DataTable();
                            // Fill adds one row per SDBCFG row. An empty table still comes back
                            // with its columns and no rows, so null here always means the query
                            // failed.
                            Adapter.Fill(dt);

                            // The table is returned after the using blocks dispose the adapter and
                            // connection; the filled DataTable stays usable.
                            return dt;
                        }
                    }
                }
                catch (Exception ex)
                {
                    String logMsg = String.Format("[DB] {0}", Program._ResourceManager.GetString("FailDBSelectMsg"));
                    Program._Message.AppendLine(logMsg);
                    Util.WriteLog(ex, logMsg);
                    // Only select failures also go to the window log. Connection test and update
                    // failures do not.
                    Util.WriteWindowLog("DB Connection failed.");
                    return null;
                }
            }
            else if (_Provider == Provider.MariaDB)
            {
                try
                {
                    // Same columns and time format as the SQL Server query.
                    string szSQL = "SELECT KEY_LOCK_NB, MOD_CNT_ENC, DATE_FORMAT(NOW(), '%Y-%m-%d %H:%i:%s') AS CUR_TIME FROM SDBCFG";

                    using (MySqlConnection conn = new MySqlConnection(GetConnectionString()))
                    {
                        conn.Open();

                        using (MySqlDataAdapter Adapter = new MySqlDataAdapter(szSQL, conn))
                        {
                            dt = new DataTable();
                            Adapter.Fill(dt);

                            return dt;
                        }
                    }
                }
                catch (Exception ex)
                {
                    String logMsg = String.Format("[DB] {0}", Program._ResourceManager.GetString("FailDBSelectMsg"));
                    Program._Message.AppendLine(logMsg);
                    Util.WriteLog(ex, logMsg);
                    Util.WriteWindowLog("DB Connection failed.");
                    return null;
                }
            }

            return null;
        }

        /// <summary>
        /// Writes the licence number and date to the configuration table. Null arguments are stored
        /// as empty strings.
        /// </summary>
        public bool SetKEY_LOCK(string keyNB, string keyDt)
        {
            // There is no WHERE clause, so every row of SDBCFG receives the same values.
            String szSQL = "UPDATE SDBCFG SET KEY_LOCK_NB = @keyNB, KEY_LOCK_DT = @keyDt";

            // Both clients accept the same @ parameter names, so one statement text serves both
            // providers.
            if (_Provider == Provider.MSSQL)
            {
                try
                {
                    using (SqlConnection conn = new SqlConnection(GetConnectionString()))
                    {
                        conn.Open();

                        using (SqlCommand spCmd = new SqlCommand(szSQL, conn))
                        {
                            // An empty string sets the column to '' rather than NULL.
                            spCmd.Parameters.AddWithValue("@keyNB", keyNB ?? string.Empty);
                            spCmd.Parameters.AddWithValue("@keyDt", keyDt ?? string.Empty);
                            spCmd.ExecuteNonQuery();
                            // Returns true whenever the statement runs, even if it affected no
                            // rows.
                            return true;
                        }
                    }
                }
                catch (Exception ex)
                {
                    String logMsg = String.Format("[DB] {0}", Program._ResourceManager.GetString("FailDBUpdateMsg"));
                    Program._Message.AppendLine(logMsg);
                    Util.WriteLog(ex, logMsg);
                    return false;
                }
            }
            else if (_Provider == Provider.MariaDB)
            {
                try
                {
                    using (MySqlConnection conn = new MySqlConnection(GetConnectionString()))
                    {
                        conn.Open();

                        using (MySqlCommand spCmd = new MySqlCommand(szSQL, conn))
                        {
                            spCmd.Parameters.AddWithValue("@keyNB", keyNB ?? string.Empty);
                            spCmd.Parameters.AddWithValue("@keyDt", keyDt ?? string.Empty);
                            // As with MSSQL, this returns true once the statement runs, whatever
                            // the affected row count.
                            spCmd.ExecuteNonQuery();
                            return true;
                        }
                    }
                }
                catch (Exception ex)
                {
                    String logMsg = String.Format("[DB] {0}", Program._ResourceManager.GetString("FailDBUpdateMsg"));
                    Program._Message.AppendLine(logMsg);
                    Util.WriteLog(ex, logMsg);
                    return false;
                }
            }

            // Reached only for a provider other than MSSQL or MariaDB.
            return false;
        }
    }
}
