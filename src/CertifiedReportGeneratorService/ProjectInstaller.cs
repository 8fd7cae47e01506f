/*
 * Installer found through RunInstaller; it registers the service to run as LocalSystem and start
 * automatically.
 */
using System.Configuration.Install;
using System.ServiceProcess;
using System.ComponentModel;

namespace CertifiedReportGeneratorService {
    [RunInstaller(true)]
    public partial class ProjectInstaller : Installer {
        public ProjectInstaller() {
            InitializeComponent();
        }

    }
}
