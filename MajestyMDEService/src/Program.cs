/*
 * Service entry point: hands a single MajestyMDESrv instance to ServiceBase.Run, which blocks
 * while the service runs.
 */
using System.ServiceProcess;

namespace MajestyMDEService
{
    static class Program
    {
        static void Main()
        {
            

            ServiceBase[] ServicesToRun;
                ServicesToRun = new ServiceBase[] 
			{ 
				new MajestyMDESrv()
			};
            ServiceBase.Run(ServicesToRun);
        }
    }

}
