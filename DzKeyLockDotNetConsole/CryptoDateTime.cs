/*
 * Declares three functions imported from a native library. Each writes its text result into a
 * StringBuilder that the caller supplies and sizes beforehand, and each returns a bool.
 */
using System.Text;
using System.Runtime.InteropServices;

namespace Melralia.BravoVex.ICubeDev.DzKeyLockDotNet
{
    public static class CryptoDateTime
    {
        [DllImport("DzKeyLockDecryptDate.dll")]
        public static extern bool EncodeKeyLock(string str, string key, int gaptime, StringBuilder ret);

        [DllImport("DzKeyLockDecryptDate.dll")]
        public static extern bool DecryptPassword(string str, string key, StringBuilder ret);

        [DllImport("DzKeyLockDecryptDate.dll")]
        public static extern bool GetEncodeFile(string filename, StringBuilder keylock, StringBuilder macaddr);
    }
}
