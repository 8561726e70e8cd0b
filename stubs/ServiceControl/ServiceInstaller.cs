// STAND-IN: not Windows' service control manager. Mono's ServiceInstaller installs nothing, so
// this one records the service (name, display name, start type and exe path) as
// <name>.service in the folder of the ServiceController stand-in, and Uninstall removes it.
// Mono's ServiceProcessInstaller throws NotImplementedException; this one installs nothing, as
// the stand-in runs each service under the account of whoever starts it.
using System.Collections;
using System.Configuration.Install;
using System.IO;
using Newtonsoft.Json;

namespace System.ServiceProcess
{
    public class ServiceInstaller : Installer
    {
        public string ServiceName { get; set; }

        public string DisplayName { get; set; }

        public string Description { get; set; }

        public ServiceStartMode StartType { get; set; }

        public override void Install(IDictionary stateSaver)
        {
            base.Install(stateSaver);
            Directory.CreateDirectory(ServiceController.StateFolder);
            File.WriteAllText(ServiceController.RecordFile(ServiceName), JsonConvert.SerializeObject(
                new { ServiceName, DisplayName, StartType, ExePath = Context.Parameters["assemblypath"] }));
        }

        public override void Uninstall(IDictionary savedState)
        {
            base.Uninstall(savedState);
            File.Delete(ServiceController.RecordFile(ServiceName));
        }
    }

    public class ServiceProcessInstaller : Installer
    {
        public ServiceAccount Account { get; set; }

        public string Username { get; set; }

        public string Password { get; set; }
    }
}
