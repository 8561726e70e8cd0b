// STAND-IN: not Windows' service control manager. Mono's ServiceController throws
// NotImplementedException, so MCMService and SCOMConnector compile this one where the OS is not
// Windows (see their project files). Services are those that the ServiceInstaller stand-in
// recorded in the folder named by the environment variable SERVICE_STANDIN_DIR (default:
// <temp>/service-standin); a service runs under mono-service with its lock file in that folder.
using System.Diagnostics;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace System.ServiceProcess
{
    public class ServiceController
    {
        public ServiceController(string name)
        {
            ServiceName = name;
        }

        public string ServiceName { get; private set; }

        public ServiceControllerStatus Status
        {
            get
            {
                int pid;
                if (File.Exists(LockFile) && int.TryParse(File.ReadAllText(LockFile).Trim(), out pid))
                {
                    try
                    {
                        using (Process process = Process.GetProcessById(pid))
                            return process.HasExited ? ServiceControllerStatus.Stopped : ServiceControllerStatus.Running;
                    }
                    catch (ArgumentException)
                    {
                    }
                }
                return ServiceControllerStatus.Stopped;
            }
        }

        private string LockFile
        {
            get { return Path.Combine(StateFolder, ServiceName + ".lock"); }
        }

        internal static string StateFolder
        {
            get
            {
                string folder = Environment.GetEnvironmentVariable("SERVICE_STANDIN_DIR");
                return string.IsNullOrEmpty(folder) ? Path.Combine(Path.GetTempPath(), "service-standin") : folder;
            }
        }

        /// <summary>
        /// Where the ServiceInstaller stand-in records a service
        /// </summary>
        internal static string RecordFile(string serviceName)
        {
            return Path.Combine(StateFolder, serviceName + ".service");
        }

        public static ServiceController[] GetServices()
        {
            if (!Directory.Exists(StateFolder))
                return new ServiceController[0];
            return Directory.GetFiles(StateFolder, "*.service")
                .Select(file => new ServiceController(Path.GetFileNameWithoutExtension(file))).ToArray();
        }

        /// <summary>
        /// Starts the recorded exe under mono-service
        /// </summary>
        public void Start()
        {
            string recordFile = RecordFile(ServiceName);
            if (!File.Exists(recordFile))
                throw new InvalidOperationException("Service " + ServiceName + " was not found.");
            string exePath = (string)JObject.Parse(File.ReadAllText(recordFile))["ExePath"];
            Run("mono-service", string.Format("-l:{0} -d:{1} {2}", LockFile, Path.GetDirectoryName(exePath), exePath));
        }

        /// <summary>
        /// Ends the service's process, which runs its OnStop
        /// </summary>
        public void Stop()
        {
            if (Status != ServiceControllerStatus.Running)
                throw new InvalidOperationException("Service " + ServiceName + " is not running.");
            Run("kill", File.ReadAllText(LockFile).Trim());
        }

        private static void Run(string fileName, string arguments)
        {
            using (Process process = Process.Start(new ProcessStartInfo(fileName, arguments) { UseShellExecute = false }))
                process.WaitForExit();
        }
    }
}
