/*
 * Console entry point that reads a hardware key lock, loads database settings from the registry,
 * and stores an encoded timestamp for the key in the database. Progress lines build up in the
 * shared _Message buffer, and on each normal exit the whole text is sent once over a named pipe,
 * ending with a [RESULT] line of OK, FAIL or KEY. The key must be read before LoadConfig runs,
 * because only LoadConfig creates _DBConnection, which the later query and update use. Any
 * exception that escapes these steps is written to the log file instead of being sent.
 */
using System;
using System.Text;
using System.Threading;
using Microsoft.Win32;
using System.Globalization;

namespace Melralia.BravoVex.ICubeDev.DzKeyLockDotNet
{
    class Program
    {
        #region Members

        /// <summary>
        /// Passed to the encoder as its gaptime argument: 300 seconds is five minutes.
        /// </summary>
        private static readonly int _TIME_SEC_CLIENT = 300;
        private static DBConnection _DBConnection = null;
        private static bool _IsStart = false;

        /// <summary>
        /// This parent key is read only for the UI language; the product settings live in the child
        /// key below it.
        /// </summary>
        private static readonly string _RegkeyLangString = @"Software\MelraliaDASS\DzKeyLockProduct";
        private static readonly string _RegkeyString = @"Software\MelraliaDASS\DzKeyLockProduct\NEOI3_NET";
        private static readonly string _PRODUCT_CODE = "NEO I3";
        /// <summary>
        /// Capacity of each StringBuilder handed to a native call for its output.
        /// </summary>
        private static readonly int _ENCRYPT_MAX_LENGTH = 255;
        /// <summary>
        /// With -S, a failed key read is retried up to _RETRY times, waiting _RETRY_SEC seconds
        /// before each try, so at most 3 × 3 = 9 seconds are spent waiting.
        /// </summary>
        private static readonly int _RETRY = 3;
        private static readonly int _RETRY_SEC = 3;
        /// <summary>
        /// Holds the localised message texts; lookups follow the UI culture that Main may switch to
        /// English.
        /// </summary>
        internal static System.Resources.ResourceManager _ResourceManager = new System.Resources.ResourceManager("Melralia.BravoVex.ICubeDev.DzKeyLockDotNet.Properties.Resources", System.Reflection.Assembly.GetExecutingAssembly());
        /// <summary>
        /// Internal so other classes in the assembly can append to it. Main searches it for "[S/W]"
        /// after a failed key read and sends its full text at exit.
        /// </summary>
        internal static StringBuilder _Message = new StringBuilder();

        #endregion

        #region Methods

