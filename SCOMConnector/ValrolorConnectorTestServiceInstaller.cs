/*
 * Registers the connector as a Windows service running under LocalSystem when installed through
 * the installer tool. InitializeComponent sets fixed names and a description, then the constructor
 * replaces the service and display names with ConnectorDetails values.
 */
using ConnectorUtil;
using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;

namespace SCOMConnector
{
    /// <summary>
    /// Service Installer class
    /// </summary>
    [RunInstaller(true)]
    public class ValrolorConnectorTestServiceInstaller : Installer
    {
        /// <summary>
        /// Service process installer
        /// </summary>
        private System.ServiceProcess.ServiceProcessInstaller serviceProcessInstaller1;

        /// <summary>
        /// Service installer
        /// </summary>
        private System.ServiceProcess.ServiceInstaller serviceInstaller1;

        /// <summary>
        /// Required designer variable
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Initialize method
        /// </summary>
        public ValrolorConnectorTestServiceInstaller()
        {
            InitializeComponent();

            // These assignments override the names set in InitializeComponent, so the installed
            // service takes its names from ConnectorDetails while the description stays fixed.
            serviceInstaller1.ServiceName = ConnectorDetails.ConnectorName;
            serviceInstaller1.DisplayName = ConnectorDetails.ConnectorDisplayName;

            // AutoStart chooses between starting with the system and starting only on demand.
            if (ConnectorDetails.AutoStart)
                serviceInstaller1.StartType = ServiceStartMode.Automatic;
            else
                serviceInstaller1.StartType = ServiceStartMode.Manual;
        }

        /// <summary>
        /// install 
        /// </summary>
        /// <param name="stateSaver">stateSaver</param>
        public override void Install(System.Collections.IDictionary stateSaver)
        {
            // Adds nothing to the base installation.
            base.Install(stateSaver);
        }
        /// <summary>
        /// Dispose 
        /// </summary>
        /// <param name="disposing">disposing</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
                components.Dispose();

            base.Dispose(disposing);
        }

        /// <summary>
        /// Initialize components
        /// </summary>
        private void InitializeComponent()
        {
            this.serviceProcessInstaller1 = new System.ServiceProcess.ServiceProcessInstaller();
            this.serviceInstaller1 = new System.ServiceProcess.ServiceInstaller();
            // 
            // serviceProcessInstaller1
            // 
            this.serviceProcessInstaller1.Account = System.ServiceProcess.ServiceAccount.LocalSystem;
            this.serviceProcessInstaller1.Password = null;
            this.serviceProcessInstaller1.Username = null;
            // 
            // serviceInstaller1
            // 
            this.serviceInstaller1.Description = "SCOM to Moogsoft AIOps Connector";
            this.serviceInstaller1.DisplayName = "Valrolor Connector Test Service";
            this.serviceInstaller1.ServiceName = "ValrolorConnectorTestService";
            // 
            // ValrolorConnectorTestServiceInstaller
            // 
            this.Installers.AddRange(new System.Configuration.Install.Installer[] {
            this.serviceProcessInstaller1,
            this.serviceInstaller1});

        }
    }
}
