/*
 * Registers the program as a Windows service: RunInstaller lets installation tools find this
 * class, which adds a process installer running as LocalSystem and a service installer that starts
 * automatically.
 */
using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;

namespace Pridavex.AuthAnvilOnDemand.AARadius
{
    [RunInstaller(true)]
    public class ServiceInstaller : Installer
    {
        public ServiceInstaller()
        {
            Installers.Add(new ServiceProcessInstaller
            {
                Account = System.ServiceProcess.ServiceAccount.LocalSystem
            });
            Installers.Add(new System.ServiceProcess.ServiceInstaller
            {
                ServiceName = "PasslyRadius",
                DisplayName = "Passly RADIUS Server",
                Description = "This service accepts RADIUS requests and sends them to Passly for authentication.",
                StartType = ServiceStartMode.Automatic
            });
        }
    }
}