        static void Main(string[] args)
        {
            try
            {
                // ToUpper makes the match case-insensitive, so "-s" and "-S" both set start mode;
                // every argument after the first is ignored.
                if (args != null && args.Length > 0 && args[0].ToUpper().Equals("-S"))
                {
                    _IsStart = true;
                }

                // Language
                try
                {
                    // Any registry failure, including a language value stored as something other
                    // than an integer, is swallowed, so the default UI culture stays in place.
                    RegistryKey rk = Registry.LocalMachine.OpenSubKey(_RegkeyLangString, true);
                    if (rk != null)
                    {
                        object value = rk.GetValue("language");
                        if (value != null && (int)value == (int)LangType.ENGLISH)
                        {
                            Thread.CurrentThread.CurrentUICulture = new CultureInfo("en-US");
                        }
                    }
                }
                catch { }

                // If the first read fails, retries happen only in start mode and only when
                // _Message holds no "[S/W]" text; otherwise the run ends at once with FAIL.
                if (KeyLock.ReadKeyLock() == false)
                {
                    bool bRet = false;
                    if (_IsStart == true && _Message.ToString().Contains("[S/W]") == false)
                    {
                        for (int i = 0; i < _RETRY; ++i)
                        {
                            System.Threading.Thread.Sleep(TimeSpan.FromSeconds(_RETRY_SEC));

                            if (KeyLock.ReadKeyLock() == true)
                            {
                                bRet = true;
                                break;
                            }
                        }
                    }

                    if (bRet == false)
                    {
                        _Message.AppendLine(string.Format("[RESULT] FAIL"));
                        Util.SendMessage(_Message.ToString());
                        return;
                    }
                }

                string sKeyLock = KeyLock.GetKeyLock();
                // The key text must be exactly 13 characters long; null, empty or any other length
                // ends the run with FAIL.
                if (string.IsNullOrEmpty(sKeyLock) || sKeyLock.Length != 13)
                {
                    _Message.AppendLine(string.Format("[KEY] {0}", _ResourceManager.GetString("WrongKeyMsg")));
                    _Message.AppendLine(string.Format("[RESULT] FAIL"));
                    Util.SendMessage(_Message.ToString());
                    return;
                }

                // Missing or unreadable registry settings produce the KEY result, not FAIL.
                if (LoadConfig() == false)
                {
                    _Message.AppendLine(string.Format("[RESULT] KEY"));
                    Util.SendMessage(_Message.ToString());
                    return;
                }

                // Only the CUR_TIME column of the first row is used; a null or empty table also
                // gives KEY.
                System.Data.DataTable dt = _DBConnection.GetKEY_LOCK();
                if (dt == null || dt.Rows.Count <= 0)
                {
                    _Message.AppendLine(string.Format("[RESULT] KEY"));
                    _Message.AppendLine(string.Format("[DB] {0}", _ResourceManager.GetString("FailDBSelectMsg")));
                    Util.SendMessage(_Message.ToString());
                    return;
                }

                StringBuilder encryptResult = new StringBuilder(_ENCRYPT_MAX_LENGTH);
                // The time comes from the database query, not the local clock, and is encoded with
                // the key and the 300-second gap.
                CryptoDateTime.EncodeKeyLock(dt.Rows[0]["CUR_TIME"].ToString(), sKeyLock, _TIME_SEC_CLIENT, encryptResult);
                // Single quotes are doubled before storing, which is the escaping that SQL string
                // literals need.
                _DBConnection.SetKEY_LOCK(sKeyLock, encryptResult.ToString().Replace("'", "''"));

                _Message.AppendLine(string.Format("[DB] '{0}' {1}", _DBConnection.Server, _ResourceManager.GetString("SuccessDBMsg")));
                _Message.AppendLine(string.Format("[RESULT] OK"));
                Util.SendMessage(_Message.ToString());
            }
            catch (Exception e)
            {
                // On this path the exception is only logged; nothing is sent over the pipe.
                Util.WriteLog("[PROCESS] 오류가 발생했습니다.\r\n" + e.Message);
            }
        }

        /// <summary>
        /// Reads five values from the product registry key and builds the shared _DBConnection.
        /// Returns false, leaving _DBConnection unset, if the key or any value is absent, or if a
        /// cast or the constructor throws.
        /// </summary>
        private static bool LoadConfig()
        {
            try
            {
                RegistryKey rk = Registry.LocalMachine.OpenSubKey(_RegkeyString, true);
                if (rk == null) return false;

                int nServerType = 0;
                string sServer = string.Empty;
                string sCatalog = string.Empty;
                string sUserID = string.Empty;
                string sPasswd = string.Empty;

                // Every name must exist; the first missing one returns false before any connection
                // is built.
                string[] key = { "server_type", "server", "catalog", "userID", "password" };
                foreach (var k in key)
                {
                    object value = rk.GetValue(k);
                    if (value == null) return false;

                    // server_type must be stored as a DWORD and the others as strings, or the cast
                    // throws and the catch returns false.
                    if (k.Equals("server_type")) nServerType = (int)value;
                    else if (k.Equals("server")) sServer = (string)value;
                    else if (k.Equals("catalog")) sCatalog = (string)value;
                    else if (k.Equals("userID")) sUserID = (string)value;
                    else if (k.Equals("password"))
                    {
                        StringBuilder ret = new StringBuilder(_ENCRYPT_MAX_LENGTH);
                        // The stored password is decrypted with the product code as the key; the
                        // plain text is passed only to the connection.
                        CryptoDateTime.DecryptPassword((string)value, _PRODUCT_CODE, ret);
                        sPasswd = ret.ToString();
                    }
                }

                // The integer read from the registry is cast to the DBConnection.Provider enum.
                _DBConnection = new DBConnection((DBConnection.Provider)nServerType, sServer, sCatalog, sUserID, sPasswd);
                return true;
            }
            catch(Exception e)
            {
                // Printed to the console rather than logged; Main then reports KEY.
                Console.WriteLine("[DB] 정보가 올바르지 않습니다. DB 정보 설정해 주십시오.\r\n" + e.Message);
                return false;
            }
        }

        #endregion
    }
}
