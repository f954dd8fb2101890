// Stand-in for the Windows service manager, built into Library where the build is not on Windows.
// The services are the subkeys of HKLM\SYSTEM\CurrentControlSet\Services (under Mono a folder of
// files, found through MONO_REGISTRY_PATH); Start and Stop only say on the console what they did.
using Microsoft.Win32;

namespace System.ServiceProcess
{
    public class ServiceController
    {
        public string ServiceName { get; private set; }

        public static ServiceController[] GetServices()
        {
            using (RegistryKey services = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services"))
            {
                if (services == null) return new ServiceController[0];
                return Array.ConvertAll(services.GetSubKeyNames(), name => new ServiceController { ServiceName = name });
            }
        }

        public void Start()
        {
            Console.WriteLine("Service " + ServiceName + " started");
        }

        public void Stop()
        {
            Console.WriteLine("Service " + ServiceName + " stopped");
        }
    }
}
