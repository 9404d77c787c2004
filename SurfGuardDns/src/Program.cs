/*
 * Runs SurfGuardService under the Windows service manager, which blocks until the service stops.
 */
using System.ServiceProcess;

namespace SurfGuardDns
{
    internal static class Program
    {
        private static void Main()
        {
            ServiceBase.Run(new SurfGuardService());
        }
    }
}
