/*
 * Checks a hardware key lock through native functions in DzKey.dll and DzKeyTB.dll and keeps the
 * 13-character code it holds. When no device is connected, it falls back to a software key file
 * beside the assembly. ReadKeyLock passes one five-byte buffer through GetKey0, GetKey, GetKey2
 * and VerifyDLL, then checks the connection, runs VerifyAll, reads the ROM and validates the
 * code's format. ReadSWKeyLock instead matches the machine's MAC addresses against the one decoded
 * from the file. Both store an accepted code in the shared static _KEY_LOCK returned by
 * GetKeyLock, log each failure through Util.WriteLog and return false.
 */
using System;
using System.Collections.Generic;
using System.Management;
using System.IO;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Text;
using System.Reflection;
using Microsoft.Win32;

namespace Melralia.BravoVex.ICubeDev.DzKeyLockDotNet
{
    public static class KeyLock
    {
        #region [lower byte]

        /// <summary>
        /// One bit per flag within a single byte, covering values 0x01 through 0x80.
        /// </summary>
        private const byte _P_ERP_X2_XP = 0x01;
        private const byte _P_ERP_M2_M3 = 0x02;
        private const byte _P_ERP_U = 0x04;

        private const byte _P_NEO_G7 = 0x08;
        private const byte _P_NEO_ICUBE = 0x10;
        private const byte _P_NEO_C3 = 0x20;

        private const byte _P_RESERVED2 = 0x40;
        private const byte _P_RESERVED3 = 0x80;
        #endregion [lower byte]

        #region [KeyLock API]
        /// <summary>
        /// Entry points are bound by name when first called. If the DLL cannot be loaded, the call
        /// throws, and ReadKeyLock's catch logs it and returns false.
        /// </summary>
        [DllImport("DzKey.dll")]
        public static extern bool DKZ_IsConnected(int id);
        [DllImport("DzKey.dll")]
        public static extern bool DZK_Verify1(int id);
        [DllImport("DzKey.dll")]
        public static extern bool DZK_Verify2(int id);
        [DllImport("DzKey.dll")]
        public static extern Int32 DZK_VerifyAll(int id);
        [DllImport("DzKey.dll")]
        public static extern bool DZK_VerifyRun(int id, IntPtr hwnd, Int64 msg, int tm);
        [DllImport("DzKey.dll")]
        public static extern bool DZK_VerifyStop(int id);
        [DllImport("DzKey.dll")]
        public static extern bool DZK_WriteRom(int id, int adrs, StringBuilder dat, int len);
        [DllImport("DzKey.dll")]
        public static extern bool DZK_ReadRom(int id, int adrs, StringBuilder dat, int len);
        [DllImport("DzKey.dll")]
        public static extern StringBuilder DZK_ReadRom2(int id, int adrs, int len);
        /// <summary>
        /// Marshalled as a pointer to the array, so callers must pass arrays of at least five
        /// bytes.
        /// </summary>
        [DllImport("DzKey.dll")]
        public static extern bool DZK_GetKey([MarshalAs(UnmanagedType.LPArray, SizeConst = 5)] byte[] key1);
        [DllImport("DzKey.dll")]
        public static extern bool DZK_VerifyDLL([MarshalAs(UnmanagedType.LPArray, SizeConst = 5)] byte[] key2);

        [DllImport("DzKey.dll")]
        public static extern bool DZK_SetID(int id, int pw);
        [DllImport("DzKey.dll")]
        public static extern Int32 DZK_GetID(int pw);
        [DllImport("DzKey.dll")]
        public static extern bool DZK_WR(int pw, int adrs, StringBuilder dat, int len);
        [DllImport("DzKey.dll")]
        public static extern bool DZK_RR(int pw, int adrs, StringBuilder dat, int len);

        [DllImport("DzKeyTB.dll")]
        public static extern void DZK_GetKey0([MarshalAs(UnmanagedType.LPArray, SizeConst = 5)] byte[] key0);
        [DllImport("DzKeyTB.dll")]
        public static extern void DZK_GetKey2([MarshalAs(UnmanagedType.LPArray, SizeConst = 5)] byte[] key1_2);
        #endregion [KeyLock API]

        #region [Static 변수 및 상수]
        /// <summary>
        /// Holds the code from the last successful read and is empty until then. A later failed
        /// read does not clear it.
        /// </summary>
        static string _KEY_LOCK = string.Empty;
        static readonly string _RegkeyString = @"Software\MelraliaDASS\DzKeyLockProduct";
        /// <summary>
        /// Looked up in the directory of the executing assembly, and only when no hardware device
        /// is connected.
        /// </summary>
        static readonly string _SWKeyLockFile = "DzKeyLock.ims";
        #endregion [Static 변수 및 상수]

