// Stand-in for the Windows service manager, built into Library where the build is not on Windows.
// The services are the subkeys of HKLM\SYSTEM\CurrentControlSet\Services (under Mono a folder of
// files, found through MONO_REGISTRY_PATH). A service's state is its "Status" value there (running
// when it has none); Start and Stop change it, say on the console what they did, and throw, as the
// service manager does, when the service already is in that state.
using Microsoft.Win32;

namespace System.ServiceProcess
{
    public enum ServiceControllerStatus
    {
        Stopped = 1,
        Running = 4
    }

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

        public ServiceControllerStatus Status
        {
            get
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\" + ServiceName))
                    return (ServiceControllerStatus)Convert.ToInt32(key.GetValue("Status", ServiceControllerStatus.Running));
            }
        }

        public void Start()
        {
            Change(ServiceControllerStatus.Running, "started");
        }

        public void Stop()
        {
            Change(ServiceControllerStatus.Stopped, "stopped");
        }

        void Change(ServiceControllerStatus status, string done)
        {
            if (Status == status)
                throw new InvalidOperationException("Service " + ServiceName + " is already " + done);
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\" + ServiceName, true))
                key.SetValue("Status", (int)status);
            Console.WriteLine("Service " + ServiceName + " " + done);
        }
    }
}
