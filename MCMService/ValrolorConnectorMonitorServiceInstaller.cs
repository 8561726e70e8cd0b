/*
 * Registers the monitor as a Windows service running as LocalSystem when the assembly is installed
 * with an installer tool. InitializeComponent sets default names. The constructor then overwrites
 * the name and display name with ConnectorDetails values and picks automatic or manual start from
 * ConnectorDetails.AutoStart, so those values are the ones installed.
 */
namespace MCMService
{
    using ConnectorUtil;
    using System.ComponentModel;
    using System.Configuration.Install;
    using System.ServiceProcess;

    [RunInstaller(true)]
    public class ValrolorConnectorMonitorServiceInstaller : Installer
    {
        private IContainer components = null;
        private ServiceProcessInstaller serviceProcessInstaller1;
        private ServiceInstaller serviceInstaller1;

        public ValrolorConnectorMonitorServiceInstaller()
        {
            this.InitializeComponent();
            this.serviceInstaller1.ServiceName = ConnectorDetails.HAServiceName;
            this.serviceInstaller1.DisplayName = ConnectorDetails.HADisplayName;
            if (ConnectorDetails.AutoStart)
                this.serviceInstaller1.StartType = ServiceStartMode.Automatic;
            else
                this.serviceInstaller1.StartType = ServiceStartMode.Manual;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (this.components != null))
            {
                this.components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Both installers are added together so that installing registers the process account and
        /// the service entry in one step.
        /// </summary>
        private void InitializeComponent()
        {
            this.serviceProcessInstaller1 = new ServiceProcessInstaller();
            this.serviceInstaller1 = new ServiceInstaller();
            this.serviceProcessInstaller1.Account = ServiceAccount.LocalSystem;
            this.serviceProcessInstaller1.Password = null;
            this.serviceProcessInstaller1.Username = null;
            this.serviceInstaller1.ServiceName = "ValrolorConnectorMonitorService";
            this.serviceInstaller1.DisplayName = "Valrolor Connector HA Service";
            this.serviceInstaller1.Description = "Valrolor Connector Monitor Service";
            base.Installers.AddRange(new Installer[] { this.serviceProcessInstaller1, this.serviceInstaller1 });
        }
    }
}