        #region [HW KeyLock 확인]
        /// <summary>
        /// KEY LOCK 읽기 함수
        /// </summary>
        /// <returns>bool</returns>
        public static bool ReadKeyLock()
        {
            try
            {
                const Int32 _ID = 300;
                // Serves both as the ROM buffer capacity and as the exact length the trimmed code
                // must have.
                const Int32 _ROM_SIZE = 13;

                StringBuilder _rom = new StringBuilder(_ROM_SIZE);
                String _retMsg = string.Empty;

                // The same array is filled by GetKey0, checked by GetKey, rewritten in place by
                // GetKey2 and then checked by VerifyDLL. The order of these four calls must be
                // kept.
                byte[] key0 = new byte[5];

                // key값을 가져온다
                DZK_GetKey0(key0);

                // finkey 구함
                if (DZK_GetKey(key0))
                {
                    // 두벌의 키가 들어있는 key0을 반으로 나누어 key1, key2로 만든다.
                    DZK_GetKey2(key0);
                    if (!DZK_VerifyDLL(key0))
                    {
                        _retMsg = "[KEY] DZK_VerifyDLL Failed.";
                        Util.WriteLog(_retMsg);
                        return false;
                    }
                }
                else
                {
                    _retMsg = "[KEY] DZK_GetKey Failed.";
                    Util.WriteLog(_retMsg);
                    return false;
                }

                // Key Lock 연결유무 확인
                if (!DKZ_IsConnected(_ID))
                {
                    // If no device is connected, the software key file decides the result when it
                    // exists. Otherwise the check fails.
                    string swkeyFilePath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + @"\" + _SWKeyLockFile;
                    if (File.Exists(swkeyFilePath))
                    {
                        return ReadSWKeyLock(swkeyFilePath);
                    }
                    _retMsg = string.Format("[KEY] DKZ_IsConnected ({0})", Melralia.BravoVex.ICubeDev.DzKeyLockDotNet.Program._ResourceManager.GetString("KeyDisconnectMsg"));
                    Util.WriteLog(_retMsg);
                    return false;
                }
                
                // 윈도우 디버깅 상태 확인
                if (DZK_VerifyAll(_ID) <= 0)
                {
                    // Any result of zero or below from DZK_VerifyAll counts as failure.
                    _retMsg = string.Format("[KEY] DZK_VerifyAll ({0})", Melralia.BravoVex.ICubeDev.DzKeyLockDotNet.Program._ResourceManager.GetString("KeyDisconnectMsg"));
                    Util.WriteLog(_retMsg);
                    return false;
                }

                // Key Lock Rom 값 읽기
                if (!DZK_ReadRom(_ID, 0, _rom, _ROM_SIZE))
                {
                    _retMsg = string.Format("[KEY] DZK_ReadRom ({0})", Melralia.BravoVex.ICubeDev.DzKeyLockDotNet.Program._ResourceManager.GetString("ReadErrorMsg"));
                    Util.WriteLog(_retMsg);
                    return false;
                }

                // Trimming drops padding, so a shorter code then fails the length check below.
                string retKeyLock = _rom.ToString().Trim();

                if (retKeyLock.Length != _ROM_SIZE)
                {
                    _retMsg = string.Format("[KEY] {0}", Melralia.BravoVex.ICubeDev.DzKeyLockDotNet.Program._ResourceManager.GetString("WrongKeyMsg"));
                    Util.WriteLog(_retMsg);
                    return false;
                }

                // For codes starting with "DZS", the eighth character (index 7) must be '-' or
                // pass IsDigit. Because IsDigit also accepts '.', a '7' passes, a '.' passes and
                // an 'A' fails.
                if (retKeyLock.Substring(0, 3).Equals("DZS") && (!retKeyLock.Substring(7, 1).Equals("-") && !IsDigit(retKeyLock.Substring(7, 1))))
                {
                    _retMsg = string.Format("[KEY] {0}", Melralia.BravoVex.ICubeDev.DzKeyLockDotNet.Program._ResourceManager.GetString("WrongKeyMsg"));
                    Util.WriteLog(_retMsg);
                    return false;
                }
                
                // Codes starting with "NSM" need a digit or '.' at index 7. Codes with any other
                // prefix skip both format checks.
                if (retKeyLock.Substring(0, 3).Equals("NSM") && !IsDigit(retKeyLock.Substring(7, 1)))
                {
                    _retMsg = string.Format("[KEY] {0}", Melralia.BravoVex.ICubeDev.DzKeyLockDotNet.Program._ResourceManager.GetString("WrongKeyMsg"));
                    Util.WriteLog(_retMsg);
                    return false;
                }

                _KEY_LOCK = retKeyLock;

                return true;
            }
            catch (Exception err)
            {
                Util.WriteLog(err.Message);
                return false;
            }
        }
        #endregion [HW KeyLock 확인]

