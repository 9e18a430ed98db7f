using System.ServiceProcess;

namespace Melralia.BravoVex.ICubeDev.DzKeyLockDotNet {
    /// <summary>
    /// 제공된 모니터링 대상 제외 프로그램의 서비스 버전입니다.
    /// </summary>
    static class Program {
        /// <summary>
        /// 해당 응용 프로그램의 주 진입점입니다.
        /// </summary>
        static void Main() {
            // Run blocks until the service stops; the array holds one service, so this process
            // hosts only DzKeyLockDotNetService.
            ServiceBase[] ServiceBases = new ServiceBase[] { new DzKeyLockDotNetService() };
            ServiceBase.Run(ServiceBases);

        }
    }
}
