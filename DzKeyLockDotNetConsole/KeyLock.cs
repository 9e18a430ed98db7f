/*
 * Validates a license key, first through a native hardware key library and, when no hardware key
 * is connected, through an encoded key file beside the executable that must carry a MAC address of
 * this machine. ReadKeyLock runs a native handshake, checks connection and verification, reads a
 * 13-character string from the key's ROM and checks its format; on success it deletes any key file
 * and stores the string in _KEY_LOCK, which GetKeyLock returns afterwards. ReadSWKeyLock gathers
 * MAC addresses from WMI and from the network interfaces, falls back to a registry value when both
 * give none, and compares them with the MAC decoded from the file. Each checked failure appends a
 * message to Program._Message and returns false.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Resources;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace Melralia.BravoVex.ICubeDev.DzKeyLockDotNet
{
    public static class KeyLock
    {
        //3bytes: 16^5=1048576
        //C#에서는 x2, M2/M3, xp, U9, C3가 같은 BIT를 사용
        //ICUBE
        private const byte _P_ERP_X2_XP = 0x01;
        private const byte _P_ERP_M2_M3 = 0x02;
        private const byte _P_ERP_U = 0x04;
        private const byte _P_NEO_G7 = 0x08;

        private const byte _P_NEO_ICUBE = 0x10;
        private const byte _P_NEO_C3 = 0x20;
        private const byte _P_RESERVED2 = 0x40; //예약
        private const byte _P_RESERVED3 = 0x80; //예약

        //KeyLock
        [DllImport("DzKey.dll")]
        public static extern bool DKZ_IsConnected(int id);
        [DllImport("DzKey.dll")]
        public static extern bool DZK_Verify1(int id); //ID
        [DllImport("DzKey.dll")]
        public static extern bool DZK_Verify2(int id); //SUM
        [DllImport("DzKey.dll")]
        public static extern int DZK_VerifyAll(int id); //RunTime
        [DllImport("DzKey.dll")]
        public static extern bool DZK_VerifyRun(int id, IntPtr hwnd, long msg, int tm); //수동
        [DllImport("DzKey.dll")]
        public static extern bool DZK_VerifyStop(int id); //수동

        [DllImport("DzKey.dll")]
        public static extern bool DZK_WriteRom(int id, int adrs, StringBuilder dat, int len);
        [DllImport("DzKey.dll")]
        public static extern bool DZK_ReadRom(int id, int adrs, StringBuilder dat, int len);
        [DllImport("DzKey.dll")]
        public static extern StringBuilder DZK_ReadRom2(int id, int adrs, int len);

        [DllImport("DzKey.dll")]
        public static extern bool DZK_GetKey(byte[] key1);
        [DllImport("DzKey.dll")]
        public static extern bool DZK_VerifyDLL(byte[] key2);
        [DllImport("DzKey.dll")]
        public static extern bool DZK_SetID(int id, int pw);
        [DllImport("DzKey.dll")]
        public static extern int DZK_GetID(int pw);
        [DllImport("DzKey.dll")]
        public static extern bool DZK_WR(int pw, int adrs, StringBuilder dat, int len);
        [DllImport("DzKey.dll")]
        public static extern bool DZK_RR(int pw, int adrs, StringBuilder dat, int len);

        /// <summary>
        /// These functions write into the byte array passed in, so the caller must allocate it
        /// beforehand.
        /// </summary>
        [DllImport("DzKeyTB.dll")]
        public static extern void DZK_GetKey0(byte[] key0); //Modular
        [DllImport("DzKeyTB.dll")]
        public static extern void DZK_GetKey2(byte[] key1_2); //Robot

        /// <summary>
        /// Stays empty until ReadKeyLock or ReadSWKeyLock succeeds; both paths write it and
        /// GetKeyLock only reads it.
        /// </summary>
        private static string _KEY_LOCK = string.Empty;
        /// <summary>
        /// Opened under LocalMachine with write access in ReadSWKeyLock, and only when no MAC
        /// address could be read from the machine.
        /// </summary>
        private readonly static string _RegkeyString = @"Software\MelraliaDASS\DzKeyLockProduct";
        /// <summary>
        /// Resolved in the directory of the executing assembly, not the current working directory.
        /// </summary>
        private readonly static string _SWKeyLockFile = "DzKeyLock.ims";

        /// <summary>
        /// H/W key lock read
        /// </summary>
        /// <returns>H/W Key Lock</returns>
        public static bool ReadKeyLock()
        {
            try
            {
                int COM = 300;
                int SIZE1 = 13;
                StringBuilder BUF = new StringBuilder(SIZE1);
                String log = String.Empty;

                // One 5-byte buffer passes through all four handshake calls in this order: filled
                // by DZK_GetKey0, handed to DZK_GetKey, overwritten by DZK_GetKey2, then handed to
                // DZK_VerifyDLL.
                byte[] key0 = new byte[5];
                DZK_GetKey0(key0);
                if (DZK_GetKey(key0))
                {
                    DZK_GetKey2(key0);
                    if (!DZK_VerifyDLL(key0))
                    {
                        log = "[KEY] DZK_VerifyDLL Failed.";
                        Program._Message.AppendLine(log);
                        Util.WriteLog(log);
                        return false;
                    }
                }
                else
                {
                    log = "[KEY] DZK_GetKey Failed.";
                    Program._Message.AppendLine(log);
                    Util.WriteLog(log);
                    return false;
                }

                String path = System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + @"\" + _SWKeyLockFile;
                // The key file is consulted only when no hardware key is connected; with a
                // connected key the file is ignored and, after a valid read, deleted.
                if (!DKZ_IsConnected(COM))
                {
                    if (System.IO.File.Exists(path))
                    {
                        return ReadSWKeyLock(path);
                    }
                    else
                    {
                        log = string.Format("[KEY] DKZ_IsConnected ({0})", Program._ResourceManager.GetString("KeyDisconnectMsg"));
                        Program._Message.AppendLine(log);
                        Util.WriteLog(log);
                        return false;
                    }
                }
                // The native result is an int, and zero or any negative value counts as failure.
                if (DZK_VerifyAll(COM) <= 0)
                {
                    log = string.Format("[KEY] DZK_VerifyAll ({0})", Program._ResourceManager.GetString("KeyDisconnectMsg"));
                    Program._Message.AppendLine(log);
                    Util.WriteLog(log);
                    return false;
                }
                // Reads SIZE1 (13) characters from ROM address 0 into BUF, whose capacity matches
                // that length.
                if (!DZK_ReadRom(COM, 0x00, BUF, SIZE1))
                {
                    log = string.Format("[KEY] DZK_ReadRom ({0})", Program._ResourceManager.GetString("ReadErrorMsg"));
                    Program._Message.AppendLine(log);
                    Util.WriteLog(log);
                    return false;
                }
                // Trimming happens before the length check, so a ROM string padded with spaces
                // ends up shorter than 13 and is rejected.
                String HEXSTR = BUF.ToString().Trim();
                if (HEXSTR.Length != 13)
                {
                    log = string.Format("[KEY] {0}", Program._ResourceManager.GetString("WrongKeyMsg"));
                    Program._Message.AppendLine(log);
                    Util.WriteLog(log);
                    return false;
                }

                // For a "DZS" key the character at index 7 may be '-', a digit or '.', while for
                // "NSM" it must be a digit or '.'; keys with any other 13-character prefix skip
                // this check and are accepted.
                if (HEXSTR.Substring(0, 3).Equals("DZS"))   //NEO-i
                {
                    if (!HEXSTR.Substring(7, 1).Equals("-"))
                    {
                        if (!IsDigit(HEXSTR.Substring(7, 1)))
                        {
                            log = string.Format("[KEY] {0}", Program._ResourceManager.GetString("WrongKeyMsg"));
                            Program._Message.AppendLine(log);
                            Util.WriteLog(log);
                            return false;
                        }
                    }
                }
                else if (HEXSTR.Substring(0, 3).Equals("NSM")) //NEO-MDP
                {
                    if (!IsDigit(HEXSTR.Substring(7, 1)))   //NEO-MDP8.160.005.011 인 경우, 8를 product flag로 인식
                    {
                        log = string.Format("[KEY] {0}", Program._ResourceManager.GetString("WrongKeyMsg"));
                        Program._Message.AppendLine(log);
                        Util.WriteLog(log);
                        return false;
                    }
                }

                // Errors while deleting are swallowed so that a file that cannot be removed does
                // not fail an otherwise valid hardware read.
                try
                {
                    if (System.IO.File.Exists(path))
                    {
                        System.IO.File.Delete(path);
                    }
                }
                catch
                {
                }

                _KEY_LOCK = HEXSTR;
                // Unlike the failure branches, the success message goes only to Program._Message,
                // not to Util.WriteLog.
                log = string.Format("[KEY] {0} ({1})", HEXSTR, Program._ResourceManager.GetString("ValidMsg"));
                Program._Message.AppendLine(log);
            }
            catch (Exception ex)
            {
                // Any exception, including a native library that cannot be loaded, ends the check
                // with false.
                Program._Message.AppendLine("[KEY]" + ex.Message);
                Util.WriteLog(ex.Message);
                return false;
            }

            return true;
        }

        public static bool ReadSWKeyLock(string filePath)
        {
            /****************MAC Address Check*************/
            List<string> LIST_MAC = new List <string>();
            // Both sources append to the same list, so one adapter can appear twice; this does not
            // affect the later Contains test.
            GetMacAddressMO(ref LIST_MAC);
            GetMacAddressNI(ref LIST_MAC);

            // The registry value is used only when both lookups found nothing, and it is trimmed
            // and upper-cased like the other entries.
            if( LIST_MAC == null || LIST_MAC.Count <= 0 )
            {
                Microsoft.Win32.RegistryKey rKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(_RegkeyString, true);
                if(rKey != null)
                {
                    object obj = rKey.GetValue("UserInputMac");
                    if(obj != null)
                    {
                        LIST_MAC.Add( ((string)obj).Trim().ToUpper() );
                    }
                }
            }


                
            List<string> LIST_MAC_TMP = new List<string>();
            if(LIST_MAC != null )
            {
                foreach(string mac in LIST_MAC)
                {
                    string tmp = mac;
                    // Keeps only 17-character entries, the length of six two-digit hex groups
                    // joined by five separators such as "00-1A-2B-3C-4D-5E"; empty addresses from
                    // interfaces without one are dropped here.
                    if( string.IsNullOrEmpty(tmp) || tmp.Length != 17 )
                    {
                        continue;
                    }

                    LIST_MAC_TMP.Add(tmp);
                }
            }

            
            string log = string.Empty;
            if (LIST_MAC_TMP == null || LIST_MAC_TMP.Count <= 0)
            {
                log = string.Format("[KEY][S/W] {0}", Program._ResourceManager.GetString("FailReadPCMsg"));
                Program._Message.AppendLine(log);
                Util.WriteLog(log);
                return false;
            }
            
            StringBuilder KEY_OUT = new StringBuilder();
            StringBuilder MAC_OUT = new StringBuilder();
            // GetEncodeFile fills KEY_OUT and MAC_OUT from the file; a false result stops the
            // check before any comparison.
            if( !CryptoDateTime.GetEncodeFile(filePath, KEY_OUT , MAC_OUT) )
            {
                log = string.Format("[KEY][S/W] {0}", Program._ResourceManager.GetString("FailSWkeyMsg"));
                Program._Message.AppendLine(log);
                Util.WriteLog(log);
                return false;
            }

            string KEY = KEY_OUT.ToString();
            string MAC = MAC_OUT.ToString() ;
            // The comparison is exact and case-sensitive, and local entries are upper-cased, so
            // the decoded MAC only matches in upper-case hyphen form.
            if(!LIST_MAC_TMP.Contains(MAC))
            {
                // Every local candidate and the file's MAC are logged so a mismatch can be
                // diagnosed.
                foreach(string MAC_TMP in LIST_MAC_TMP)
                {
                    Util.WriteLog("PC MAC : " + MAC_TMP);
                }
                Util.WriteLog("S/W MAC : " + MAC ) ;

                log = string.Format("[KEY][S/W] {0}", Program._ResourceManager.GetString("NotMatchSWkeyMsg"));
                Program._Message.AppendLine(log);
                Util.WriteLog(log);

                Util.WriteWindowLog("Mac Address failed.");
                return false;
            }


            // The software key needs only length 13 and the "DZS" prefix; the index-7 check
            // applied to hardware keys is not made here.
            if (KEY.Length != 13 || !KEY.StartsWith("DZS"))
            {
                log = string.Format("[KEY][S/W] {0} {1}", "S/W", Program._ResourceManager.GetString("WrongKeyMsg"));
                Program._Message.AppendLine(log);
                Util.WriteLog(log);
                return false;
            }

            _KEY_LOCK = KEY;
            log = string.Format("[KEY][S/W] {0} ({1})", KEY, Program._ResourceManager.GetString("ValidMsg"));
            Program._Message.AppendLine(log);
            
            return true;
        }

        /// <summary>
        /// H/W또는 S/W Key Lock
        /// </summary>
        public static string GetKeyLock()
        {
            return _KEY_LOCK;
        }

        // 운영체제 및 .NET 버전에 따른 차이점 처리
        internal static void GetMacAddressNI(ref List<string> listMac)
        {
            foreach (System.Net.NetworkInformation.NetworkInterface nic in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces())
            {
                string macAddresses = string.Empty;
                // PhysicalAddress.ToString gives hex digits without separators, for example
                // "001A2B3C4D5E".
                string strPhysicalAddress = nic.GetPhysicalAddress().ToString();
                for(int i= 0; i < strPhysicalAddress.Length; i++)
                {
                    // A hyphen follows each character at an odd index except the last: for
                    // "001A2B3C4D5E" hyphens come after indices 1, 3, 5, 7 and 9, giving
                    // "00-1A-2B-3C-4D-5E"; an empty address stays empty and is still added.
                    macAddresses += strPhysicalAddress[i] + ( (i == 0 || i % 2 == 0 || i == strPhysicalAddress.Length-1 ) ? "" : "-");
                    
                }
                listMac.Add(macAddresses.ToUpper());
            }
        }

        internal static void GetMacAddressMO(ref List<string> listMac)
        {
            // Queries every adapter configuration through WMI; entries whose MACAddress is null
            // are skipped and colons become hyphens, so "00:1A:2B:3C:4D:5E" becomes
            // "00-1A-2B-3C-4D-5E".
            System.Management.ManagementObjectSearcher moSearcher = new System.Management.ManagementObjectSearcher("SELECT * FROM Win32_NetworkAdapterConfiguration");
            System.Management.ManagementObjectCollection results = moSearcher.Get();
            if (results != null)
            {
                foreach (System.Management.ManagementObject mo in results)
                {
                    if (mo["MACAddress"] != null)
                    {
                        string macAddress = mo["MACAddress"].ToString();
                        macAddress = macAddress.Replace(':', '-');
                        listMac.Add(macAddress.ToUpper());
                    }
                }
            }
        }

        /// <summary>
        /// Returns true when every character is a decimal digit or '.', so "8.160" passes and "8-1"
        /// fails; an empty string also returns true, and char.IsDigit accepts Unicode decimal
        /// digits beyond ASCII.
        /// </summary>
        public static bool IsDigit(string text)
        {
            foreach (var c in text)
            {
                if (!char.IsDigit(c) && c != '.')
                {
                    return false;
                }
            }
            return true;
        }

    }
}