        #region [SW KeyLock 확인]
        /// <summary>
        /// 소프트웨어 키락 확인
        /// </summary>
        public static bool ReadSWKeyLock(string filePath)
        {
            // Both sources append to one list, so the same address can appear twice. That does not
            // affect the Contains check below.
            List<string> listMacAddr = new List<string>();
            GetMacAddressMO(ref listMacAddr);
            GetMacAddressNI(ref listMacAddr);

            // The UserInputMac registry value is consulted only when neither WMI nor
            // NetworkInterface returned any address.
            if (listMacAddr == null || listMacAddr.Count <= 0)
            {
                Microsoft.Win32.RegistryKey basekey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(_RegkeyString, true);
                if (basekey != null)
                {
                    object macValue = basekey.GetValue("UserInputMac");
                    if (macValue != null)
                        listMacAddr.Add(((string)macValue).Trim().ToUpper());
                }
            }

            List<string> listMacAddrFine = new List<string>();
            if (listMacAddr != null)
            {
                foreach (string addr in listMacAddr)
                {
                    // Only the 17-character "XX-XX-XX-XX-XX-XX" form is kept, which drops the
                    // empty strings produced for interfaces without a physical address.
                    if (string.IsNullOrEmpty(addr) || addr.Length != 17)
                        continue;

                    listMacAddrFine.Add(addr);
                }
            }

            string retMsg = string.Empty;

            if (listMacAddrFine == null || listMacAddrFine.Count <= 0)
            {
                retMsg = string.Format("[KEY][S/W] {0}", Melralia.BravoVex.ICubeDev.DzKeyLockDotNet.Program._ResourceManager.GetString("FailReadPCMsg"));
                Util.WriteLog(retMsg);
                return false;
            }

            StringBuilder _sbValue = new StringBuilder();
            StringBuilder _sbWork = new StringBuilder();
            // Decoding fills _sbValue with the key code and _sbWork with the MAC address recorded
            // in the file.
            if (!CryptoDateTime.GetEncodeFile(filePath, _sbValue, _sbWork))
            {
                retMsg = string.Format("[KEY][S/W] {0}", Melralia.BravoVex.ICubeDev.DzKeyLockDotNet.Program._ResourceManager.GetString("FailSWkeyMsg"));
                Util.WriteLog(retMsg);
                return false;
            }

            string value = _sbValue.ToString();
            string work = _sbWork.ToString();

            // This is an exact string comparison, so the file's MAC address must be in the same
            // upper-case, hyphenated form as the collected ones.
            if (!listMacAddrFine.Contains(work))
            {
                retMsg = string.Format("[KEY][S/W] {0}", Melralia.BravoVex.ICubeDev.DzKeyLockDotNet.Program._ResourceManager.GetString("NotMatchSWkeyMsg"));
                Util.WriteLog(retMsg);
                return false;
            }

            // A software key must be 13 characters long and start with "DZS". The index-7 rules
            // applied to hardware codes are not checked here.
            if (value.Length != 13 || !value.StartsWith("DZS"))
            {
                retMsg = string.Format("[KEY][S/W] {0} {1}", "S/W", Melralia.BravoVex.ICubeDev.DzKeyLockDotNet.Program._ResourceManager.GetString("WrongKeyMsg"));
                Util.WriteLog(retMsg);
                return false;
            }

            _KEY_LOCK = value;

            return true;
        }
        #endregion [SW KeyLock 확인]

        #region [Static]

        public static string GetKeyLock()
        {
            return _KEY_LOCK;
        }
        #endregion [Static]

        #region [Utilities 함수들]
        /// <summary>
        /// Hyphens are inserted after each odd index except the last. For example, "001A2B3C4D5E"
        /// becomes "00-1A-2B-3C-4D-5E". An interface without an address yields "", which
        /// ReadSWKeyLock later filters out.
        /// </summary>
        internal static void GetMacAddressNI(ref List<string> listMac)
        {
            string mac_ni = string.Empty;

            foreach (NetworkInterface ni in NetworkInterface.GetAllNetworkInterfaces())
            {
                mac_ni = string.Empty;
                string ni_tmp = ni.GetPhysicalAddress().ToString();
                for (int i = 0; i < ni_tmp.Length; ++i)
                {
                    mac_ni = mac_ni + ni_tmp[i] + ((i == 0 || i % 2 == 0 || i == ni_tmp.Length - 1) ? "" : "-");
                }

                listMac.Add(mac_ni.ToUpper());
            }
        }

        /// <summary>
        /// WMI reports MACAddress with colons. They are replaced with hyphens so these entries
        /// match the NetworkInterface format, and adapters without an address are skipped.
        /// </summary>
        internal static void GetMacAddressMO(ref List<string> listMac)
        {
            var objs = new ManagementObjectSearcher("SELECT * FROM Win32_NetworkAdapterConfiguration");
            var moc = objs.Get();

            if (moc != null)
            {
                foreach (ManagementObject item in moc)
                {
                    if (item["MACAddress"] == null) continue;

                    string mac_mo = item["MACAddress"].ToString();
                    mac_mo = mac_mo.Replace(":", "-");
                    listMac.Add(mac_mo.ToUpper());
                }
            }
        }

        /// <summary>
        /// Accepts digits and '.', so "." passes, and an empty string returns true because the loop
        /// never runs.
        /// </summary>
        public static bool IsDigit(string text)
        {
            foreach (Char ch in text)
            {
                // 정수나 숫자가 아니면 
                if (!Char.IsDigit(ch) && ch != '.')
                {
                    return false;
                }
            }
            return true;
        }
        #endregion [Utilities 함수들]
    }
}
