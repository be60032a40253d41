/*
 * Hands one service instance to the Service Control Manager; ServiceBase.Run blocks until the
 * service stops.
 */
using System.ServiceProcess;

namespace IntegralAdjustPolicyService
{
    static class Program
    {
        static void Main()
        {
            ServiceBase[] ServicesToRun;
            ServicesToRun = new ServiceBase[] { new IntegralAdjustPolicyService() };
            ServiceBase.Run(ServicesToRun);
        }
    }
}
