/*
 * Entry point that hands one CertifiedReportGeneratorService instance to the service control
 * manager.
 */
using System.ServiceProcess;

namespace CertifiedReportGeneratorService {
    static class Program {
        static void Main() {
            ServiceBase[] ServicesToRun;
            ServicesToRun = new ServiceBase[] 
			{ 
				new CertifiedReportGeneratorService() 
			};
            ServiceBase.Run(ServicesToRun);
        }
    }
}
