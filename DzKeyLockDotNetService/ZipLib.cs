using ICSharpCode.SharpZipLib.Zip;

namespace Melralia.BravoVex.ICubeDev.DzKeyLockDotNet {
    class ZipLib {
        /// <summary>
        /// 압축 파일의 모든 항목을 폴더에 풉니다. 폴더는 만들고 파일은 덮어씁니다.
        /// </summary>
        /// <param name="archiveFilenameIn">압축 파일</param>
        /// <param name="password">암호 (없으면 빈 문자열)</param>
        /// <param name="outFolder">풀 폴더</param>
        public static void ExtractZipFile(string archiveFilenameIn, string password, string outFolder) {
            FastZip fastZip = new FastZip();
            if (!string.IsNullOrEmpty(password)) fastZip.Password = password;
            fastZip.ExtractZip(archiveFilenameIn, outFolder, null);
        }
    }
}
