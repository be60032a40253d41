/*
 * Picked up by installation tools through RunInstaller(true). It registers the service to run as
 * LocalSystem with automatic start, and takes its display name and service name from the INI
 * settings.
 */
using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;

namespace IntegralAdjustPolicyService
{
    [RunInstaller(true)]
    public class ProjectInstaller : Installer
    {
        private ServiceProcessInstaller serviceProcessInstaller1;
        private ServiceInstaller serviceInstaller1;
        private IContainer components = null;

        public ProjectInstaller()
        {
            InitializeComponent();
            // These assignments run after InitializeComponent, so they replace the placeholder
            // names hard-coded there.
            serviceInstaller1.DisplayName = Configure.ConfigData.InstallServiceDisplayName;
            serviceInstaller1.ServiceName = Configure.ConfigData.InstallServiceName;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.serviceProcessInstaller1 = new ServiceProcessInstaller();
            this.serviceInstaller1 = new ServiceInstaller();

            this.serviceProcessInstaller1.Account = ServiceAccount.LocalSystem;
            this.serviceProcessInstaller1.Password = null;
            this.serviceProcessInstaller1.Username = null;

            this.serviceInstaller1.Description = "示例后台服务程序";
            this.serviceInstaller1.DisplayName = "SampleService";
            this.serviceInstaller1.ServiceName = "SampleService";
            this.serviceInstaller1.StartType = ServiceStartMode.Automatic;

            this.Installers.AddRange(new Installer[] {
                this.serviceProcessInstaller1,
                this.serviceInstaller1});
        }
    }
}
