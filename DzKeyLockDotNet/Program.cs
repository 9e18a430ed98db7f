using System;
using System.Windows.Forms;

namespace Melralia.BravoVex.ICubeDev.DzKeyLockDotNet
{
    static class Program
    {
        /// <summary>
        /// The base name must match the embedded resources' full name. Otherwise the first
        /// GetString throws MissingManifestResourceException.
        /// </summary>
        internal static System.Resources.ResourceManager _ResourceManager = new System.Resources.ResourceManager("Melralia.BravoVex.ICubeDev.DzKeyLockDotNet.Properties.Resources", System.Reflection.Assembly.GetExecutingAssembly());

        /// <summary>
        /// 해당 응용 프로그램의 주 진입점입니다.
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new MainForm());
        }
    }
}
