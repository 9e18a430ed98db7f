/*
 * Declares P/Invoke entry points into a native DLL: encrypt or decrypt a string with a key, and
 * read two values from a named file. Strings go in as ANSI pointers. Results come back in
 * StringBuilder buffers that the caller supplies.
 */
using System.Text;
using System.Runtime.InteropServices;

namespace Melralia.BravoVex.ICubeDev.DzKeyLockDotNet
{
    public static class CryptoDateTime
    {
        /// <summary>
        /// The native code writes its result into ret, so the caller must set ret's Capacity large
        /// enough first, because marshaling passes a buffer of only that size.
        /// </summary>
        [DllImportAttribute("DzKeyLockDecryptDate.dll", EntryPoint = "EncryptPassword")]
        public static extern void EncryptPassword(
            [InAttribute()] [MarshalAsAttribute(UnmanagedType.LPStr)] string str,
            [InAttribute()] [MarshalAsAttribute(UnmanagedType.LPStr)] string key,
            StringBuilder ret
        );

        [DllImportAttribute("DzKeyLockDecryptDate.dll", EntryPoint = "DecryptPassword")]
        public static extern void DecryptPassword(
            [InAttribute()] [MarshalAsAttribute(UnmanagedType.LPStr)] string str,
            [InAttribute()] [MarshalAsAttribute(UnmanagedType.LPStr)] string key,
            StringBuilder ret
        );

        /// <summary>
        /// Returns a Win32 BOOL marshaled to bool. Both StringBuilder outputs must be presized by
        /// the caller.
        /// </summary>
        [DllImportAttribute("DzKeyLockDecryptDate.dll", EntryPoint = "GetEncodeFile")]
        public static extern bool GetEncodeFile(
            [InAttribute()] [MarshalAsAttribute(UnmanagedType.LPStr)] string filename,
            [MarshalAsAttribute(UnmanagedType.LPStr)] StringBuilder keylock,
            [MarshalAsAttribute(UnmanagedType.LPStr)] StringBuilder macaddr
        );
    }
}
